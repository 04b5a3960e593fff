/*
 * Turns raw camera frames into a tilt correction, crop margins, region-of-interest positions and
 * 16-bit gray images for a device whose camera views a grid target. DetectRotation finds the
 * largest dark regions with FilterCheckerboard, fits a minimum-area rectangle through ConvexHull
 * and MinAreaRect, and stores the tilt of that rectangle's top edge in CorrectionAngle. AlignRois
 * and UpdateLiveViewImage turn each frame 180 degrees and then by CorrectionAngle. CorrectionAngle
 * starts at 0, so no tilt is removed until DetectRotation has succeeded. AlignRois measures grid
 * lines with SimpleEdgeDetection and writes the results onto the device, while AutoExpose
 * separately tunes camera integration time.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

using BelviLin.Communications;
using BelviLin.Models;
using BelviLin.Services;
using BelviLin.Services.Interfaces;
using BelviLin.Services.Implementations;

namespace BelviLin.Business
{
    /// <summary>
    /// All members are static, so the services, the cached bitmap, the crop margins, the buffers
    /// and CorrectionAngle are shared by every caller of the class.
    /// </summary>
    public class ImageProcessing
    {
        /// <summary>
        /// Both services are resolved once from ServiceProvider when the class is first used. The
        /// message box service carries user-facing failures in GetAlignmentAngle and AlignRois, and
        /// the logging service records failures in the methods that return status codes.
        /// </summary>
        private static readonly IMessageBoxService _messageBoxService = ServiceProvider.GetService<IMessageBoxService>();
        private static readonly ILoggingService _loggingService = ServiceProvider.GetService<ILoggingService>();
        /// <summary>
        /// Kept between UpdateLiveViewImage calls and replaced only when the output width or height
        /// changes, so the bound control keeps the same bitmap instance while new frames are
        /// written into it.
        /// </summary>
        private static WriteableBitmap _liveViewWritableBitmap;
        
        public static bool LiveViewActive = false;

        /// <summary>
        /// Resolution given to both the live-view WriteableBitmap and the bitmaps from
        /// CreateABitmapImageWithCrop; it changes only the reported physical size, not the pixel
        /// counts.
        /// </summary>
        private const int Dpi = 92;
        /// <summary>
        /// Upper limits, in pixels, for the margin AlignRois leaves between the detected target and
        /// each crop edge; a margin shrinks below its limit when the target sits closer than that
        /// to the frame border.
        /// </summary>
        private const int MaxTopOffset = 207;
        private const int MaxBottomOffset = 250;
        private const int MaxLeftOffset = 36;
        private const int MaxRightOffset = 36;
        /// <summary>
        /// Margins used for the last crop calculation; AlignRois overwrites all four on every
        /// successful detection before reading them.
        /// </summary>
        private static int _topOffset = 137;
        private static int _bottomOffset = 170;
        private static int _leftOffset = 22;
        private static int _rightOffset = 22;
        /// <summary>
        /// Crop in pixels, indexed as top, bottom, left and right, read by
        /// ConvertTo16BitPerPixelWithCrop, UpdateLiveViewImage and CreateABitmapImageWithCrop; with
        /// all zeros the full frame is kept. The sums top + bottom and left + right must stay below
        /// the frame height and width.
        /// </summary>
        public static int[] ImageCropOffsets = new int[4] { 0, 0, 0, 0 };
        
        /// <summary>
        /// Tilt in radians, written by DetectRotation and applied through RotateImageBilinear in
        /// AlignRois and UpdateLiveViewImage; a value of 0 leaves frames with only the 180-degree
        /// turn.
        /// </summary>
        public static double CorrectionAngle = 0;
        public static byte[] MeasurementImageBuffer;
        /// <summary>
        /// Hold the most recent rotated live-view frame and the most recent frame read by
        /// AutoExpose or AlignRois; each call overwrites them.
        /// </summary>
        private static byte[] _liveViewImageBuffer;
        private static byte[] _generalImageBuffer;
        
        /// <summary>
        /// Collects every pixel whose little-endian 16-bit value is below 32768 and returns the
        /// four corners of the smallest-area rectangle around them, or null when fewer than 4
        /// pixels qualify. In FilterCheckerboard output the first winning region is coded 0x2000
        /// and any further winners 0x8000 or higher, so only that first region passes. Every other
        /// pixel also passes when the median fill value is below 32768.
        /// </summary>
        private static Point[] GetBoundingBox(byte[] checkerboardMask, int width, int height)
        {
            var points = new List<Point>();

            for (int y = 0; y < height; y++)
            {
                for (int x = 0; x < width; x++)
                {
                    // Convert byte array to 16-bit value
                    int index = (y * width + x) * 2;
                    // Pixels lying past the end of a buffer shorter than width × height × 2 bytes
                    // are skipped rather than read.
                    if (index + 1 < checkerboardMask.Length)
                    {
                        ushort pixel16 = (ushort)((checkerboardMask[index]) |
                                                 (checkerboardMask[index + 1] << 8));

                        // 32768 is the midpoint of the unsigned 16-bit range.
                        if (pixel16 < 32768)
                            points.Add(new Point(x, y));
                    }
                }
            }

            if (points.Count < 4)
                return null; // Not enough points to form a rectangle

            // Only hull vertices can touch the sides of the minimum rectangle, so MinAreaRect
            // works on the hull rather than on every collected pixel.
            var hull = ConvexHull(points);
            return MinAreaRect(hull);
        }

        /// <summary>
        /// Monotone-chain hull. Points are sorted by X then Y, one chain is built walking forward
        /// and the other walking backward, and each chain pops its last point while Cross with the
        /// new point is ≤ 0, which also drops collinear points. Example: (0,0),(1,1),(2,0),(1,-1)
        /// yields (0,0),(1,-1),(2,0),(1,1). Input that is all on one line yields just its two end
        /// points.
        /// </summary>
        private static List<Point> ConvexHull(List<Point> pts)
        {
            List<Point> lower = pts
                .OrderBy(p => p.X)
                .ThenBy(p => p.Y)
                .ToList();

            List<Point> upper = new List<Point>();
            foreach (var p in lower)
            {
                while (upper.Count >= 2 && Cross(upper[upper.Count - 2], upper[upper.Count - 1], p) <= 0)
                    upper.RemoveAt(upper.Count - 1);
                upper.Add(p);
            }

            List<Point> lower2 = new List<Point>();
            for (int i = lower.Count - 1; i >= 0; i--)
            {
                Point p = lower[i];
                while (lower2.Count >= 2 && Cross(lower2[lower2.Count - 2], lower2[lower2.Count - 1], p) <= 0)
                    lower2.RemoveAt(lower2.Count - 1);
                lower2.Add(p);
            }

            // Each chain ends on the point where the other chain starts, so the last point of both
            // is removed before joining; otherwise the two extreme points would be listed twice.
            upper.RemoveAt(upper.Count - 1);
            lower2.RemoveAt(lower2.Count - 1);
            upper.AddRange(lower2);

            return upper;
        }

        /// <summary>
        /// Z component of (a − o) × (b − o). It is positive when o→a→b turns counter-clockwise with
        /// Y pointing up (clockwise on screen, where Y points down) and zero when the points are
        /// collinear. Example: o=(0,0), a=(1,0), b=(1,1) gives 1.
        /// </summary>
        private static double Cross(Point o, Point a, Point b)
        {
            return (a.X - o.X) * (b.Y - o.Y) - (a.Y - o.Y) * (b.X - o.X);
        }
        /// <summary>
        /// For each hull edge, rotates all hull points by minus that edge's angle about the edge
        /// start so the edge lies on the X axis. It takes the axis-aligned bounds there and keeps
        /// the bounds with the smallest area, then rotates their corners back and shifts them by
        /// the edge start. Each of the n edges is tested against all n points. Returns null only
        /// for an empty hull; a one-point hull yields a zero-area rectangle at that point.
        /// </summary>
        private static Point[] MinAreaRect(List<Point> hull)
        {
            int n = hull.Count;
            if (n == 0) return null;

            double minArea = double.MaxValue;
            Point[] best = null;

            for (int i = 0; i < n; i++)
            {
                Point p0 = hull[i];
                Point p1 = hull[(i + 1) % n];
                // Example: edge (0,0)→(3,4) gives atan2(4,3) ≈ 0.927 rad, and rotating by its
                // negative below moves (3,4) to (5,0).
                double angle = Math.Atan2(p1.Y - p0.Y, p1.X - p0.X);

                double cos = Math.Cos(-angle);
                double sin = Math.Sin(-angle);

                double minX = double.MaxValue, maxX = double.MinValue;
                double minY = double.MaxValue, maxY = double.MinValue;

                foreach (var p in hull)
                {
                    double rx = (p.X - p0.X) * cos - (p.Y - p0.Y) * sin;
                    double ry = (p.X - p0.X) * sin + (p.Y - p0.Y) * cos;

                    minX = Math.Min(minX, rx);
                    maxX = Math.Max(maxX, rx);
                    minY = Math.Min(minY, ry);
                    maxY = Math.Max(maxY, ry);
                }

                double area = (maxX - minX) * (maxY - minY);
                // The strict comparison keeps the first edge found when several edges give the
                // same area.
                if (area < minArea)
                {
                    minArea = area;
                    // Corners are listed in the rotated frame as (minX,minY), (maxX,minY),
                    // (maxX,maxY), (minX,maxY). The inverse rotation turns them by +angle, so they
                    // stay in order around the rectangle in image coordinates.
                    best = new[]
                    {
                        new Point(minX, minY),
                        new Point(maxX, minY),
                        new Point(maxX, maxY),
                        new Point(minX, maxY)
                    }.Select(pt => new Point(
                        pt.X * cos + pt.Y * sin + p0.X,
                        -pt.X * sin + pt.Y * cos + p0.Y)).ToArray();
                }
            }
            return best;
        }

        /// <summary>
        /// Takes a width × height image of little-endian 16-bit pixels and returns a same-sized
        /// buffer marking its large dark regions. Pixels darker than the median become candidates,
        /// and a 17×17 erosion followed by a 17×17 dilation (an opening) removes dark features
        /// thinner than 17 pixels. 4-connected regions are then labelled, and the darkest of the
        /// three largest get distinct codes while every other pixel is set to the median.
        /// GetAlignmentAngle passes the result to GetBoundingBox.
        /// </summary>
        private static byte[] FilterCheckerboard(byte[] buffer, int width, int height)
        {
            // Convert to displayValues[,]
            var displayValues = new int[height, width];
            // BitConverter reads each pixel, so the buffer must hold at least width × height × 2
            // bytes or this loop throws.
            for (int y = 0; y < height; y++)
                for (int x = 0; x < width; x++)
                    displayValues[y, x] = BitConverter.ToUInt16(buffer, (y * width + x) * 2);

            // Median threshold
            var sortedValues = new int[width * height];
            int idx = 0;
            for (int y = 0; y < height; y++)
                for (int x = 0; x < width; x++)
                    sortedValues[idx++] = displayValues[y, x];

            Array.Sort(sortedValues);
            // Length / 2 picks the upper of the two middle values for even counts; e.g. sorted 10,
            // 20, 30, 40 gives 30. Only pixels strictly below it count as dark, so at most half
            // the pixels enter the mask.
            int threshold = sortedValues[sortedValues.Length / 2];

            // Threshold (binary inverse-ish: dark squares become “on”)
            var binaryMask = new bool[height, width];
            for (int y = 0; y < height; y++)
                for (int x = 0; x < width; x++)
                    binaryMask[y, x] = displayValues[y, x] < threshold;

            // horiz - AND - 17×17
            var horizMask = new bool[height, width];

            // prefix-sum for accelerator (int)
            var prefixHorz = new int[height + 1, width + 1];
            // Summed-area table with an extra zero row and column: prefixHorz[y, x] counts the set
            // mask pixels in rows 0..y−1 and columns 0..x−1, so the count in any rectangle comes
            // from four lookups.
            for (int y = 1; y <= height; ++y)
                for (int x = 1; x <= width; ++x)
                    prefixHorz[y, x] = (binaryMask[y - 1, x - 1] ? 1 : 0)
                                        + prefixHorz[y - 1, x]
                                        + prefixHorz[y, x - 1]
                                        - prefixHorz[y - 1, x - 1];

            // A half-window of 8 gives a 17×17 window. Pixels within 8 of any border are never
            // evaluated and stay false, so the final mask always has an empty 8-pixel frame.
            const int halfHorz = 8;
            for (int y = halfHorz; y < height - halfHorz; ++y)
                for (int x = halfHorz; x < width - halfHorz; ++x)
                {
                    int y0 = y - halfHorz;
                    int y1 = y + halfHorz;
                    int x0 = x - halfHorz;
                    int x1 = x + halfHorz;

                    // Inclusion–exclusion over the table gives the count in rows y0..y1 and
                    // columns x0..x1; 289 = 17 × 17 means every pixel in the window is dark.
                    int rectSum = prefixHorz[y1 + 1, x1 + 1]
                                - prefixHorz[y0, x1 + 1]
                                - prefixHorz[y1 + 1, x0]
                                + prefixHorz[y0, x0];

                    horizMask[y, x] = rectSum == 289;
                }

            // Vert - OR - 17×17
            var vertMask = new bool[height, width];

            // prefix-sum for accelerator (int)
            var prefixVert = new int[height + 1, width + 1];
            // This second table is built over the eroded mask, so the dilation below reads the
            // result of the erosion.
            for (int y = 1; y <= height; ++y)
                for (int x = 1; x <= width; ++x)
                    prefixVert[y, x] = (horizMask[y - 1, x - 1] ? 1 : 0)
                                        + prefixVert[y - 1, x]
                                        + prefixVert[y, x - 1]
                                        - prefixVert[y - 1, x - 1];

            const int halfVert = 8;
            for (int y = halfVert; y < height - halfVert; ++y)
                for (int x = halfVert; x < width - halfVert; ++x)
                {
                    int y0 = y - halfVert;
                    int y1 = y + halfVert;
                    int x0 = x - halfVert;
                    int x1 = x + halfVert;

                    int rectSum = prefixVert[y1 + 1, x1 + 1]
                                - prefixVert[y0, x1 + 1]
                                - prefixVert[y1 + 1, x0]
                                + prefixVert[y0, x0];
                    // A centre is restored when any eroded pixel lies within 8 of it in both
                    // directions, which grows the surviving cores back to roughly their original
                    // outline.
                    vertMask[y, x] = rectSum > 0;
                }

            // Label connected components
            var labelMap = new int[height, width];
            // In labelMap, 0 means unlabelled, and labels start at 1 so they never clash with it.
            // For each label the code keeps the pixel count and the sum of the original 16-bit
            // values.
            int nextLabel = 1;
            var labelSizes = new Dictionary<int, int>();
            var labelSums = new Dictionary<int, long>();

            int[] dx = { -1, 1, 0, 0 }; // 4-connectivity
            int[] dy = { 0, 0, -1, 1 };

            for (int y = 0; y < height; y++)
            {
                for (int x = 0; x < width; x++)
                {
                    if(!vertMask[y, x] || labelMap[y, x] != 0) continue; // Skip non-white or already labeled pixels
                    int area = 0;
                    long sum = 0;

                    // BFS for region growing
                    var queue = new Queue<Point>();
                    queue.Enqueue(new Point(x, y));
                    // A pixel is labelled when it is queued, not when it is dequeued, so two
                    // neighbours can never queue it twice.
                    labelMap[y, x] = nextLabel;

                    while (queue.Count > 0)
                    {
                        var p = queue.Dequeue();
                        int px = (int)p.X;
                        int py = (int)p.Y;
                        area++;
                        // The sum uses the pre-threshold intensities, so regions are later ranked
                        // by their actual brightness rather than by mask coverage.
                        sum += displayValues[py, px];

                        for (int k = 0; k < 4; k++)
                        {
                            int nx = px + dx[k];
                            int ny = py + dy[k];
                            if (nx >= 0 && nx < width && ny >= 0 && ny < height)
                            {
                                if (vertMask[ny, nx] && labelMap[ny, nx] == 0)
                                {
                                    labelMap[ny, nx] = nextLabel;
                                    queue.Enqueue(new Point(nx, ny));
                                }
                            }
                        }
                    }

                    labelSizes[nextLabel] = area;
                    labelSums[nextLabel] = sum;
                    nextLabel++;
                }
            }

            // Integer division, so a 1280 × 1024 frame needs regions of at least 13107 pixels; of
            // those, only the three largest are kept.
            int minArea = width * height / 100; // At least 1% of image
            var candidateLabels = labelSizes
                .Where(kv => kv.Value >= minArea)
                .OrderByDescending(kv => kv.Value)
                .Take(3)
                .Select(kv => kv.Key)
                .ToList();

            //  Per-pixel intensity = sum / area, pick darkest
            var meanIntensity = new Dictionary<int, double>();
            foreach (int lab in candidateLabels)
                meanIntensity[lab] = (double)labelSums[lab] / labelSizes[lab];

            // Enumerable.Min throws InvalidOperationException when no region reached the size
            // limit. GetAlignmentAngle does not catch it, so it reaches DetectRotation's catch,
            // which logs it and returns 1.
            double darkest = meanIntensity.Values.Min();

            const double tolerance = 0.15;         // ±15 %
            // Example: a darkest mean of 1000 allows regions up to 1150, so a region averaging
            // 1200 is dropped. The darkest region always qualifies, so finalLabels has at least
            // one entry.
            double maxAllowed = darkest * (1 + tolerance);
            var finalLabels = meanIntensity
                .Where(kv => kv.Value <= maxAllowed)
                .Select(kv => kv.Key)
                .ToList();
            
            var winners = new Dictionary<int, ushort>();
            int total = finalLabels.Count;

            for (int i = 0; i < total; i++)
            {
                // resulting range: 0x2000 + [0..0xC000]
                ushort code = (ushort)(0x2000 + (i * (0xC000 / Math.Max(1, total - 1))));
                winners[finalLabels[i]] = code;
            }

            // Every pixel outside the winning regions is filled with the median threshold value
            // instead of zero, including unlabelled pixels with label 0.
            ushort darkestDot = (ushort)threshold;
            var outBytes = new byte[buffer.Length];
            for (int y = 0; y < height; ++y)
            {
                for (int x = 0; x < width; ++x)
                {
                    ushort val;
                    if (finalLabels.Contains(labelMap[y, x]))
                        val = winners[labelMap[y, x]];
                    else
                        val = darkestDot;

                    int outIdx = (y * width + x) * 2;
                    // Written low byte first, the same layout GetBoundingBox reads back.
                    outBytes[outIdx] = (byte)(val & 0xFF);
                    outBytes[outIdx + 1] = (byte)(val >> 8);
                }
            }
            
            return outBytes;
        }
        
        /// <summary>
        /// Returns the tilt of the fitted rectangle's top edge as (degrees, radians). The frame is
        /// scaled to 16 bits and turned 180 degrees first. AlignRois and UpdateLiveViewImage apply
        /// the same turn before rotating by the result, so the angle is measured in the frame it
        /// later corrects. When the fit fails, this method shows an error and returns (0, 0), the
        /// same result a level target gives.
        /// </summary>
        private static Tuple<double, double> GetAlignmentAngle(byte[] buffer, int imageWidth, int imageHeight, int imageBitsPerPixel)
        {
            var buffer16 = ConvertTo16BitPerPixel(buffer, imageBitsPerPixel);
            var buffer16Rot = RotateImage180(buffer16, imageWidth, imageHeight);
            var binaryData = FilterCheckerboard(buffer16Rot, imageWidth, imageHeight);

            var corners = GetBoundingBox(binaryData, imageWidth, imageHeight);
            // GetBoundingBox returns null when fewer than 4 pixels pass its cut-off; a non-null
            // result always has four corners.
            if (corners is null || corners.Length < 4)
            {
                _messageBoxService.ShowError("Failed to detect checkerboard corners. Please ensure the image is clear and try again.");
                return new Tuple<double, double>(0,0);
            }

            // Top-left (minimum Y) then left-most (minimum X).
            var quad = corners
                .OrderBy(p => p.Y)
                .ThenBy(p => p.X)
                .Take(2)
                .ToArray();

            // The two corners with the smallest Y form the top edge. They are then ordered by X so
            // the angle is measured from left to right.
            Point leftCorner, rightCorner;
            if (quad[0].X < quad[1].X)
            {
                leftCorner = quad[0];
                rightCorner = quad[1];
            }
            
            else
            {
                leftCorner = quad[1];
                rightCorner = quad[0];
            }

            var dx = rightCorner.X - leftCorner.X;
            var dy = rightCorner.Y - leftCorner.Y;
            // Example: left (100, 200) and right (500, 210) give atan2(10, 400) ≈ 0.025 rad, about
            // 1.43 degrees. With Y pointing down, a positive angle means the right end sits lower.
            var angleRad = Math.Atan2(dy, dx);
            return new Tuple<double, double>(angleRad * (180.0 / Math.PI), angleRad);
        }
        /// <summary>
        /// Samples a little-endian 16-bit image at a fractional position by weighting the four
        /// surrounding pixels. x must lie in [0, width−1] and y in [0, height−1]. The right and
        /// bottom neighbours are clamped, so sampling the last column or row reuses it. Example: at
        /// x = 2.25, between values 100 and 200 on both rows, the result is 125.
        /// </summary>
        private static double GetBilinearInterpolatedPixel(byte[] buffer, int width, int height, double x, double y)
        {
            int x0 = (int)Math.Floor(x);
            int y0 = (int)Math.Floor(y);
            int x1 = Math.Min(x0 + 1, width - 1);
            int y1 = Math.Min(y0 + 1, height - 1);

            double dx = x - x0;
            double dy = y - y0;

            ushort p00 = BitConverter.ToUInt16(buffer, (y0 * width + x0) * 2);
            ushort p10 = BitConverter.ToUInt16(buffer, (y0 * width + x1) * 2);
            ushort p01 = BitConverter.ToUInt16(buffer, (y1 * width + x0) * 2);
            ushort p11 = BitConverter.ToUInt16(buffer, (y1 * width + x1) * 2);

            double i1 = p00 * (1 - dx) + p10 * dx;
            double i2 = p01 * (1 - dx) + p11 * dx;
            return i1 * (1 - dy) + i2 * dy;
        }
        /// <summary>
        /// Rotates a little-endian 16-bit image about its centre by mapping backwards. Each
        /// destination pixel's offset from the centre is rotated through angleRad to find the
        /// source point to sample, so every destination pixel is filled. The output has the same
        /// length as the input.
        /// </summary>
        public static byte[] RotateImageBilinear(byte[] buffer, int width, int height, double angleRad)
        {
            var output = new byte[buffer.Length];
            double cos = Math.Cos(-angleRad);
            double sin = Math.Sin(-angleRad);
            double cx = width / 2.0;
            double cy = height / 2.0;

            // Rows run in parallel; each iteration only reads the input and writes only its own
            // output row, so the rows do not interfere.
            Parallel.For(0, height, y =>
            {
                for (int x = 0; x < width; x++)
                {
                    double dx = x - cx;
                    double dy = y - cy;

                    double srcX = dx * cos + dy * sin + cx;
                    double srcY = -dx * sin + dy * cos + cy;

                    // Clamp sample location
                    srcX = Math.Max(0, Math.Min(width - 1, srcX));
                    srcY = Math.Max(0, Math.Min(height - 1, srcY));

                    // Because of the clamp above, points that rotate outside the frame take the
                    // nearest edge value, so corners uncovered by the rotation repeat border
                    // pixels instead of turning black.
                    double value = GetBilinearInterpolatedPixel(buffer, width, height, srcX, srcY);
                    // Interpolated values never exceed the largest of the four neighbours, so
                    // rounding and casting to ushort cannot overflow.
                    var pixelVal = (ushort)Math.Round(value);

                    int destIdx = (y * width + x) * 2;
                    output[destIdx] = (byte)(pixelVal & 0xFF);
                    output[destIdx + 1] = (byte)((pixelVal >> 8) & 0xFF);
                }
            });

            return output;
        }

        /// <summary>
        /// Reverses the pixel order of a 2-byte-per-pixel buffer: pixel i moves to pixelCount−1−i,
        /// which mirrors both axes at once and so turns the image 180 degrees. In a 3 × 2 image the
        /// top-left pixel lands bottom-right, and applying the turn twice restores the input. Bytes
        /// past width × height × 2 stay zero.
        /// </summary>
        public static byte[] RotateImage180(byte[] buffer, int width, int height)
        {
            int pixelCount = width * height;
            var flipped = new byte[buffer.Length];

            for (int i = 0; i < pixelCount; i++)
            {
                int srcIdx = i * 2;
                int dstIdx = (pixelCount - 1 - i) * 2;

                flipped[dstIdx] = buffer[srcIdx];
                flipped[dstIdx + 1] = buffer[srcIdx + 1];
            }

            return flipped;
        }

        /// <summary>
        /// Reads consecutive little-endian byte pairs as unsigned values widened to int, ignoring a
        /// trailing odd byte. Values are not rescaled, so 12-bit data stays in 0..4095.
        /// </summary>
        public static int[] ConvertToUInt16(byte[] buffer)
        {
            var totalCount = buffer.Length / 2;
            var outputValues = new int[totalCount];

            Parallel.For(0, totalCount, index =>
            {
                outputValues[index] = BitConverter.ToUInt16(buffer, index * 2);
            });

            return outputValues;
        }

        /// <summary>
        /// Left-aligns 10-bit or 12-bit samples in 16-bit words so they span the Gray16 range,
        /// always writing into a new array. Example: 10-bit 1023 becomes 1023 &lt;&lt; 6 = 65472,
        /// and 12-bit 4095 becomes 65520. Bits above the stated depth are shifted out by the ushort
        /// cast. Any depth other than 10, 12 or 16 throws ArgumentException.
        /// </summary>
        private static byte[] ConvertTo16BitPerPixel(byte[] buffer, int imageBitsPerPixel)
        {
            var outputBuffer = new byte[buffer.Length];

            switch (imageBitsPerPixel)
            {
                case 10:
                    // Shift left by 6 bits to move the 10-bit value to the most significant bits
                    for (var i = 0; i < buffer.Length; i += 2)
                    {
                        var pixel16 = (ushort)(buffer[i] | (buffer[i + 1] << 8));
                        pixel16 <<= 6;
                        outputBuffer[i] = (byte)(pixel16 & 0xFF);
                        outputBuffer[i + 1] = (byte)((pixel16 >> 8) & 0xFF);
                    }
                    break;

                case 12:
                    // Shift left by 4 bits to move the 12-bit value to the most significant bits
                    for (var i = 0; i < buffer.Length; i += 2)
                    {
                        var pixel16 = (ushort)(buffer[i] | (buffer[i + 1] << 8));
                        pixel16 <<= 4;
                        outputBuffer[i] = (byte)(pixel16 & 0xFF);
                        outputBuffer[i + 1] = (byte)((pixel16 >> 8) & 0xFF);
                    }
                    break;

                case 16:
                    // No shift, just copy the buffer
                    Buffer.BlockCopy(buffer, 0, outputBuffer, 0, buffer.Length);
                    break;

                default:
                    throw new ArgumentException($"Unsupported imageBitsPerPixel value: {imageBitsPerPixel}");
            }

            return outputBuffer;
        }

        /// <summary>
        /// Copies, row by row, the rectangle left after removing ImageCropOffsets from each side,
        /// then converts it to 16 bits. Example: a 1280 × 1024 frame with top 10, bottom 20, left 5
        /// and right 5 yields 1270 × 994 pixels. Row y is copied from source row 10 + y, starting
        /// at column 5.
        /// </summary>
        private static byte[] ConvertTo16BitPerPixelWithCrop(byte[] buffer, int imageWidth, int imageHeight, int imageBitsPerPixel)
        {
            // ImageCropOffsets[0: top, 1: bottom, 2: left, 3: right]
            var topOffset = ImageCropOffsets[0];
            var bottomOffset = ImageCropOffsets[1];
            var leftOffset = ImageCropOffsets[2];
            var rightOffset = ImageCropOffsets[3];

            var croppedWidth = imageWidth - leftOffset - rightOffset;
            var croppedHeight = imageHeight - topOffset - bottomOffset;
            int bytesPerPixel;

            switch (imageBitsPerPixel)
            {
                case 10:
                case 12:
                case 16:
                    // All three supported depths are stored as 2 bytes per pixel.
                    bytesPerPixel = 2;
                    break;
                default:
                    throw new ArgumentException($"Unsupported imageBitsPerPixel value: {imageBitsPerPixel}");
            }

            var croppedBuffer = new byte[croppedWidth * croppedHeight * bytesPerPixel];

            for (var y = 0; y < croppedHeight; y++)
            {
                var srcIndex = ((topOffset + y) * imageWidth + leftOffset) * bytesPerPixel;
                var destIndex = y * croppedWidth * bytesPerPixel;
                Buffer.BlockCopy(buffer, srcIndex, croppedBuffer, destIndex, croppedWidth * bytesPerPixel);
            }

            return ConvertTo16BitPerPixel(croppedBuffer, imageBitsPerPixel);
        }

        /// <summary>
        /// Finds the grid's vertical and horizontal lines in an int image and derives corner
        /// points, a scale and ROI centres from them. It takes central differences over interior
        /// pixels, keeps only long runs through FilterSmallLines and refines each remaining
        /// response with a parabolic fit. It then groups responses into lines, drops lines spaced
        /// too closely, and needs at least 4 vertical and 3 horizontal lines. Any exception,
        /// including that shortfall, is caught and returned as Success = false with ErrorReport
        /// set.
        /// </summary>
        private static EdgeDetectionResult SimpleEdgeDetection(int[] imageData, int imageWidth, int imageHeight, int imageBitsPerPixel)
        {
            var result = new EdgeDetectionResult();

            try
            {
                // The derivative arrays cover only the (imageWidth−2) × (imageHeight−2) interior,
                // and derivative index y·width + x belongs to image pixel (x+1, y+1).
                var width = imageWidth - 2;
                var height = imageHeight - 2;
                var derivativesCount = width * height;
                var totalCount = imageWidth * imageHeight;

                var xDerivatives = new int[derivativesCount];
                var yDerivatives = new int[derivativesCount];
                
                Parallel.For(0, height, y =>
                {
                    int center = y + 1;
                    int rowStart = y * width;
                    int centerRow = center * imageWidth;

                    for (int x = 1; x < imageWidth - 1; x++)
                    {
                        int index = rowStart + (x - 1);
                        int left = imageData[centerRow + x - 1];
                        int right = imageData[centerRow + x + 1];
                        int up = imageData[(center - 1) * imageWidth + x];
                        int down = imageData[(center + 1) * imageWidth + x];

                        // Absolute central differences halved with integer division: left 100 and
                        // right 40 give 30. X differences respond to vertical lines and Y
                        // differences to horizontal ones.
                        xDerivatives[index] = Math.Abs(left - right) / 2;
                        yDerivatives[index] = Math.Abs(up - down) / 2;
                    }
                });

                // Runs in place before the arrays are copied into the result, so only long, strong
                // runs remain nonzero in the steps below.
                FilterSmallLines(xDerivatives, yDerivatives, width, height, imageWidth);
                
                result.XDerivatives = xDerivatives.ToList();
                result.YDerivatives = yDerivatives.ToList();

                var horizontalCoordinates = new List<EdgeCoordinate>();

                for (int i = 0; i < result.YDerivatives.Count; i++)
                {
                    if (result.YDerivatives[i] != 0)
                    {
                        int iMinusOne = i - 1;
                        int iPlusOne = i + 1;

                        // Skips the first and last derivative entries, which lack a neighbour on
                        // one side.
                        if (iMinusOne >= 0 && iPlusOne < result.YDerivatives.Count)
                        {
                            double leftDy = result.YDerivatives[iMinusOne];
                            double centerDy = result.YDerivatives[i];
                            double rightDy = result.YDerivatives[iPlusOne];

                            // Fits a parabola through the value and its two flat-array neighbours
                            // and takes its peak. Example: 2, 4, 3 gives a denominator of −3 and
                            // an offset of 0.5 × (−1)/(−3) ≈ 0.17 toward the larger neighbour. A
                            // zero denominator keeps the offset at 0, and the clamp keeps the peak
                            // within half a pixel.
                            double denominator = leftDy - 2 * centerDy + rightDy;
                            double offset = denominator == 0 ? 0 : 0.5 * (leftDy - rightDy) / denominator;

                            offset = Math.Max(-0.5, Math.Min(0.5, offset));

                            // Neighbours i−1 and i+1 share a row except at row ends, so the offset
                            // is added to X. Y uses floating division and so carries the column as
                            // a fraction. Example: width 1000 and i = 2250 give X = 251 + offset
                            // and Y = Math.Round(3.25, 1) = 3.2.
                            double interpolatedX = (i % width) + 1 + offset;
                            double yCoordinate = Math.Round((double)i / width + 1, 1, MidpointRounding.ToEven);

                            if (interpolatedX >= 0 && interpolatedX < imageWidth && yCoordinate >= 0 && yCoordinate < imageHeight)
                            {
                                horizontalCoordinates.Add(new EdgeCoordinate(interpolatedX, yCoordinate));
                            }
                        }
                    }
                }

                var verticalCoordinates = new List<EdgeCoordinate>();

                for (int i = 0; i < result.XDerivatives.Count; i++)
                {
                    if (result.XDerivatives[i] != 0)
                    {
                        int iMinusOne = i - 1;
                        int iPlusOne = i + 1;

                        if (iMinusOne >= 0 && iPlusOne < result.XDerivatives.Count)
                        {
                            double leftDx = result.XDerivatives[iMinusOne];
                            double centerDx = result.XDerivatives[i];
                            double rightDx = result.XDerivatives[iPlusOne];

                            double denominator = leftDx - 2 * centerDx + rightDx;
                            double offset = denominator == 0 ? 0 : 0.5 * (leftDx - rightDx) / denominator;

                            offset = Math.Max(-0.5, Math.Min(0.5, offset));

                            // Built exactly like the horizontal points but from XDerivatives; the
                            // parabolic offset again shifts X.
                            double x = (i % width) + 1 + offset;
                            double interpolatedY = Math.Round((double)i / width + 1, 1, MidpointRounding.ToEven);

                            if (x >= 0 && x < imageWidth && interpolatedY >= 0 && interpolatedY < imageHeight)
                            {
                                verticalCoordinates.Add(new EdgeCoordinate(x, interpolatedY));
                            }
                        }
                    }
                }

                // The bin size scales with the frame's pixel count: 1280 × 1024 gives 1310720 /
                // 25000 ≈ 52.4. Horizontal points are binned by Y and vertical points by X, so
                // each bin stands for one grid line. Because the bins are fixed, a line lying
                // across a bin boundary is split in two.
                var tolerance = totalCount / 25000.0;
                var horizontalEdges = horizontalCoordinates
                    .GroupBy(horizontalCoordinate => Math.Round(horizontalCoordinate.Y / tolerance))
                    .Select(g => g.OrderBy(c => c.X).ToList())
                    .ToList();

                var verticalEdges = verticalCoordinates
                    .GroupBy(verticalCoordinate => Math.Round(verticalCoordinate.X / tolerance))
                    .Select(g => g.OrderBy(c => c.Y).ToList())
                    .ToList();

                // Each line's position is the mean coordinate of its points. Sorting puts the
                // lines in left-to-right and top-to-bottom order for the spacing check and for the
                // first and last picks below.
                var xEdges = verticalEdges.Select(g => g.Average(c => c.X)).ToList();
                var yEdges = horizontalEdges.Select(g => g.Average(c => c.Y)).ToList();

                xEdges.Sort();
                yEdges.Sort();

                var xErrorList = new List<int>();
                var yErrorList = new List<int>();

                // Marks a line whose gap to the next line is more than 10 pixels smaller than the
                // following gap. For the last two lines, the gap to the previous line is compared
                // with the gap before it. Example: 100, 110, 200, 300, 400 marks only index 0 (a
                // gap of 10 against 90 − 10 = 80), leaving 110, 200, 300, 400. The count guards
                // keep i−2 and i+2 inside the list.
                if (xEdges.Count > 4)
                {
                    for (int i = 0; i < xEdges.Count; i++)
                    {
                        if (i >= xEdges.Count - 2)
                        {
                            if (xEdges[i] - xEdges[i - 1] < (xEdges[i - 1] - xEdges[i - 2]) - 10)
                                xErrorList.Add(i);
                        }
                        else
                        {
                            if (xEdges[i + 1] - xEdges[i] < (xEdges[i + 2] - xEdges[i + 1]) - 10)
                                xErrorList.Add(i);
                        }
                    }

                    xErrorList.Sort();
                    // Entries are removed from the highest marked index downward, so the lower
                    // indices still point at the right entries.
                    for (int i = xErrorList.Count - 1; i >= 0; i--)
                        xEdges.RemoveAt(xErrorList[i]);
                }

                if (yEdges.Count > 3)
                {
                    for (int i = 0; i < yEdges.Count; i++)
                    {
                        if (i >= yEdges.Count - 2)
                        {
                            if (yEdges[i] - yEdges[i - 1] < (yEdges[i - 1] - yEdges[i - 2]) - 10)
                                yErrorList.Add(i);
                        }
                        else
                        {
                            if (yEdges[i + 1] - yEdges[i] < (yEdges[i + 2] - yEdges[i + 1]) - 10)
                                yErrorList.Add(i);
                        }
                    }

                    yErrorList.Sort();
                    for (int i = yErrorList.Count - 1; i >= 0; i--)
                        yEdges.RemoveAt(yErrorList[i]);
                }

                // This exception is caught below, so the caller sees Success = false with this
                // message in ErrorReport.
                if (xEdges.Count < 4 || yEdges.Count < 3)
                {
                    throw new Exception("Insufficient edge points for ROI calculation.");
                }

                // Takes the individual edge points lying within 100 pixels of the topmost line, so
                // the top corners come from that line's actual leftmost and rightmost points and
                // can differ in Y. With one such point or none, the corners fall back to the outer
                // line averages.
                var topHorizontalCoordinates = horizontalCoordinates
                    .Where(coordinate => Math.Abs(coordinate.Y - yEdges[0]) < 100)
                    .OrderBy(coordinate => coordinate.X)
                    .ToList();

                if (topHorizontalCoordinates.Count > 1)
                {
                    result.RoiTTopLeft.X = topHorizontalCoordinates.First().X;
                    result.RoiTTopLeft.Y = topHorizontalCoordinates.First().Y;
                    result.RoiTTopRight.X = topHorizontalCoordinates.Last().X;
                    result.RoiTTopRight.Y = topHorizontalCoordinates.Last().Y;
                }
                else
                {
                    result.RoiTTopLeft.X = xEdges.First();
                    result.RoiTTopLeft.Y = yEdges.First();
                    result.RoiTTopRight.X = xEdges.Last();
                    result.RoiTTopRight.Y = yEdges.First();
                }

                // The bottom corners always come from the outermost vertical lines and the lowest
                // horizontal line.
                result.RoiTBottomLeft.X = xEdges.First();
                result.RoiTBottomLeft.Y = yEdges.Last();
                result.RoiTBottomRight.X = xEdges.Last();
                result.RoiTBottomRight.Y = yEdges.Last();

                var horizontalWidth = result.RoiTTopRight.X - result.RoiTTopLeft.X;
                var verticalHeight = result.RoiTBottomLeft.Y - result.RoiTTopLeft.Y;

                // The top width is treated as 12 units and the height as 8, and each ROI centre is
                // placed at a unit offset from the top-left corner. Example: a width of 600 and a
                // height of 400 give 50 pixels per unit in both directions. RoiH1Center at (4, 2)
                // therefore lies 200 pixels right of and 100 pixels below the top-left corner.
                var pixelsPerMmX = horizontalWidth / 12.0;
                var pixelsPerMmY = verticalHeight / 8.0;

                Coordinate GetCenter(EdgeDetectionResult roiResult, double offsetMmX, double offsetMmY)
                {
                    return new Coordinate
                    {
                        X = roiResult.RoiTTopLeft.X + offsetMmX * pixelsPerMmX,
                        Y = roiResult.RoiTTopLeft.Y + offsetMmY * pixelsPerMmY
                    };
                }

                result.RoiH1Center = GetCenter(result, 4.0, 2.0);
                result.RoiH2Center = GetCenter(result, 8.0, 2.0);
                result.RoiH3Center = GetCenter(result, 4.0, 6.0);
                result.RoiH4Center = GetCenter(result, 8.0, 6.0);
                result.RoiV1Center = GetCenter(result, 2.0, 4.0);
                result.RoiV2Center = GetCenter(result, 6.0, 4.0);
                result.RoiV3Center = GetCenter(result, 10.0, 4.0);
                // RoiT0Center uses the same offsets as RoiV2Center, so the two centres coincide.
                result.RoiT0Center = GetCenter(result, 6.0, 4.0);
                result.RoiT1Center = GetCenter(result, 6.0, 2.0);
                result.RoiT2Center = GetCenter(result, 2.0, 6.0);
                result.RoiT3Center = GetCenter(result, 10.0, 6.0);
                result.RoiT4Center = GetCenter(result, 2.0, 2.0);
                result.RoiT5Center = GetCenter(result, 10.0, 2.0);
                result.RoiT6Center = GetCenter(result, 6.0, 6.0);

                // Builds a combined edge image. For each interior pixel, the X derivative plus the
                // Y derivative is written as its low two bytes, low byte first, so sums above
                // 65535 lose their upper bits. The result is then rescaled for the camera's bit
                // depth like a raw frame and is (w−2) × (h−2) × 2 bytes long.
                result.Derivatives = new List<byte>();

                for (int i = 0; i < result.XDerivatives.Count; i++)
                {
                    byte[] derivative = BitConverter.GetBytes(result.XDerivatives[i] + result.YDerivatives[i]);
                    result.Derivatives.Add(derivative[0]);
                    result.Derivatives.Add(derivative[1]);
                }


                result.Derivatives = ConvertTo16BitPerPixel(result.Derivatives.ToArray(), imageBitsPerPixel).ToList();
                result.Success = true;

                return result;
            }
            catch (Exception e)
            {
                result.Success = false;
                result.ErrorReport = e;

                return result;
            }
        }

        /// <summary>
        /// Applies etch-away masking to remove noise from vertical (xDerivatives) and horizontal (yDerivatives) edge arrays.
        /// </summary>
        private static void FilterSmallLines(int[] xDerivatives, int[] yDerivatives, int width, int height, int imageWidth)
        {
            // Both arrays must hold width × height entries, with width as their row stride.
            int count = width * height;
            int maxX = xDerivatives.Max();
            int maxY = yDerivatives.Max();
            // Each threshold is 10% of that array's strongest response, and values at or below it
            // are zeroed outright. Example: a maximum of 500 gives 50, so 50 is dropped and 51
            // goes on to the length test.
            double threshold1 = maxX * 0.1;
            double threshold2 = maxY * 0.1;

            // The minimum run length is one fifth of the full image width for vertical and
            // horizontal runs alike: a width of 1280 gives 256.
            int pathLength = imageWidth / 5;

            for (int i = 0; i < count; i++)
            {
                if (xDerivatives[i] > threshold1)
                {
                    // Counts the vertical run through pixel i by stepping a whole row up, then
                    // down, while values stay above the threshold. Both loops count pixel i itself
                    // and the sum starts at 1, so a run of L pixels gives L + 2. With pathLength
                    // 256, runs of 254 pixels or more survive. The upward walk stops before index
                    // 0 and never counts it.
                    int sum1 = 1;
                    int j = 0;
                    while (i - j * width > 0 && xDerivatives[i - j * width] > threshold1)
                    {
                        sum1++;
                        j++;
                    }
                    j = 0;
                    while (i + j * width < count && xDerivatives[i + j * width] > threshold1)
                    {
                        sum1++;
                        j++;
                    }
                    if (sum1 < pathLength)
                        xDerivatives[i] = 0;
                }
                else
                {
                    xDerivatives[i] = 0;
                }

                if (yDerivatives[i] > threshold2)
                {
                    // Horizontal runs are counted one step at a time along the flat index, so a
                    // run can continue from the end of one row into the start of the next.
                    int sum2 = 1;
                    int j = 0;
                    while (i - j > 0 && yDerivatives[i - j] > threshold2)
                    {
                        sum2++;
                        j++;
                    }
                    j = 0;
                    while (i + j < count && yDerivatives[i + j] > threshold2)
                    {
                        sum2++;
                        j++;
                    }
                    if (sum2 < pathLength)
                        yDerivatives[i] = 0;
                }
                else
                {
                    yDerivatives[i] = 0;
                }
            }
        }

        /// <summary>
        /// Tunes the camera's integration time so the mean of the 10000 brightest raw values lands
        /// near 3700. It starts at 1000 and divides by 10, down to no less than 36, while frames
        /// read above 4000. It then scales the time by 3700 over the measured value, repeating
        /// until two readings differ by at most 20 or 20 frames have been taken in total. Returns 0
        /// even when the target was not reached, and 1 when any step throws, such as on an empty
        /// frame.
        /// </summary>
        public static int AutoExpose()
        {
            // Measures brightness from a fresh frame, which is kept in _generalImageBuffer. Values
            // are raw, not shifted to 16 bits, so 3700 is compared against the camera's native
            // scale.
            int GetWhiteValue()
            {
                _generalImageBuffer = EthernetCommunications.GetRawImage();

                if (_generalImageBuffer == null || _generalImageBuffer.Length == 0)
                {
                    throw new Exception("No image data received from camera.");
                }

                var imageData = ConvertToUInt16(_generalImageBuffer);
                
                // Frames of 10000 values or fewer use the plain mean; the sum of at most 10000
                // values of at most 65535 stays below int.MaxValue.
                if (imageData.Length <= 10000)
                    return imageData.Length == 0 ? 0 : imageData.Sum() / imageData.Length;

                // Sorting ascending puts the brightest 10000 values at the end, and they are
                // summed in a long. Example: if those values average 3650, the function returns
                // 3650.
                Array.Sort(imageData);
                long topSum = 0;
                for (var i = imageData.Length - 10000; i < imageData.Length; i++)
                    topSum += imageData[i];

                return (int)(topSum / 10_000L);
            }

            var integrationTime = 1000;

            try
            {
                // Every run starts from an integration time of 1000, whatever was set before, and
                // each value is sent as an invariant-culture integer string.
                EthernetCommunications.SetIntegrationTime(integrationTime.ToString(CultureInfo.InvariantCulture));

                var whiteValue = GetWhiteValue();
                const int modValue = 20;
                // lastWhiteValue starts at int.MaxValue, so a loop entered without an earlier
                // reading always takes at least one step. itCount is shared by both loops, which
                // caps the total number of extra frames at 20.
                var lastWhiteValue = int.MaxValue;
                var itCount = 0;

                if (whiteValue > 4000)
                {
                    while ((Math.Abs(whiteValue - lastWhiteValue) > modValue) && (itCount < 20))
                    {
                        if (whiteValue >= 4000)
                        {
                            // converges slower when dimming
                            var tempIntegrationTime = Math.Max(36, (int)Math.Round((double)integrationTime / 10));

                            // Example: 1000 → 100 → 10 would fall below the floor, so the third
                            // value becomes 36. From then on the time no longer changes and
                            // nothing new is sent. Once a reading falls below 4000, the time is
                            // also left alone and the loop only waits for two readings to agree.
                            if (tempIntegrationTime != integrationTime)
                            {
                                integrationTime = tempIntegrationTime;
                                EthernetCommunications.SetIntegrationTime(integrationTime.ToString(CultureInfo.InvariantCulture));
                            }
                        }

                        lastWhiteValue = whiteValue;
                        whiteValue = GetWhiteValue();
                        itCount++;
                    }
                }

                // A zero reading skips this proportional step.
                if (whiteValue > 0)
                {
                    // Calculate the ideal value by using the LAST value in the function.
                    var idealValue = Math.Round((double)3700 / whiteValue * integrationTime);

                    // Assumes brightness grows in proportion to integration time: a reading of
                    // 1850 at 1000 gives 3700 / 1850 × 1000 = 2000. The result is capped at
                    // 1179594.
                    if (idealValue > 1179594)
                        idealValue = 1179594;

                    integrationTime = (int)idealValue;
                    EthernetCommunications.SetIntegrationTime(integrationTime.ToString(CultureInfo.InvariantCulture));
                }

                whiteValue = GetWhiteValue();

                // The second loop runs only when the reading lies outside 3500..3900. Inside the
                // loop, a reading within 20 of 3700 leaves the time unchanged. A zero reading
                // makes 3700 / 0 infinite, which the cap turns into 1179594.
                if (whiteValue < 3500 || whiteValue > 3900)
                {
                    while ((Math.Abs(whiteValue - lastWhiteValue) > modValue) && (itCount < 20))
                    {
                        if (Math.Abs(whiteValue - 3700) > modValue)
                        {
                            // Calculate the ideal value by using the LAST value in the function.
                            var idealValue = Math.Round((double)3700 / whiteValue * integrationTime);

                            if (idealValue > 1179594)
                                idealValue = 1179594;

                            integrationTime = (int)idealValue;
                            EthernetCommunications.SetIntegrationTime(integrationTime.ToString(CultureInfo.InvariantCulture));
                        }

                        lastWhiteValue = whiteValue;
                        whiteValue = GetWhiteValue();
                        itCount++;
                    }
                }
                
                // Success is returned whether or not the last reading reached the 3500..3900 band.
                return 0;
            }
            catch (Exception)
            {
                return 1;
            }
        }

        /// <summary>
        /// Grabs one frame, measures its tilt and stores the radians in CorrectionAngle for later
        /// AlignRois and UpdateLiveViewImage calls. On an empty frame or any exception it logs,
        /// returns 1 and leaves CorrectionAngle unchanged. When the rectangle fit fails,
        /// GetAlignmentAngle returns 0, so CorrectionAngle is reset to 0 and the method still
        /// returns 0.
        /// </summary>
        public static int DetectRotation(PelsalorDevice currentDevice)
        {
            try
            {
                var buffer = EthernetCommunications.GetRawImage();

                if (buffer == null || buffer.Length == 0)
                {
                    _loggingService.Log("DetectRotation Error - No image data received from camera.");
                    return 1;
                }

                CorrectionAngle = GetAlignmentAngle(buffer, currentDevice.CameraWidth, currentDevice.CameraHeight, currentDevice.CameraBitsPerPixel).Item2;
                return 0;
            }
            catch (Exception e)
            {
                _loggingService.Log("DetectRotation Error - " + e.Message);
                return 1;
            }
        }

        /// <summary>
        /// Measures the grid in a corrected frame and writes onto currentDevice the scale, the ROI
        /// and transmission-ROI sizes, the crop margins, the ROI corner positions and the measured
        /// area. Returns 0 on success and 1 when detection fails or anything throws; only thrown
        /// errors are logged and shown to the user. Nothing is written when detection fails, but an
        /// exception part way through can leave some device fields already updated.
        /// </summary>
        public static int AlignRois(PelsalorDevice currentDevice)
        {
            try
            {
                var rotBuffer = EthernetCommunications.GetRawImage();
                // Only null is rejected here; an empty or short buffer fails later, inside the
                // rotation or the detection, and is reported through the catch.
                if (rotBuffer == null)
                {
                    throw new Exception("No image data received from camera. Cannot Continue AlignRois.");
                }

                // Apply the rotation to the buffer
                _generalImageBuffer = RotateImageBilinear(RotateImage180(rotBuffer, currentDevice.CameraWidth,
                    currentDevice.CameraHeight), currentDevice.CameraWidth, currentDevice.CameraHeight, CorrectionAngle);

                // The frame gets the same 180-degree turn and CorrectionAngle rotation as the live
                // view, so the positions measured here refer to that orientation. Values stay at
                // the camera's raw bit depth; only the derivative image is rescaled.
                var buffer16 = ConvertToUInt16(_generalImageBuffer);

                var detectionResult = SimpleEdgeDetection(buffer16, currentDevice.CameraWidth,
                    currentDevice.CameraHeight, currentDevice.CameraBitsPerPixel);

                if (detectionResult.Success)
                {
                    // Pixels per unit of square size: the top edge width over three times
                    // GraticuleSquareSize, stored later as PixelsPerMm. Example: a top width of
                    // 600 with GraticuleSquareSize 4 gives 600 / 12 = 50. TransmissionRoiSize then
                    // becomes 200 − TransmissionRoiSizeMod and RoiHeight becomes RoiHeightModifier
                    // × 50, both truncated to int.
                    double scaleFactor = (detectionResult.RoiTTopRight.X - detectionResult.RoiTTopLeft.X) / (currentDevice.GraticuleSquareSize * 3.0);
                    currentDevice.TransmissionRoiSize = (int)(currentDevice.GraticuleSquareSize * scaleFactor) - currentDevice.TransmissionRoiSizeMod;
                    currentDevice.RoiHeight = (int)(currentDevice.RoiHeightModifier * scaleFactor);

                    var renderX = detectionResult.RoiTTopLeft.X;
                    var renderY = detectionResult.RoiTTopLeft.Y;
                    // The extents count both end pixels, hence the + 1.
                    var verticalExtent = detectionResult.RoiTBottomLeft.Y - detectionResult.RoiTTopLeft.Y + 1;
                    var horizontalExtent = detectionResult.RoiTTopRight.X - detectionResult.RoiTTopLeft.X + 1;

                    // Each margin is its limit, or the target's distance to that frame border when
                    // that distance is smaller. Example: a top-left Y of 150 makes _topOffset 207
                    // + (150 − 207) = 150, so the top crop comes out as 0. The distance is
                    // truncated to int before it is used.
                    if (detectionResult.RoiTTopLeft.Y - MaxTopOffset < 0)
                        _topOffset = MaxTopOffset + ((int)detectionResult.RoiTTopLeft.Y - MaxTopOffset);
                    else
                        _topOffset = MaxTopOffset;

                    // The bottom and right margins use, in the same way, the distance from the
                    // bottom-left Y and the top-right X to the far edges of the frame.
                    if (detectionResult.RoiTBottomLeft.Y + MaxBottomOffset > currentDevice.CameraHeight)
                        _bottomOffset = MaxBottomOffset + (currentDevice.CameraHeight - (int)detectionResult.RoiTBottomLeft.Y - MaxBottomOffset);
                    else
                        _bottomOffset = MaxBottomOffset;

                    if (detectionResult.RoiTTopLeft.X - MaxLeftOffset < 0)
                        _leftOffset = MaxLeftOffset + ((int)detectionResult.RoiTTopLeft.X - MaxLeftOffset);
                    else
                        _leftOffset = MaxLeftOffset;
                    
                    if (detectionResult.RoiTTopRight.X + MaxRightOffset > currentDevice.CameraWidth)
                        _rightOffset = MaxRightOffset + (currentDevice.CameraWidth - (int)detectionResult.RoiTTopRight.X - MaxRightOffset);
                    else
                        _rightOffset = MaxRightOffset;

                    // The crop order matches ImageCropOffsets: top, bottom, left, right. Top and
                    // left are the target position less the margin; bottom and right are what is
                    // left of the frame after position, extent and margin. Example: height 1024,
                    // renderY 300, _bottomOffset 250 and a vertical extent of 400 give a bottom
                    // crop of 1024 − 950 = 74.
                    currentDevice.ImageCropData = new int[4];
                    currentDevice.ImageCropData[0] = (int)Math.Round(renderY - _topOffset, 0, MidpointRounding.AwayFromZero);
                    currentDevice.ImageCropData[1] = (int)Math.Round(currentDevice.CameraHeight - (renderY + _bottomOffset + verticalExtent), 0, MidpointRounding.AwayFromZero);
                    currentDevice.ImageCropData[2] = (int)Math.Round(renderX - _leftOffset, 0, MidpointRounding.AwayFromZero);
                    currentDevice.ImageCropData[3] = (int)Math.Round(currentDevice.CameraWidth - (renderX + _rightOffset + horizontalExtent), 0, MidpointRounding.AwayFromZero);

                    // Negative results, which arise when the target plus its margin runs past the
                    // frame, are clamped to 0 so the crop stays inside the image.
                    for (int i = 0; i < currentDevice.ImageCropData.Length; i++)
                    {
                        if (currentDevice.ImageCropData[i] < 0)
                            currentDevice.ImageCropData[i] = 0;
                    }

                    // The arrays are sized from the device counts, but fixed indices follow: seven
                    // ID ROIs and six transmission ROIs are written. Smaller counts throw
                    // IndexOutOfRangeException, which the catch turns into a return of 1, and
                    // entries beyond those indices are left as zeros.
                    currentDevice.RoiLocations = new int[currentDevice.NumberOfIdRoIs][];
                    for (int i = 0; i < currentDevice.NumberOfIdRoIs; i++)
                    {
                        currentDevice.RoiLocations[i] = new int[3];
                    }

                    currentDevice.TransmissionRoiLocations = new int[currentDevice.NumberOfTransRoIs][];
                    for (int i = 0; i < currentDevice.NumberOfTransRoIs; i++)
                    {
                        currentDevice.TransmissionRoiLocations[i] = new int[2];
                    }

                    // Each ID ROI stores a corner X, a corner Y and a fixed code. Positions are
                    // mirrored as CameraWidth − x and CameraHeight − y, matching the 180-degree
                    // turn applied before detection. Example: CameraWidth 1280, centre X 400 and
                    // RoiWidth 60 give 1280 − (400 − 30) = 910. For H1 to H4, RoiWidth spans X and
                    // RoiHeight spans Y.
                    currentDevice.RoiLocations[1 - 1][1 - 1] =
                        (int)Math.Round(
                            currentDevice.CameraWidth - (detectionResult.RoiH1Center.X - currentDevice.RoiWidth / 2.0),
                            0, MidpointRounding.AwayFromZero);
                    currentDevice.RoiLocations[1 - 1][2 - 1] =
                        (int)Math.Round(
                            currentDevice.CameraHeight - (detectionResult.RoiH1Center.Y + currentDevice.RoiHeight / 2.0),
                            0, MidpointRounding.AwayFromZero);
                    // The third value is a fixed code for each ROI: 2 for H1 and H4, 1 for H2 and
                    // H3, 4 for V1 and V3, and 3 for V2.
                    currentDevice.RoiLocations[1 - 1][3 - 1] = 2;

                    currentDevice.RoiLocations[2 - 1][1 - 1] =
                        (int)Math.Round(
                            currentDevice.CameraWidth - (detectionResult.RoiH2Center.X + currentDevice.RoiWidth / 2.0),
                            0, MidpointRounding.AwayFromZero);
                    currentDevice.RoiLocations[2 - 1][2 - 1] =
                        (int)Math.Round(
                            currentDevice.CameraHeight - (detectionResult.RoiH2Center.Y + currentDevice.RoiHeight / 2.0),
                            0, MidpointRounding.AwayFromZero);
                    currentDevice.RoiLocations[2 - 1][3 - 1] = 1;

                    currentDevice.RoiLocations[3 - 1][1 - 1] =
                        (int)Math.Round(
                            currentDevice.CameraWidth - (detectionResult.RoiH3Center.X + currentDevice.RoiWidth / 2.0),
                            0, MidpointRounding.AwayFromZero);
                    currentDevice.RoiLocations[3 - 1][2 - 1] =
                        (int)Math.Round(
                            currentDevice.CameraHeight - (detectionResult.RoiH3Center.Y + currentDevice.RoiHeight / 2.0),
                            0, MidpointRounding.AwayFromZero);
                    currentDevice.RoiLocations[3 - 1][3 - 1] = 1;

                    currentDevice.RoiLocations[4 - 1][1 - 1] =
                        (int)Math.Round(
                            currentDevice.CameraWidth - (detectionResult.RoiH4Center.X - currentDevice.RoiWidth / 2.0),
                            0, MidpointRounding.AwayFromZero);
                    currentDevice.RoiLocations[4 - 1][2 - 1] =
                        (int)Math.Round(
                            currentDevice.CameraHeight - (detectionResult.RoiH4Center.Y + currentDevice.RoiHeight / 2.0),
                            0, MidpointRounding.AwayFromZero);
                    currentDevice.RoiLocations[4 - 1][3 - 1] = 2;

                    // For V1 to V3 the sizes swap: RoiHeight spans X and RoiWidth spans Y.
                    currentDevice.RoiLocations[5 - 1][1 - 1] =
                        (int)Math.Round(
                            currentDevice.CameraWidth - (detectionResult.RoiV1Center.X + currentDevice.RoiHeight / 2.0),
                            0, MidpointRounding.AwayFromZero);
                    currentDevice.RoiLocations[5 - 1][2 - 1] =
                        (int)Math.Round(
                            currentDevice.CameraHeight - (detectionResult.RoiV1Center.Y - currentDevice.RoiWidth / 2.0),
                            0, MidpointRounding.AwayFromZero);
                    currentDevice.RoiLocations[5 - 1][3 - 1] = 4;

                    currentDevice.RoiLocations[6 - 1][1 - 1] =
                        (int)Math.Round(
                            currentDevice.CameraWidth - (detectionResult.RoiV2Center.X - currentDevice.RoiHeight / 2.0),
                            0, MidpointRounding.AwayFromZero);
                    currentDevice.RoiLocations[6 - 1][2 - 1] =
                        (int)Math.Round(
                            currentDevice.CameraHeight - (detectionResult.RoiV2Center.Y + currentDevice.RoiWidth / 2.0),
                            0, MidpointRounding.AwayFromZero);
                    currentDevice.RoiLocations[6 - 1][3 - 1] = 3;

                    currentDevice.RoiLocations[7 - 1][1 - 1] =
                        (int)Math.Round(
                            currentDevice.CameraWidth - (detectionResult.RoiV3Center.X + currentDevice.RoiHeight / 2.0),
                            0, MidpointRounding.AwayFromZero);
                    currentDevice.RoiLocations[7 - 1][2 - 1] =
                        (int)Math.Round(
                            currentDevice.CameraHeight - (detectionResult.RoiV3Center.Y - currentDevice.RoiWidth / 2.0),
                            0, MidpointRounding.AwayFromZero);
                    currentDevice.RoiLocations[7 - 1][3 - 1] = 4;

                    // Transmission ROIs are squares of side TransmissionRoiSize built from centres
                    // T1 to T6 in that order. Adding half the size to the centre before mirroring
                    // gives the square's smaller corner in the mirrored frame.
                    currentDevice.TransmissionRoiLocations[1 - 1][1 - 1] =
                        (int)Math.Round(
                            currentDevice.CameraWidth -
                            (detectionResult.RoiT1Center.X + currentDevice.TransmissionRoiSize / 2.0), 0,
                            MidpointRounding.AwayFromZero);
                    currentDevice.TransmissionRoiLocations[1 - 1][2 - 1] =
                        (int)Math.Round(
                            currentDevice.CameraHeight -
                            (detectionResult.RoiT1Center.Y + currentDevice.TransmissionRoiSize / 2.0), 0,
                            MidpointRounding.AwayFromZero);

                    currentDevice.TransmissionRoiLocations[2 - 1][1 - 1] =
                        (int)Math.Round(
                            currentDevice.CameraWidth -
                            (detectionResult.RoiT2Center.X + currentDevice.TransmissionRoiSize / 2.0), 0,
                            MidpointRounding.AwayFromZero);
                    currentDevice.TransmissionRoiLocations[2 - 1][2 - 1] =
                        (int)Math.Round(
                            currentDevice.CameraHeight -
                            (detectionResult.RoiT2Center.Y + currentDevice.TransmissionRoiSize / 2.0), 0,
                            MidpointRounding.AwayFromZero);

                    currentDevice.TransmissionRoiLocations[3 - 1][1 - 1] =
                        (int)Math.Round(
                            currentDevice.CameraWidth -
                            (detectionResult.RoiT3Center.X + currentDevice.TransmissionRoiSize / 2.0), 0,
                            MidpointRounding.AwayFromZero);
                    currentDevice.TransmissionRoiLocations[3 - 1][2 - 1] =
                        (int)Math.Round(
                            currentDevice.CameraHeight -
                            (detectionResult.RoiT3Center.Y + currentDevice.TransmissionRoiSize / 2.0), 0,
                            MidpointRounding.AwayFromZero);

                    currentDevice.TransmissionRoiLocations[4 - 1][1 - 1] =
                        (int)Math.Round(
                            currentDevice.CameraWidth -
                            (detectionResult.RoiT4Center.X + currentDevice.TransmissionRoiSize / 2.0), 0,
                            MidpointRounding.AwayFromZero);
                    currentDevice.TransmissionRoiLocations[4 - 1][2 - 1] =
                        (int)Math.Round(
                            currentDevice.CameraHeight -
                            (detectionResult.RoiT4Center.Y + currentDevice.TransmissionRoiSize / 2.0), 0,
                            MidpointRounding.AwayFromZero);

                    currentDevice.TransmissionRoiLocations[5 - 1][1 - 1] =
                        (int)Math.Round(
                            currentDevice.CameraWidth -
                            (detectionResult.RoiT5Center.X + currentDevice.TransmissionRoiSize / 2.0), 0,
                            MidpointRounding.AwayFromZero);
                    currentDevice.TransmissionRoiLocations[5 - 1][2 - 1] =
                        (int)Math.Round(
                            currentDevice.CameraHeight -
                            (detectionResult.RoiT5Center.Y + currentDevice.TransmissionRoiSize / 2.0), 0,
                            MidpointRounding.AwayFromZero);

                    currentDevice.TransmissionRoiLocations[6 - 1][1 - 1] =
                        (int)Math.Round(
                            currentDevice.CameraWidth -
                            (detectionResult.RoiT6Center.X + currentDevice.TransmissionRoiSize / 2.0), 0,
                            MidpointRounding.AwayFromZero);
                    currentDevice.TransmissionRoiLocations[6 - 1][2 - 1] =
                        (int)Math.Round(
                            currentDevice.CameraHeight -
                            (detectionResult.RoiT6Center.Y + currentDevice.TransmissionRoiSize / 2.0), 0,
                            MidpointRounding.AwayFromZero);

                    // PixelsPerMm receives the same scale used above. MeasurementAreaSizeData
                    // holds the top-left X and Y and the horizontal and vertical extents in the
                    // corrected frame, without mirroring.
                    currentDevice.PixelsPerMm = scaleFactor;
                    currentDevice.MeasurementAreaSizeData = new double[4];
                    currentDevice.MeasurementAreaSizeData[0] = renderX;
                    currentDevice.MeasurementAreaSizeData[1] = renderY;
                    currentDevice.MeasurementAreaSizeData[2] = horizontalExtent;
                    currentDevice.MeasurementAreaSizeData[3] = verticalExtent;
                }
                else
                {
                    return 1;
                }
            }
            catch (Exception e)
            {
                _loggingService.Log("Alignment Error - " + e.Message);
                _messageBoxService.ShowError("Alignment Error");
                return 1;
            }

            return 0;
        }

        /// <summary>
        /// Grabs a frame, applies the 180-degree turn and CorrectionAngle, optionally crops by
        /// ImageCropOffsets, scales to 16 bits and shows the result in the given control. Returns 0
        /// on success and 1 after logging any failure; nothing is shown to the user.
        /// </summary>
        public static int UpdateLiveViewImage(ImageControl image, bool cropped = true)
        {
            try
            {
                int width, height;
                byte[] outBuffer;
                
                var w = AppService.Instance.PelsalorDevice.CameraWidth;
                var h = AppService.Instance.PelsalorDevice.CameraHeight;
                var bits = AppService.Instance.PelsalorDevice.CameraBitsPerPixel;
                
                var raw = EthernetCommunications.GetRawImage();
                if (raw == null || raw.Length == 0)
                {
                    throw new Exception("No image data received from camera. Cannot Continue UpdateLiveViewImage.");
                }

                // Apply rotation first
                _liveViewImageBuffer = RotateImageBilinear(RotateImage180(raw, w, h), w, h, CorrectionAngle);

                // Apply crop if needed
                if (cropped)
                {
                    var cropLeft   = ImageCropOffsets[2];
                    var cropRight  = ImageCropOffsets[3];
                    var cropTop    = ImageCropOffsets[0];
                    var cropBottom = ImageCropOffsets[1];
                    // These sizes come from the same ImageCropOffsets that
                    // ConvertTo16BitPerPixelWithCrop uses, so they match the buffer it returns;
                    // WritePixels needs exactly width × height pixels.
                    width           = w - (cropLeft + cropRight);
                    height          = h - (cropTop  + cropBottom);
                    outBuffer = ConvertTo16BitPerPixelWithCrop(
                        _liveViewImageBuffer, w, h, bits);
                }
                else
                {
                    width          = w;
                    height         = h;
                    outBuffer = ConvertTo16BitPerPixel(_liveViewImageBuffer, bits);
                }

                // Dispatcher.Invoke waits until the UI thread has run this block, so the method
                // returns only after the pixels are in the bitmap; the bitmap and the control can
                // only be touched on that thread.
                Application.Current.Dispatcher.Invoke(() =>
                {
                    // (re)create the permanent WriteableBitmap only when size changes
                    if (_liveViewWritableBitmap == null ||
                        _liveViewWritableBitmap.PixelWidth  != width ||
                        _liveViewWritableBitmap.PixelHeight != height)
                    {
                        // Gray16 matches the 2-byte little-endian samples produced above; a size
                        // change, such as switching between the cropped and the full view, creates
                        // a new bitmap.
                        _liveViewWritableBitmap = new WriteableBitmap(
                            pixelWidth:  width,
                            pixelHeight: height,
                            dpiX:   Dpi,
                            dpiY:   Dpi,
                            pixelFormat: PixelFormats.Gray16,
                            palette: null);
                    }
                
                    // copy bytes straight into the back buffer
                    _liveViewWritableBitmap.WritePixels(
                        new Int32Rect(0, 0, width, height),
                        outBuffer,
                        width * 2,          // stride
                        0);                 // offset

                    // attach to the control
                    image.ImageSource = _liveViewWritableBitmap;
                });
                return 0;
            }
            catch (Exception e)
            {
                _loggingService.Log("UpdateLiveViewImage Error - " + e.Message);
                return 1;
            }
        }

        /// <summary>
        /// Returns a frozen Gray16 bitmap of the buffer cropped by ImageCropOffsets, or null when
        /// AppService.Instance.ImagesEnabled is false. Unlike UpdateLiveViewImage, this method
        /// applies no rotation, so the buffer is used in the orientation it arrives in.
        /// </summary>
        public static BitmapSource CreateABitmapImageWithCrop(byte[] buffer, PelsalorDevice currentDevice)
        {
            if (AppService.Instance.ImagesEnabled)
            {
                var buffer16 = ConvertTo16BitPerPixelWithCrop(buffer, currentDevice.CameraWidth,
                    currentDevice.CameraHeight, currentDevice.CameraBitsPerPixel);
                
                // Width and stride repeat the crop arithmetic of ConvertTo16BitPerPixelWithCrop at
                // 2 bytes per pixel; e.g. a width of 1270 gives a stride of 2540 bytes.
                BitmapSource bitmapImage = BitmapSource.Create(
                    currentDevice.CameraWidth - ImageCropOffsets[2] - ImageCropOffsets[3],
                    currentDevice.CameraHeight - ImageCropOffsets[0] - ImageCropOffsets[1],
                    Dpi,
                    Dpi,
                    PixelFormats.Gray16,
                    null,
                    buffer16,
                    (currentDevice.CameraWidth - ImageCropOffsets[2] - ImageCropOffsets[3]) * 2);

                // Freezing makes the bitmap read-only, so it can be used on the UI thread
                // whichever thread created it.
                bitmapImage.Freeze();

                return bitmapImage;
            }
            else
            {
                return null;
            }
        }
    }
}
