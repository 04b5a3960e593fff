/*
 * Turns a raw camera frame into per-region edge and intensity data, then derives haze,
 * transmission, sharpness and waviness values from it. GatherBaseRoiData cuts the frame into edge
 * regions, kept as 2-D edge-spread arrays with an FFT-based MTF curve, and intensity regions. For
 * each metric, a *Data method computes raw per-region numbers. A *TareData method averages several
 * such results onto the device, and a *Measurement method recomputes the raw numbers and corrects
 * them with a tare array passed in by the caller. MathCalculations supplies row differencing,
 * column averaging, a recursive radix-2 FFT, sub-pixel edge location and standard deviation.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace BelviLin.Business
{
    using BelviLin.Models;
    /// <summary>
    /// Numeric helpers whose static methods keep no shared state and work only on their arguments,
    /// so the Parallel.For loops in MetricCalculations can call them concurrently for different
    /// regions.
    /// </summary>
    public class MathCalculations
    {
        /// <summary>
        /// Population standard deviation: it divides by the count, not count minus one. For 2, 4,
        /// 4, 4, 5, 5, 7, 9 the mean is 5, the squared deviations sum to 32, and the result is
        /// sqrt(32 / 8) = 2. An empty sequence gives 0 / 0, so the result is NaN.
        /// </summary>
        public static double StdDev(IEnumerable<double> values)
        {
            // The sequence is materialized once so that Sum, Length and the second pass all read
            // the same values without enumerating the source again.
            var enumerable = values as double[] ?? values.ToArray();
            var avg = enumerable.Sum() / enumerable.Length;
            return Math.Sqrt(enumerable.Select(value => (value - avg) * (value - avg)).Sum() /
                             enumerable.Length);
        }

        /// <summary>
        /// Finds the index span of ascending xValues lying in (lowerBound, upperBound]. Item1 is
        /// the first index whose value exceeds lowerBound, and Item2 is the index just before the
        /// first later value that exceeds upperBound. For 0, 2.5, 5, 7.5, 10, 12.5 with bounds 5
        /// and 10, Item1 is 3 (7.5), and at 12.5 Item2 becomes 4 (10). If no value exceeds
        /// upperBound, Item2 stays 0; if none exceeds lowerBound, both stay 0.
        /// </summary>
        public static Tuple<int, int> FilterArrayByRange(double[] xValues, int lowerBound, int upperBound)
        {
            bool found = false;
            int lowerIndex = 0;
            int upperIndex = 0;

            for (int i = 0; i < xValues.Length; i++)
            {
                if (xValues[i] > lowerBound)
                {
                    if (!found)
                    {
                        lowerIndex = i;
                        found = true;
                    }
                }

                // The upper test runs after the lower one in the same iteration, so a value that
                // jumps past both bounds at once sets Item1 to i and Item2 to i - 1.
                if (xValues[i] > upperBound)
                {
                    if (found)
                    {
                        upperIndex = i - 1;
                        break;
                    }
                }
            }

            return new Tuple<int, int>(lowerIndex, upperIndex);
        }

        /// <summary>
        /// Builds the frequency axis for an MTF vector from FftConversion, in cycles per millimeter
        /// when pixelsPerMillimeter is the sampling rate. With 4 bins and 20 pixels per millimeter
        /// the step is 20 / 8 = 2.5, giving 0, 2.5, 5, 7.5. The vector must have at least one
        /// element, since index 0 is written unconditionally.
        /// </summary>
        public static double[] CalculateMtfXValues(double[] vector, double pixelsPerMillimeter)
        {
            int n = vector.Length;
            double[] returnVector = new double[n];
            returnVector[0] = 0;
            for (int i = 1; i < n; i++)
            {
                // The vector holds the first half of a 2n-point FFT, so bins step by the
                // sampling rate over 2n and the axis ends just short of Nyquist.
                returnVector[i] = returnVector[i - 1] + pixelsPerMillimeter / (2.0 * n);
            }

            return returnVector;
        }

        /// <summary>
        /// Reshapes a row-major pixel buffer into a [roiHeight, roiWidth] array of doubles without
        /// any smoothing, so each ESF row is the raw intensity profile of one region row.
        /// Validation runs before allocation, so a null buffer, a non-positive size or a length
        /// mismatch throws before any array is created.
        /// </summary>
        public static double[,] CalculateEsf(int[] inputData, int roiWidth, int roiHeight)
        {
            if (inputData == null)
            {
                throw new ArgumentNullException(nameof(inputData));
            }

            if (roiWidth <= 0 || roiHeight <= 0)
            {
                throw new ArgumentOutOfRangeException(
                    "ROI dimensions must be positive.");
            }

            if (inputData.Length != roiWidth * roiHeight)
            {
                throw new ArgumentException("Input data length does not match ROI dimensions.");
            }

            double[,] esf = new double[roiHeight, roiWidth];

            for (int i = 0; i < roiHeight; i++)
            {
                // Row i starts at i * roiWidth in the flat buffer; with roiWidth 3, row 2 reads
                // elements 6, 7 and 8.
                int rowOffset = i * roiWidth;
                for (int j = 0; j < roiWidth; j++)
                {
                    esf[i, j] = inputData[rowOffset + j];
                }
            }

            return esf;
        }

        /// <summary>
        /// Produces one MTF curve per region. Each ESF row is differenced into a line spread
        /// function, AverageVector averages the rows column by column, and FftConversion turns that
        /// mean LSF into a normalized magnitude spectrum. Averaging before the transform yields a
        /// single spectrum per region rather than one per row.
        /// </summary>
        public static double[] CalculateMtf(RoiEsfData roiEsfData)
        {
            int roiWidth = roiEsfData.RoiWidth;
            int roiHeight = roiEsfData.RoiHeight;
            double[,] esfData = roiEsfData.Data;
            double[,] lsfData = new double[roiHeight, roiWidth]; // Line spread function value array

            // Calculate Line spread function data
            for (int i = 0; i < roiHeight; i++)
            {
                for (int j = 0; j < roiWidth - 1; j++)
                {
                    // Forward difference: a step from 10 to 250 between columns 4 and 5 puts 240
                    // at column 4, so the LSF peak sits on the left pixel of the transition.
                    lsfData[i, j] = (esfData[i, j + 1] - esfData[i, j]);
                }

                // The last column has no right neighbour and is set to 0, which keeps the LSF the
                // same width as the ESF.
                lsfData[i, roiWidth - 1] = 0;
            }

            // Calculate MTF data
            return (FftConversion(AverageVector(lsfData)));
        }

        /// <summary>
        /// Returns one sub-pixel edge position per ESF row, used by the waviness calculation. Each
        /// row's LSF is built by the same forward difference as in CalculateMtf. The largest
        /// positive step is located and clamped away from the row ends. It is then shifted by
        /// comparing the mean of the six LSF values before it with the mean of the six starting at
        /// it.
        /// </summary>
        public static double[] CalculateMaxGradientPosition(double[,] esfArray, int roiWidth, int roiHeight)
        {
            double[,] lsfArray = new double[roiHeight, roiWidth];
            for (int i = 0; i < roiHeight; i++)
            {
                for (int j = 0; j < roiWidth - 1; j++)
                {
                    lsfArray[i, j] = esfArray[i, j + 1] - esfArray[i, j];
                }

                lsfArray[i, roiWidth - 1] = 0;
            }

            double[] transitionPositions = new double[roiHeight];
            // Loop through all rows
            for (int i = 0; i < roiHeight; i++)
            {
                // Step 1: Find the positions with the maximum difference (transition location)
                int tempTransitionPosition = 0;
                // The search starts from column 0 and replaces only on a strictly larger value, so
                // ties keep the leftmost column. The final column, always 0, is outside the loop.
                double realMaxDif = lsfArray[i, 0]; // Set the max difference to the first pixel value

                for (int j = 1; j < roiWidth - 1; j++)
                {
                    if (lsfArray[i, j] > realMaxDif)
                    {
                        realMaxDif = lsfArray[i, j];
                        tempTransitionPosition = j;
                    }
                }

                // Clamp the transition position between fixed bounds of interest because half of the rod is always white
                tempTransitionPosition = Math.Max(20, Math.Min(tempTransitionPosition, roiWidth - 20 - 1));

                // Step 2: Find the averages of the neighboring pixels
                double besideMaxGradientAverageBefore = 0;
                // The clamp to [20, roiWidth - 21] keeps this window (pos - 6 to pos - 1) and the
                // next one (pos to pos + 5) inside the row when roiWidth is at least 41. For
                // example, a peak found at column 3 is moved to 20, and the windows read columns
                // 14 to 25.
                for (int j = tempTransitionPosition - 6; j < tempTransitionPosition; j++)
                {
                    besideMaxGradientAverageBefore += lsfArray[i, j];
                }

                besideMaxGradientAverageBefore /= 6;

                double besideMaxGradientAverageAfter = 0;
                for (int j = tempTransitionPosition; j < tempTransitionPosition + 6; j++)
                {
                    besideMaxGradientAverageAfter += lsfArray[i, j];
                }

                besideMaxGradientAverageAfter /= 6;

                // Step 3: Interpolation
                double divGradient = besideMaxGradientAverageBefore + besideMaxGradientAverageAfter;
                // The position moves toward the side with the larger mean slope. With pos 30,
                // before 2 and after 6, the shift is -(2 - 6) / 8 = 0.5, giving 30.5; equal means
                // leave 30. A zero sum skips the division and keeps the integer position.
                double transitionPositionF = divGradient != 0
                    ? tempTransitionPosition -
                      (besideMaxGradientAverageBefore - besideMaxGradientAverageAfter) /
                      divGradient
                    : tempTransitionPosition;

                // A NaN or infinite result, as when the LSF values themselves are not finite,
                // falls back to the integer peak position. This keeps one bad row from turning the
                // later mean and standard deviation into NaN.
                transitionPositions[i] = !double.IsInfinity(transitionPositionF) && !double.IsNaN(transitionPositionF)
                    ? transitionPositionF
                    : tempTransitionPosition;
            }

            return transitionPositions;
        }

        /// <summary>
        /// Column means of a 2-D array: entry j is the sum of array[i, j] over all rows divided by
        /// the row count. For rows [1, 2] and [3, 6] the result is [2, 4]. With zero rows every
        /// entry is 0 / 0, i.e. NaN.
        /// </summary>
        private static double[] AverageVector(double[,] array)
        {
            int rows = array.GetLength(0);
            int columns = array.GetLength(1);
            double[] avgVector = new double[columns];

            for (int j = 0; j < columns; j++)
            {
                double sum = 0;

                for (int i = 0; i < rows; i++)
                {
                    sum += array[i, j];
                }

                sum /= rows;
                avgVector[j] = sum;
            }

            return avgVector;
        }

        /// <summary>
        /// Converts a real vector into a normalized magnitude spectrum. The input is cut to its
        /// largest power-of-two prefix so the radix-2 Fft can split it evenly; 100 samples keep the
        /// first 64. Only the first half of the bins is returned (32 for 64), since for real input
        /// the second half mirrors the first. Magnitudes are divided by the zero-frequency
        /// magnitude. The input needs at least two elements, and a zero magnitude at bin 0 makes
        /// the results NaN or infinite.
        /// </summary>
        private static double[] FftConversion(double[] vector)
        {
            // Perform Fast Fourier Transform on the input data vector
            // intercept zero error when vector is of irregular size
            int vectorSize = vector.Length;
            int powerOf2 = 1;

            // Doubles while the next power still fits: for 100 the sequence is 1, 2, 4, 8, 16, 32,
            // 64, and 128 would exceed it.
            while (powerOf2 * 2 <= vectorSize)
            {
                powerOf2 *= 2;
            }

            double[] tempVector;

            if (powerOf2 != vectorSize)
            {
                tempVector = new double[powerOf2];
                // The tail beyond the power-of-two prefix is dropped, not zero-padded, and the
                // caller's array is left unchanged because the prefix goes into a new array.
                Array.Copy(vector, tempVector, powerOf2);
                vectorSize = powerOf2;
            }
            else
            {
                tempVector = vector;
            }

            int fftVectorSize = vectorSize / 2;
            Complex[] complexVector = new Complex[vectorSize];

            for (int i = 0; i < vectorSize; i++)
            {
                complexVector[i] = new Complex(tempVector[i], 0);
            }

            // The FFT runs on purely real input; each sample becomes a Complex with imaginary part
            // 0.
            Complex[] fftVector = Fft(complexVector);
            double[] mtfValues = new double[fftVectorSize];

            for (int i = 0; i < fftVectorSize; i++)
            {
                // Dividing every bin by bin 0's magnitude pins the curve to 1 at zero frequency,
                // whatever the overall contrast of the edge.
                mtfValues[i] = fftVector[i].Abs() / fftVector[0].Abs();
            }

            // Normalize the array
            double max = mtfValues[0];

            for (int i = 0; i < fftVectorSize; i++)
            {
                mtfValues[i] /= max;
            }

            return mtfValues;
        }

        /// <summary>
        /// Recursive radix-2 decimation-in-time FFT. The input is split into even- and odd-indexed
        /// halves, each half is transformed recursively, and the halves are combined with twiddle
        /// factors e^(-2πik/n). A length-1 input is its own transform and ends the recursion. For n
        /// = 2 the result is [x0 + x1, x0 - x1].
        /// </summary>
        private static Complex[] Fft(Complex[] x)
        {
            int n = x.Length;
            Complex[] y = new Complex[n];

            if (n == 1)
            {
                y[0] = x[0];
                return y;
            }

            if (n % 2 != 0)
            {
                Console.WriteLine("error fft cant be a number that isn't a power of 2");
            }

            Complex[] evenEvaluation = new Complex[n / 2];
            Complex[] oddEvaluation = new Complex[n / 2];

            for (int i = 0; i < n / 2; i++)
            {
                evenEvaluation[i] = x[2 * i];
            }

            for (int i = 0; i < n / 2; i++)
            {
                oddEvaluation[i] = x[2 * i + 1];
            }

            Complex[] q = Fft(evenEvaluation);
            Complex[] r = Fft(oddEvaluation);

            for (int k = 0; k < n / 2; k++)
            {
                // Twiddle angle for bin k: with n = 8 and k = 2 it is -π/2, so cPrimitive is about
                // (0, -1) and the odd half's term turns a quarter turn clockwise.
                double kth = -2 * k * Math.PI / n;
                Complex cPrimitive = new Complex(Math.Cos(kth), Math.Sin(kth));
                // The same product w^k·R[k] is added for bin k and subtracted for bin k + n/2,
                // because the twiddle for k + n/2 is the negative of the one for k, while Q and R
                // repeat with period n/2.
                y[k] = q[k].Plus(cPrimitive.Times(r[k]));
                y[k + n / 2] = q[k].Minus(cPrimitive.Times(r[k]));
            }

            return y;
        }

        // Complex number class
        public class Complex
        {
            /// <summary>
            /// Both parts are readonly and every operation returns a new Complex. Any instance,
            /// such as a twiddle factor, can therefore be reused in several products without being
            /// altered.
            /// </summary>
            private readonly double _re;   // the real part
            private readonly double _im;   // the imaginary part

            public Complex(double real, double imaginary)
            {
                _re = real;
                _im = imaginary;
            }

            public Complex Plus(Complex b)
            {
                Complex a = this; // invoking object
                double real = a._re + b._re;
                double imag = a._im + b._im;
                return new Complex(real, imag);
            }

            public Complex Minus(Complex b)
            {
                Complex a = this; // invoking object
                double real = a._re - b._re;
                double imag = a._im - b._im;
                return new Complex(real, imag);
            }

            public Complex Times(Complex b)
            {
                Complex a = this; // invoking object
                // (a + bi)(c + di) = (ac - bd) + (ad + bc)i; for (1 + 2i)(3 + 4i) that is -5 +
                // 10i.
                double real = a._re * b._re - a._im * b._im;
                double imag = a._re * b._im + a._im * b._re;
                return new Complex(real, imag);
            }

            public double Abs()
            {
                // Magnitude: for 3 + 4i the result is 5.
                return Math.Sqrt(_re * _re + _im * _im);
            }
        }

        /// <summary>
        /// Running-minimum step that propagates NaN. If either argument is NaN the result is NaN,
        /// so a minimum folded over readings with this method stays NaN after any NaN reading.
        /// CheckMinimum(3, 5) returns 3.
        /// </summary>
        public static double CheckMinimum(double input, double currentMinimum)
        {
            if (double.IsNaN(input) || double.IsNaN(currentMinimum))
            {
                return double.NaN;
            }
            else
            {
                return Math.Min(input, currentMinimum);
            }
        }

        /// <summary>
        /// Same NaN rule as CheckMinimum, but with Math.Max: CheckMaximum(3, 5) returns 5, and
        /// CheckMaximum(NaN, 5) returns NaN.
        /// </summary>
        public static double CheckMaximum(double input, double currentMaximum)
        {
            if (double.IsNaN(input) || double.IsNaN(currentMaximum))
            {
                return double.NaN;
            }
            else
            {
                return Math.Max(input, currentMaximum);
            }
        }
    }

    /// <summary>
    /// Metric pipeline over a PelsalorDevice. Region extraction comes first. Then haze,
    /// transmission, sharpness and waviness each have a raw-data step, a tare step that writes
    /// averaged results onto the device, and a measurement step that applies a tare array.
    /// </summary>
    public static class MetricCalculations
    {
        /// <summary>
        /// Cuts one row-major camera frame, CameraWidth pixels per row, into the device's regions.
        /// Edge regions are copied in an orientation chosen by the side code in RoiLocations[r][2],
        /// stored as ESF arrays and immediately turned into MTF curves. Intensity regions are
        /// NumberOfTransRoIs - 1 squares of TransmissionRoiSize plus a final one sized by
        /// MeasurementAreaSizeData. A missing location table ends the method early with the lists
        /// built so far, and any exception returns a new, empty BaseRoiData.
        /// </summary>
        public static BaseRoiData GatherBaseRoiData(int[] inputBuffer, PelsalorDevice currentDevice)
        {
            try
            {
                BaseRoiData baseRoiData = new BaseRoiData();
                
                // Jagged array so it's divided into parts for paralell processing
                int roiAreaPixels = currentDevice.RoiWidth * currentDevice.RoiHeight;
                int idCount = currentDevice.NumberOfIdRoIs;
                // One buffer per edge region lets the parallel loop below write without sharing
                // storage. Buffers start as zeros and stay that way for any side code other than 1
                // to 4.
                int[][] roiRawData = new int[idCount][];
                for (int j = 0; j < idCount; j++)
                {
                    roiRawData[j] = new int[roiAreaPixels];
                }

                if (currentDevice.RoiLocations == null)
                {
                    return baseRoiData;
                }

                // Extract the ROI data
                Parallel.For(0, currentDevice.NumberOfIdRoIs, roiCount =>
                {
                    int pixelCounter;
                    int pixelSpecificCounter = 0;
                    int roiRow = 0;
                    // For Left and Right, RoiLocations[r][0] is used as a column and [1] as the
                    // first image row. Each of the RoiHeight image rows contributes RoiWidth
                    // contiguous pixels, placed at RoiWidth * roiRow in the buffer.
                    switch (currentDevice.RoiLocations[roiCount][2])
                    {
                        case 1: // Left
                            for (pixelCounter = currentDevice.RoiLocations[roiCount][1];
                                 pixelCounter < currentDevice.RoiLocations[roiCount][1] + currentDevice.RoiHeight;
                                 pixelCounter++)
                            {
                                // The source offset is row * CameraWidth + column; with
                                // CameraWidth 1000, row 50 and column 200 the copy starts at
                                // 50200.
                                Array.Copy(inputBuffer,
                                    (pixelCounter * currentDevice.CameraWidth) +
                                    currentDevice.RoiLocations[roiCount][0],
                                    roiRawData[roiCount], currentDevice.RoiWidth * roiRow, currentDevice.RoiWidth);
                                roiRow++;
                            }

                            break;

                        case 2: // Right
                            for (pixelCounter = currentDevice.RoiLocations[roiCount][1];
                                 pixelCounter < currentDevice.RoiLocations[roiCount][1] + currentDevice.RoiHeight;
                                 pixelCounter++)
                            {
                                // The Right region starts RoiWidth pixels left of
                                // RoiLocations[r][0] and ends just before that column.
                                Array.Copy(inputBuffer,
                                    (pixelCounter * currentDevice.CameraWidth) +
                                    currentDevice.RoiLocations[roiCount][0] - currentDevice.RoiWidth,
                                    roiRawData[roiCount], currentDevice.RoiWidth * roiRow, currentDevice.RoiWidth);
                                roiRow++;
                            }

                            // Reversing the whole flat buffer reverses both the row order and the
                            // pixels within each row, a 180-degree rotation. For a 2×2 region, [a,
                            // b, c, d] becomes [d, c, b, a].
                            Array.Reverse(roiRawData[roiCount]);
                            break;

                        case 3: // Top
                            // For Top the roles swap. pixelCounter walks image columns leftwards
                            // from RoiLocations[r][0], and pixelSpecificCounter walks increasing
                            // image rows from RoiLocations[r][1], so each ROI row is one image
                            // column. roiRow here is a flat index advanced once per pixel.
                            for (pixelCounter = currentDevice.RoiLocations[roiCount][0];
                                 pixelCounter > currentDevice.RoiLocations[roiCount][0] - currentDevice.RoiHeight;
                                 pixelCounter--)
                            {
                                for (pixelSpecificCounter = currentDevice.RoiLocations[roiCount][1];
                                     pixelSpecificCounter < currentDevice.RoiLocations[roiCount][1] +
                                     currentDevice.RoiWidth;
                                     pixelSpecificCounter++)
                                {
                                    // The [pixelSpecificCounter * cameraWidth] portion is used to access arrays as rows 
                                    // That's why the order of the for loops are off so that we alternatively access rows
                                    roiRawData[roiCount].SetValue(
                                        inputBuffer[(pixelSpecificCounter * currentDevice.CameraWidth) +
                                                    pixelCounter], roiRow);
                                    roiRow++;
                                }
                            }

                            break;

                        case 4: // Bottom
                            // For Bottom, columns advance rightwards from RoiLocations[r][0], and
                            // within each one the image rows are read towards smaller indices from
                            // RoiLocations[r][1]. Each ROI row is therefore an image column read
                            // in the opposite direction to Top.
                            for (pixelCounter = currentDevice.RoiLocations[roiCount][0];
                                 pixelCounter < currentDevice.RoiLocations[roiCount][0] + currentDevice.RoiHeight;
                                 pixelCounter++)
                            {
                                for (pixelSpecificCounter = currentDevice.RoiLocations[roiCount][1];
                                     pixelSpecificCounter > currentDevice.RoiLocations[roiCount][1] -
                                     currentDevice.RoiWidth;
                                     pixelSpecificCounter--)
                                {
                                    // The [pixelSpecificCounter * cameraWidth] portion is used to access arrays as rows 
                                    // That's why the order of the for loops are off so that we alternatively access rows
                                    roiRawData[roiCount].SetValue(
                                        inputBuffer[(pixelSpecificCounter * currentDevice.CameraWidth) +
                                                    pixelCounter], roiRow);
                                    roiRow++;
                                }
                            }

                            break;
                    }
                });

                // Create RoiData Groups and add them to the BaseRoiData
                for (int index = 0; index < currentDevice.NumberOfIdRoIs; index++)
                {
                    // Entries are added sequentially before the parallel loop, so each iteration
                    // only assigns to an existing index and no list is resized concurrently.
                    baseRoiData.RoiEsfDataList.Add(new RoiEsfData(currentDevice.RoiWidth, currentDevice.RoiHeight));
                    baseRoiData.RoiMtfDataList.Add(new RoiMtfData());
                }

                // Calculate the ESF values and populate the object
                Parallel.For(0, currentDevice.NumberOfIdRoIs, roiCount =>
                {
                    // Each iteration touches only its own index in both lists. The MTF is computed
                    // from the ESF stored just before it, so these two statements must stay in
                    // this order.
                    baseRoiData.RoiEsfDataList[roiCount].Data = MathCalculations.CalculateEsf(
                        roiRawData[roiCount],
                        currentDevice.RoiWidth,
                        currentDevice.RoiHeight);
                    baseRoiData.RoiMtfDataList[roiCount].Data =
                        MathCalculations.CalculateMtf(baseRoiData.RoiEsfDataList[roiCount]);
                });

                // Create RoiIntensityData and add them to the BaseRoiData
                for (int index = 0; index < currentDevice.NumberOfTransRoIs - 1; index++)
                {
                    baseRoiData.RoiIntensityDataList.Add(new RoiIntensityData(
                        currentDevice.TransmissionRoiSize, currentDevice.TransmissionRoiSize));
                }

                // Without MeasurementAreaSizeData the list holds only NumberOfTransRoIs - 1
                // entries, and none of them receives pixel data.
                if (currentDevice.MeasurementAreaSizeData == null)
                {
                    return baseRoiData;
                }

                // The measurement area is read as [0] start column, [1] start row, [2] width and
                // [3] height, each cast to int.
                baseRoiData.RoiIntensityDataList.Add(new RoiIntensityData(
                    (int)currentDevice.MeasurementAreaSizeData[2],
                    (int)currentDevice.MeasurementAreaSizeData[3]));

                // Add the values to RoiIntensity Data
                if (currentDevice.TransmissionRoiLocations == null)
                {
                    // Without transmission locations the intensity regions exist but keep their
                    // initial data.
                    return baseRoiData;
                }

                Parallel.For(0, currentDevice.NumberOfTransRoIs, roiCount =>
                {
                    int pixelCounter;
                    int roiRow = 0;
                    // Every index below the last uses TransmissionRoiLocations and
                    // TransmissionRoiSize. The last index reads the measurement area instead,
                    // matching the order in which the list was built.
                    if (roiCount != currentDevice.NumberOfTransRoIs - 1)
                    {
                        for (pixelCounter = currentDevice.TransmissionRoiLocations[roiCount][1];
                             pixelCounter <
                             currentDevice.TransmissionRoiLocations[roiCount][1] +
                             currentDevice.TransmissionRoiSize;
                             pixelCounter++)
                        {
                            Array.Copy(inputBuffer,
                                (pixelCounter * currentDevice.CameraWidth) +
                                currentDevice.TransmissionRoiLocations[roiCount][0],
                                baseRoiData.RoiIntensityDataList[roiCount].Data,
                                currentDevice.TransmissionRoiSize * roiRow, currentDevice.TransmissionRoiSize);

                            roiRow++;
                        }
                    }
                    else
                    {
                        for (pixelCounter = (int)currentDevice.MeasurementAreaSizeData[1];
                             pixelCounter < (int)currentDevice.MeasurementAreaSizeData[1] +
                                            (int)currentDevice.MeasurementAreaSizeData[3];
                             pixelCounter++)
                        {
                            Array.Copy(inputBuffer,
                                (pixelCounter * currentDevice.CameraWidth) +
                                (int)currentDevice.MeasurementAreaSizeData[0],
                                baseRoiData.RoiIntensityDataList[roiCount].Data,
                                (int)currentDevice.MeasurementAreaSizeData[2] * roiRow,
                                (int)currentDevice.MeasurementAreaSizeData[2]);

                            roiRow++;
                        }
                    }
                });

                return baseRoiData;
            }
            catch (Exception)
            {
                // Any failure, including the AggregateException a Parallel.For throws when an
                // iteration fails, such as a copy reaching outside the frame, discards the partly
                // filled object and returns one with empty lists.
                return new BaseRoiData();
            }
        }
        #region Haze

        /// <summary>
        /// Computes haze contrast per edge region. On each ESF row it averages a window of
        /// calcOffset pixels to the right of the centre column and an equal window to the left,
        /// each starting 0.18 mm from the centre, then computes (right - left) / (right + left).
        /// Row values are averaged over RoiHeight. With a right mean of 200 and a left mean of 50,
        /// a row contributes 150 / 250 = 0.6.
        /// </summary>
        public static HazeResult CalculateHazeData(List<RoiEsfData> roiEsfDataList, PelsalorDevice currentDevice)
        {
            HazeResult hazeResult = new HazeResult(currentDevice.NumberOfIdRoIs);

            double[][][] roiEdgeData = new double[currentDevice.NumberOfIdRoIs][][];

            for (int i = 0; i < currentDevice.NumberOfIdRoIs; i++)
            {
                roiEdgeData[i] = new double[currentDevice.RoiHeight][];
                for (int j = 0; j < currentDevice.RoiHeight; j++)
                {
                    roiEdgeData[i][j] = new double[currentDevice.RoiWidth];
                    for (int k = 0; k < currentDevice.RoiWidth; k++)
                    {
                        roiEdgeData[i][j][k] = roiEsfDataList[i].Data[j, k];
                    }
                }
            }

            // Half of PELSALOR rod is always white, so offset by 0.25 mm so that we avoid using 
            // pixels in the grey gradient area that's in the edge.
            int calcOffset = (int)(currentDevice.PixelsPerMm * 0.25);

            double[][][] lWorkCircleData = new double[currentDevice.NumberOfIdRoIs][][];
            double[][][] rWorkCircleData = new double[currentDevice.NumberOfIdRoIs][][];

            for (int i = 0; i < currentDevice.NumberOfIdRoIs; i++)
            {
                rWorkCircleData[i] = new double[currentDevice.RoiHeight][];
                lWorkCircleData[i] = new double[currentDevice.RoiHeight][];

                int centerPixel = currentDevice.RoiWidth / 2;

                // Example with PixelsPerMm 40 and RoiWidth 200: the centre is 100, the gap is
                // (int)7.2 = 7 and calcOffset is 10. The right window is columns 108 to 117 (start
                // exclusive, end inclusive), and the left window is columns 83 to 92 (start
                // inclusive, end exclusive), so each holds exactly calcOffset pixels.
                int startPixelR = centerPixel + (int)(currentDevice.PixelsPerMm * 0.18);
                int endPixelR = startPixelR + calcOffset;

                int endPixelL = centerPixel - (int)(currentDevice.PixelsPerMm * 0.18);
                int startPixelL = endPixelL - calcOffset;

                for (int j = 0; j < currentDevice.RoiHeight; j++)
                {
                    // Each window has calcOffset slots. PixelsPerMm must reach 4 so that
                    // calcOffset is at least 1, because Average below throws on an empty array.
                    // Window columns outside the ROI are never copied, and their slots stay 0.
                    rWorkCircleData[i][j] = new double[calcOffset];
                    lWorkCircleData[i][j] = new double[calcOffset];

                    int firstElementArrayCounter = 0;
                    int secondElementArrayCounter = 0;

                    for (int k = 0; k < currentDevice.RoiWidth; k++)
                    {
                        if (k > startPixelR && k <= endPixelR)
                        {
                            rWorkCircleData[i][j][firstElementArrayCounter] = roiEdgeData[i][j][k];
                            firstElementArrayCounter++;
                        }

                        if (k < endPixelL && k >= startPixelL)
                        {
                            lWorkCircleData[i][j][secondElementArrayCounter] = roiEdgeData[i][j][k];
                            secondElementArrayCounter++;
                        }
                    }
                }
            }

            for (int i = 0; i < currentDevice.NumberOfIdRoIs; i++)
            {
                for (int j = 0; j < currentDevice.RoiHeight; j++)
                {
                    // Data[i] accumulates one term per row and is divided by RoiHeight afterwards.
                    // A row whose two means sum to 0 contributes NaN or infinity.
                    hazeResult.Data[i] += (rWorkCircleData[i][j].Average() - lWorkCircleData[i][j].Average()) /
                                          (rWorkCircleData[i][j].Average() + lWorkCircleData[i][j].Average());
                }

                hazeResult.Data[i] /= currentDevice.RoiHeight;
            }

            return hazeResult;
        }

        /// <summary>
        /// Haze tare is the per-region mean of Data over all given results, stored in
        /// RoiHazeTareData. Two results with 0.6 and 0.8 for a region give 0.7; an empty list gives
        /// 0 / 0 = NaN for every region.
        /// </summary>
        public static void CalculateHazeTareData(PelsalorDevice currentDevice, List<HazeResult> hazeResults)
        {
            int roiCount = currentDevice.NumberOfIdRoIs;
            double[] averageValues = new double[roiCount];
            foreach (var result in hazeResults)
            {
                for (int j = 0; j < roiCount; j++)
                {
                    averageValues[j] += result.Data[j];
                }
            }

            for (int i = 0; i < roiCount; i++)
            {
                averageValues[i] /= hazeResults.Count;
            }

            currentDevice.RoiHazeTareData = averageValues;
        }

        /// <summary>
        /// Rescales the raw contrast so that the tare contrast maps to 100, and stores 100 minus
        /// that as the uncorrected haze. When the device has AstmCorrectionPoints, it then maps the
        /// uncorrected haze through that table by piecewise-linear interpolation into Values.
        /// Without the table, Values is not assigned here.
        /// </summary>
        public static HazeResult CalculateHazeMeasurement(List<RoiEsfData> roiEsfDataList,
            double[] roiHazeTareData, PelsalorDevice currentDevice)
        {
            HazeResult hazeResult = CalculateHazeData(roiEsfDataList, currentDevice);

            // Haze tare correction
            for (int roiCount = 0; roiCount < currentDevice.NumberOfIdRoIs; roiCount++)
            {
                // With tare 0.6 and a measured contrast of 0.45, Data becomes 0.45 × 100 / 0.6 =
                // 75 and the uncorrected haze 25; a sample with the same contrast as the tare
                // gives 0.
                hazeResult.Data[roiCount] *= 100 / roiHazeTareData[roiCount];
                hazeResult.UncorrectedValues[roiCount] = 100 - hazeResult.Data[roiCount];
            }

            if (currentDevice.AstmCorrectionPoints == null)
            {
                return hazeResult;
            }

            // Haze ASTM correction
            Parallel.For(0, currentDevice.NumberOfIdRoIs, roiCount =>
            {
                // Each table point is a pair: [1] is an uncorrected value and [0] the corrected
                // value it maps to, and interpolation runs from [1] to [0].
                int index = 0;
                int index2 = 0;

                double[] tempArray = new double[currentDevice.AstmCorrectionPoints.Length];

                int dynamicLength = 0;
                double tempLen = -1000;
                // Counts the usable leading points. dynamicLength advances while [0] keeps rising,
                // and an entry with [0] within 1 of 1000 is accepted without becoming the new
                // reference. The scan ends at the first entry that fails both tests, or at the end
                // of the table; for [0] values 0, 10, 20, 5 it stops at 3.
                while (currentDevice.AstmCorrectionPoints[dynamicLength][0] > tempLen ||
                       Math.Abs(currentDevice.AstmCorrectionPoints[dynamicLength][0] - 1000) < 1)
                {
                    if (Math.Abs(currentDevice.AstmCorrectionPoints[dynamicLength][0] - 1000) > 1)
                    {
                        tempLen = currentDevice.AstmCorrectionPoints[dynamicLength][0];
                    }

                    dynamicLength++;
                    if (currentDevice.AstmCorrectionPoints.Length - 1 < dynamicLength)
                    {
                        break;
                    }
                }

                // Calculate by how much the measured value differs from the correction point [i][0] value. Negative result will be the index of measured value.
                // With no negative result the value lies past every point, and the last segment is used.
                index = dynamicLength - 1;
                // The search stops at the first point whose [1] exceeds the uncorrected haze.
                // Afterwards only tempArray's length is read, not its differences.
                for (int i = 0; i < dynamicLength; i++)
                {
                    tempArray[i] = hazeResult.UncorrectedValues[roiCount] - currentDevice.AstmCorrectionPoints[i][1];
                    if (tempArray[i] < 0)
                    {
                        index = i;
                        break;
                    }
                }

                // Checks if index is between first and last element, if it is, choose value based on if it is closest to upper or lower uncorrected value
                if (index > 0 && index < tempArray.Length - 1)
                {
                    // Every index above 0 selects the segment (index - 1, index), and index 0 uses
                    // the first segment (0, 1).
                    index2 = index;
                    index--;
                }
                else if (index == 0)
                {
                    index2 = 1;
                }
                else if (index == tempArray.Length - 1)
                {
                    index2 = index;
                    index--;
                }

                // Get the values for for Linear interpolation.
                double beforeIndexPercentageDiff =
                    Math.Abs(currentDevice.AstmCorrectionPoints[index][1] -
                             currentDevice.AstmCorrectionPoints[index2][1]);

                // Slope of the segment in corrected units per uncorrected unit. The absolute
                // values make it positive whichever way the points are ordered, and two points
                // with equal [1] make the divisor 0.
                double astmCorrectedPer1 =
                    Math.Abs(currentDevice.AstmCorrectionPoints[index][0] -
                             currentDevice.AstmCorrectionPoints[index2][0]) / beforeIndexPercentageDiff;

                // Calculate the interpolated Result
                double tempA = hazeResult.UncorrectedValues[roiCount] -
                               currentDevice.AstmCorrectionPoints[index][1];
                // Example with (corrected, uncorrected) points (0, 0), (10, 12), (20, 22) and an
                // uncorrected haze of 15. The first negative difference is at index 2, so the
                // segment is points 1 and 2, the slope is 10 / 10 = 1, and the result is 1 × (15 -
                // 12) + 10 = 13. Values past the last counted point extrapolate along the final
                // segment.
                double percentage = (astmCorrectedPer1 * tempA) +
                                    currentDevice.AstmCorrectionPoints[index][0];

                hazeResult.Values[roiCount] = percentage;
            });

            return hazeResult;
        }

        #endregion

        #region Transmission

        /// <summary>
        /// Gathers each intensity region's pixel data into the result's Data array, one entry per
        /// region in list order, without any arithmetic.
        /// </summary>
        public static TransmissionResult CalculateTransmissionData(List<RoiIntensityData> roiIntensityDataList)
        {
            TransmissionResult transmissionResult = new TransmissionResult(roiIntensityDataList.Count)
            {
                Data = roiIntensityDataList.Select(e => e.Data).ToArray()
            };
            return transmissionResult;
        }

        /// <summary>
        /// Transmission tare per pixel: each pixel is summed across all results, divided by the
        /// count, reduced by DarkValue and divided by CameraIntegrationTime. The time is parsed
        /// with double.Parse in the current culture. Every region before the last uses region 0's
        /// length, while the last region, the measurement area, takes its own length. A mean of
        /// 1200 with dark 200 and integration time "50" gives 20.
        /// </summary>
        public static void CalculateTransmissionTareData(PelsalorDevice currentDevice,
            List<TransmissionResult> transmissionResults)
        {
            int roiCount = currentDevice.NumberOfTransRoIs;
            int outerArrayLength = transmissionResults[0].Data[0].Length;
            int innerArrayLength = transmissionResults[0].Data.Last().Length;

            double[][] averageValues = new double[roiCount][];
            
            for (int i = 0; i < roiCount - 1; i++)
            {
                averageValues[i] = new double[outerArrayLength];
            }

            // The last region is allocated separately because its size comes from
            // MeasurementAreaSizeData rather than TransmissionRoiSize.
            averageValues[roiCount - 1] = new double[innerArrayLength];
            
            foreach (var r in transmissionResults)
            {
                for (int i = 0; i < roiCount - 1; i++)
                {
                    for (int j = 0; j < outerArrayLength; j++)
                    {
                        averageValues[i][j] += r.Data[i][j];
                    }
                }

                for (int k = 0; k < innerArrayLength; k++)
                {
                    averageValues[roiCount - 1][k] += r.Data[roiCount - 1][k];
                }
            }

            for (int i = 0; i < roiCount - 1; i++)
            {
                for (int j = 0; j < outerArrayLength; j++)
                {
                    averageValues[i][j] /= transmissionResults.Count;
                    averageValues[i][j] = (averageValues[i][j] - currentDevice.DarkValue) /
                                          double.Parse(currentDevice.CameraIntegrationTime);
                }
            }

            for (int k = 0; k < innerArrayLength; k++)
            {
                averageValues[roiCount - 1][k] /= transmissionResults.Count;
                averageValues[roiCount - 1][k] = (averageValues[roiCount - 1][k] - currentDevice.DarkValue) /
                                                 double.Parse(currentDevice.CameraIntegrationTime);
            }

            currentDevice.RoiTransmissionTareData = averageValues;
        }

        /// <summary>
        /// Per-region transmission in percent: the mean pixel value minus DarkValue, divided by the
        /// integration time, divided by the mean of that region's tare array, times 100. Mean 1100,
        /// dark 200, time 50 and tare mean 20 give 900 / 50 / 20 × 100 = 90. Both sides are
        /// normalized the same way, so a frame as bright as the tare gives 100.
        /// </summary>
        public static TransmissionResult CalculateTransmissionMeasurement(List<RoiIntensityData> roiIntensityDataList,
            double[][] roiTareData, PelsalorDevice currentDevice)
        {
            TransmissionResult transmissionResult = CalculateTransmissionData(roiIntensityDataList);

            int roiCount = roiIntensityDataList.Count;
            Parallel.For(0, roiCount, i =>
            {
                transmissionResult.Values[i] = ((transmissionResult.Data[i].Average() - currentDevice.DarkValue) /
                                                double.Parse(currentDevice.CameraIntegrationTime) / roiTareData[i]
                                                    .Average()) * 100;
            });
            return transmissionResult;
        }

        public static double CalculateTotalTransmission(double inputVt, double inputDt)
        {
            return inputVt + inputDt;
        }

        public static double CalculateDiffuseTransmission(double inputH)
        {
            // Diffuse transmission calculation according to the transmission measurement external standard report
            return 0.1317 * inputH;
        }

        /// <summary>
        /// Inputs below 1 return 0. From 1 upwards the result is 20.797·ln(input) + 4.107, which is
        /// 4.107 for an input of 1 and about 99.9 for 100.
        /// </summary>
        public static double Convert_Sharpness_To_Clarity(double input)
        {
            if (input < 1)
            {
                return 0;
            }
            else
            {
                return 20.797 * Math.Log(input) + 4.107;
            }
        }

        #endregion

        #region Sharpness

        /// <summary>
        /// For each MTF curve, builds its frequency axis with CalculateMtfXValues and stores the
        /// index span from FilterArrayByRange for 5 to 10 cycles per millimeter. Values are left
        /// for CalculateSharpnessMeasurement, and each parallel iteration writes only its own slot.
        /// </summary>
        public static SharpnessResult CalculateSharpnessData(List<RoiMtfData> roiMtfDataList, double pixelsPerMm)
        {
            int roiCount = roiMtfDataList.Count;

            SharpnessResult sharpnessResult = new SharpnessResult(roiCount)
            {
                Data = roiMtfDataList.Select(e => e.Data).ToArray()
            };

            //  Calculate sharpness data
            Parallel.For(0, roiCount, roiIndex =>
            {
                sharpnessResult.XValues[roiIndex] =
                    MathCalculations.CalculateMtfXValues(roiMtfDataList[roiIndex].Data, pixelsPerMm);
                Tuple<int, int> tuple = MathCalculations.FilterArrayByRange(
                    sharpnessResult.XValues[roiIndex], 5, 10);
                sharpnessResult.LowerBoundIndices[roiIndex] = tuple.Item1;
                sharpnessResult.UpperBoundIndices[roiIndex] = tuple.Item2;
            });

            return sharpnessResult;
        }

        /// <summary>
        /// Sharpness tare is the bin-by-bin mean MTF per region across all results, stored in
        /// RoiSharpnessTareData. Region 0's curve length in the first result sets the length for
        /// every region.
        /// </summary>
        public static void CalculateSharpnessTareData(PelsalorDevice currentDevice,
            List<SharpnessResult> sharpnessResults)
        {
            int roiCount = currentDevice.NumberOfIdRoIs;
            int outerArrayLength = sharpnessResults[0].Data[0].Length;
            double[][] averageValues = new double[roiCount][];

            for (int i = 0; i < roiCount; i++)
            {
                averageValues[i] = new double[outerArrayLength];
            }

            foreach (var r in sharpnessResults)
            {
                for (int i = 0; i < roiCount; i++)
                {
                    for (int j = 0; j < outerArrayLength; j++)
                    {
                        averageValues[i][j] += r.Data[i][j];
                    }
                }
            }

            for (int i = 0; i < roiCount; i++)
            {
                for (int j = 0; j < outerArrayLength; j++)
                {
                    averageValues[i][j] /= sharpnessResults.Count;
                }
            }

            currentDevice.RoiSharpnessTareData = averageValues;
        }

        /// <summary>
        /// Sharpness yield per region. Each MTF bin is divided by the tare at the same bin, and 1
        /// minus that ratio is averaged from LowerBoundIndices up to, but not including,
        /// UpperBoundIndices. The yield is 100 minus 100 times that mean, i.e. 100 times the mean
        /// ratio, and results above 101 or below 0 are reported as 0.
        /// </summary>
        public static SharpnessResult
            CalculateSharpnessMeasurement(List<RoiMtfData> roiMtfDataList, double[][] roiTareData,
                double pixelsPerMm)
        {
            SharpnessResult sharpnessResult = CalculateSharpnessData(roiMtfDataList, pixelsPerMm);

            // 1. Create MTF data - MTFtared
            // 2. Average from 5-10 lp/mm from MTFtared
            // 3. 1 - average result

            // FINAL YIELD = result of step 3 x 100

            int roiCount = roiMtfDataList.Count;

            Parallel.For(0, roiCount, roiIndex =>
            {
                double[] dataTared = new double[roiMtfDataList[roiIndex].Data.Length];
                for (int j = 0; j < roiMtfDataList[roiIndex].Data.Length; j++)
                {
                    // Ratios 0.9 and 0.8 over two bins give tared values 0.1 and 0.2, a mean of
                    // 0.15 and a yield of 85. The measured and tare curves must be the same
                    // length, which holds for regions of equal width.
                    dataTared.SetValue(1 - (roiMtfDataList[roiIndex].Data[j] /
                                            roiTareData[roiIndex][j]), j);
                }

                double average = 0;
                // With indices 3 and 5, bins 3 and 4 are averaged and the divisor is 2. Equal
                // indices make the divisor 0 and the yield NaN, which passes the range check
                // because comparisons with NaN are false.
                for (int i = sharpnessResult.LowerBoundIndices[roiIndex];
                     i < sharpnessResult.UpperBoundIndices[roiIndex];
                     i++)
                {
                    average += dataTared[i];
                }

                double yield = 100 - (100 * (average /
                                             (sharpnessResult.UpperBoundIndices[roiIndex] -
                                              sharpnessResult.LowerBoundIndices[roiIndex])));
                if (yield > 101 || yield < 0)
                {
                    yield = 0;
                }

                sharpnessResult.Values[roiIndex] = yield;
            });
            return sharpnessResult;
        }

        #endregion

        #region Waviness

        /// <summary>
        /// Per-region edge positions: CalculateMaxGradientPosition gives one sub-pixel position per
        /// ESF row, and then any position more than 50 pixels from that region's mean is replaced
        /// by the mean. Parallel.For returns only after all its iterations finish, so the second
        /// loop sees complete arrays.
        /// </summary>
        public static WavinessResult CalculateWavinessData(List<RoiEsfData> roiEsfDataList)
        {
            int roiCount = roiEsfDataList.Count;
            WavinessResult wavinessResult = new WavinessResult(roiCount);

            // Calculate Waviness
            Parallel.For(0, roiCount, roiIndex =>
            {
                wavinessResult.RoiMaxGradientData[roiIndex] = MathCalculations.CalculateMaxGradientPosition(
                    roiEsfDataList[roiIndex].Data,
                    roiEsfDataList[roiIndex].RoiWidth,
                    roiEsfDataList[roiIndex].RoiHeight);
            });
            // we take the mean value and exclude columns that end up being more than 50 px apart from the row
            Parallel.For(0, roiCount, roiCounter =>
            {
                // The mean is taken once before any replacement. Positions 100, 102, 98, 260 have
                // mean 140, so only 260 lies outside 90 to 190 and becomes 140.
                double averageValue = wavinessResult.RoiMaxGradientData[roiCounter].Average();
                for (int i = 0; i < wavinessResult.RoiMaxGradientData[roiCounter].Length; i++)
                {
                    // verification step to ensure that subpixel maximum position is within 50 pixels of market mean position
                    if ((wavinessResult.RoiMaxGradientData[roiCounter][i] > averageValue + 50) ||
                        (wavinessResult.RoiMaxGradientData[roiCounter][i] < averageValue - 50))
                    {
                        wavinessResult.RoiMaxGradientData[roiCounter][i] = averageValue;
                    }
                }
            });
            return wavinessResult;
        }

        /// <summary>
        /// Waviness tare is the row-by-row mean edge position per region across all results, stored
        /// in RoiWavinessTareData. Its length comes from region 0 of the first result.
        /// </summary>
        public static void CalculateWavinessTareData(PelsalorDevice currentDevice,
            List<WavinessResult> wavinessResults)
        {
            int roiCount = currentDevice.NumberOfIdRoIs;
            int outerArrayLength = wavinessResults[0].RoiMaxGradientData[0].Length;
            double[][] averageValues = new double[roiCount][];

            for (int i = 0; i < roiCount; i++)
            {
                averageValues[i] = new double[outerArrayLength];
            }

            foreach (var r in wavinessResults)
            {
                for (int i = 0; i < roiCount; i++)
                {
                    for (int j = 0; j < outerArrayLength; j++)
                    {
                        averageValues[i][j] += r.RoiMaxGradientData[i][j];
                    }
                }
            }

            for (int i = 0; i < roiCount; i++)
            {
                for (int j = 0; j < outerArrayLength; j++)
                {
                    averageValues[i][j] /= wavinessResults.Count;
                }
            }

            currentDevice.RoiWavinessTareData = averageValues;
        }

        /// <summary>
        /// Waviness per region in micrometres: the absolute difference between the standard
        /// deviation of the measured row positions and that of the tare's averaged positions,
        /// divided by pixelsPerMilliMeter and times 1000. Spreads of 2 px and 0.5 px with 30 pixels
        /// per millimeter give 1.5 / 30 = 0.05 mm, i.e. 50.
        /// </summary>
        public static WavinessResult CalculateWavinessMeasurement(List<RoiEsfData> roiEsfDataList,
            double[][] roiTareData, double pixelsPerMilliMeter)
        {
            WavinessResult wavinessResult = CalculateWavinessData(roiEsfDataList);

            int roiCount = roiEsfDataList.Count;

            Parallel.For(0, roiCount, roiIndex =>
            {
                double uncorrectedVa = MathCalculations.StdDev(wavinessResult.RoiMaxGradientData[roiIndex]);
                // Only spreads are compared, so an edge shifted by a constant number of pixels
                // relative to the tare gives the same value as an unshifted one.
                double meanVa = MathCalculations.StdDev(roiTareData[roiIndex]);
                double va = Math.Abs(uncorrectedVa - meanVa);
                wavinessResult.Values[roiIndex] = (va / pixelsPerMilliMeter) * 1000;
            });

            return wavinessResult;
        }

        #endregion
    }
}
