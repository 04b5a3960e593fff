/*
 * Draws a line chart of one or more numeric series onto a WPF Canvas, replacing whatever the
 * canvas held. CreateGraph derives the shared y range and the pixel scales from the data and the
 * canvas size, adds one Polyline per series, then hands those scales to the axis and pointer
 * helpers. The helpers only add Path elements, so the series lines are added first and the axes
 * and the optional pointer are layered on top.
 */
using System;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;

namespace BelviLin.Business
{
     internal class Graphing
    {
        /// <summary>
        /// Holds one chart's input; XData is read only for its length, which sets the horizontal
        /// spacing of the points.
        /// </summary>
        public struct GraphData
        {
            public GraphData(double[] xData, double[][] yData, SolidColorBrush[] colourBrushes, int selectedIndex)
            {
                this.XData = xData;
                this.YData = yData;
                this.ColourBrushes = colourBrushes;
                this.SelectedIndex = selectedIndex;
            }

            public double[] XData { get; }

            /// <summary>
            /// Each inner array is one series, drawn left to right with one point per value.
            /// </summary>
            public double[][] YData { get; }

            /// <summary>
            /// Indexed by series position, so it needs at least as many brushes as YData has
            /// series.
            /// </summary>
            public SolidColorBrush[] ColourBrushes { get; }

            /// <summary>
            /// Zero-based point index for the vertical pointer; -1 means no pointer is drawn.
            /// </summary>
            public int SelectedIndex { get; }
        }

        /// <summary>
        /// Gap kept at the top of the plot and subtracted from the canvas width and height.
        /// </summary>
        private const double Margin = 10;

        private const double AxisTickLength = 5;

        /// <summary>
        /// Left inset that holds the y-axis labels; the y axis and every series start at this x.
        /// </summary>
        private const double YAxisLabelOffset = 40;

        private const int AxisStrokeThickness = 1;

        private const int PolyLineStrokeThickness = 1;

        private const int PointerStrokeThickness = 1;


        private const int YAxisLabelFontSize = 10;

        private const string YAxisLabelFontFamily = "Verdana";

        private static readonly Brush AxisBrush = Brushes.White;

        private static readonly Brush YAxisLabelBrush = Brushes.Red;

        private static readonly Brush PointerBrush = Brushes.Yellow;

        public static void CreateGraph(Canvas canvas, GraphData data)
        {
            canvas.Children.Clear();
            double xMax = canvas.Width - Margin;
            double yMax = canvas.Height - Margin;

            // DefaultIfEmpty gives 0 for both bounds when there are no values, so Min and Max do
            // not throw.
            double minYValue = data.YData.SelectMany(series => series).DefaultIfEmpty(0).Min();
            double maxYValue = data.YData.SelectMany(series => series).DefaultIfEmpty(0).Max();

            double power = Math.Pow(10, 1);
            // Rounds the range outward to one decimal, e.g. 2.34 becomes 2.4 and -0.71 becomes
            // -0.8.
            maxYValue = Math.Ceiling(maxYValue * power) / power;
            minYValue = Math.Floor(minYValue * power) / power;

            // A flat series such as all 1.2 leaves a zero range; lowering the minimum to 0.2 gives
            // a 1.0 range and keeps the scale finite.
            if (Math.Abs(maxYValue - minYValue) < 0.1)
            {
                minYValue -= 1;
            }

            // Height of the x axis above the bottom in data units: the distance up to zero, or the
            // full range when all values are negative, which puts the axis at the top.
            double xAxisOffset = minYValue < 0 ? Math.Abs(0 - minYValue) : 0;
            if (maxYValue < 0)
            {
                xAxisOffset = Math.Abs(maxYValue - minYValue);
            }

            // The range maps to the height between Margin and yMax, so the minimum lands on yMax
            // and the maximum on Margin.
            double yScale = (yMax - Margin) / Math.Round(maxYValue - minYValue, 1);
            double xScale = (xMax - YAxisLabelOffset) / (data.XData.Length - 1);

            double yAxisMarkerScale = 0.1;
            // Step is 0.1 for ranges up to 1.0; otherwise about a tenth of the range, e.g. -2.0 to
            // 3.0 gives step 0.5 and ten steps.
            if ((maxYValue - minYValue) / yAxisMarkerScale > 10)
            {
                yAxisMarkerScale = Math.Round((maxYValue - minYValue) / 10, 1);
            }

            double yAxisMarkerCount = (maxYValue - minYValue) / yAxisMarkerScale;
            // Reduces to 1/step, e.g. 2 for a 0.5 step, so yScale divided by it is the pixel
            // height of one step.
            double yAxisMarkerScaleFactor = yAxisMarkerCount / (yAxisMarkerCount * yAxisMarkerScale);

            for (int i = 0; i < data.YData.Length; i++)
            {
                double[] yData = data.YData[i];

                PointCollection points = new PointCollection();

                double xPoint = YAxisLabelOffset;
                foreach (double yPoint in yData)
                {
                    // Screen y grows downward, so the value is measured up from yMax.
                    points.Add(new Point(xPoint, yMax - yScale * (yPoint - minYValue)));

                    xPoint += xScale;
                }

                Polyline polyLine = new Polyline
                {
                    StrokeThickness = PolyLineStrokeThickness,
                    Stroke = data.ColourBrushes[i],
                    Points = points,
                };
                canvas.Children.Add(polyLine);
            }

            DrawXAxis(canvas, YAxisLabelOffset, xMax, yMax, yScale, xAxisOffset, xScale);
            DrawYAxis(canvas, YAxisLabelOffset, yMax, yScale, minYValue, yAxisMarkerCount, yAxisMarkerScaleFactor);

            // Lines for series, axes and pointer share Margin, YAxisLabelOffset and the same
            // scales, so they line up.
            if (data.SelectedIndex != -1)
            {
                DrawPointer(canvas, YAxisLabelOffset, yMax, yScale, yAxisMarkerScaleFactor, xScale, data.SelectedIndex);
            }
        }

        private static void DrawXAxis(Canvas canvas, double xMin, double xMax, double yMax, double yScale, double xAxisOffset, double xScale)
        {
            GeometryGroup xAxisGeometry = new GeometryGroup();
            xAxisGeometry.Children.Add(new LineGeometry(new Point(xMin, yMax - yScale * xAxisOffset), new Point(xMax, yMax - yScale * xAxisOffset)));

            double xAxisMarkerScale = xScale;
            // Caps the tick count near 100 when the points are packed tightly.
            if (xMax / xAxisMarkerScale > 100)
            {
                xAxisMarkerScale = xMax / 100;
            }

            for (double i = xMin + xAxisMarkerScale; i <= canvas.Width - Margin; i += xAxisMarkerScale)
            {
                xAxisGeometry.Children.Add(new LineGeometry(new Point(i, yMax - yScale * xAxisOffset - AxisTickLength), new Point(i, yMax - yScale * xAxisOffset + AxisTickLength)));
            }

            var xAxis = new Path
            {
                StrokeThickness = AxisStrokeThickness,
                Stroke = AxisBrush,
                Data = xAxisGeometry,
            };
            canvas.Children.Add(xAxis);
        }

        private static void DrawYAxis(Canvas canvas, double xMin, double yMax, double yScale, double minYValue, double yAxisMarkerCount, double yAxisMarkerScaleFactor)
        {
            GeometryGroup yAxisGeometry = new GeometryGroup();
            yAxisGeometry.Children.Add(new LineGeometry(new Point(xMin, Margin), new Point(xMin, yMax + yScale / yAxisMarkerScaleFactor / 2)));

            double yAxisMarkerCounter = yAxisMarkerCount;

            // Walks down from the top in one-step increments, allowing half a step of slack for
            // rounding, and stops once the counter passes zero.
            for (double i = Margin; i <= yMax + yScale / yAxisMarkerScaleFactor / 2; i += yScale / yAxisMarkerScaleFactor)
            {
                yAxisGeometry.Children.Add(new LineGeometry(new Point(xMin - AxisTickLength, i), new Point(xMin + AxisTickLength, i)));

                // The counter starts at the step count, so the top tick is labelled with the
                // maximum and each lower tick one step less.
                double label = Math.Round(minYValue, 1) + yAxisMarkerCounter / yAxisMarkerScaleFactor;
                double pixelsPerDip = VisualTreeHelper.GetDpi(canvas).PixelsPerDip;
                // The label text becomes geometry inside the axis Path, so it is drawn by that
                // Path's stroke, formatted with the current culture to one decimal.
                Geometry textGeometry = new FormattedText($"{label:0.0}", Thread.CurrentThread.CurrentCulture, FlowDirection.LeftToRight, new Typeface(YAxisLabelFontFamily), YAxisLabelFontSize, YAxisLabelBrush, pixelsPerDip)
                    .BuildGeometry(new Point(xMin - YAxisLabelOffset, i - AxisTickLength));

                yAxisGeometry.Children.Add(textGeometry);

                yAxisMarkerCounter--;

                if (yAxisMarkerCounter < 0)
                {
                    break;
                }
            }

            var yAxis = new Path
            {
                StrokeThickness = AxisStrokeThickness,
                Stroke = AxisBrush,
                Data = yAxisGeometry,
            };
            canvas.Children.Add(yAxis);
        }

        private static void DrawPointer(Canvas canvas, double xMin, double yMax, double yScale, double yAxisMarkerScaleFactor, double xScale, int selectedIndex)
        {
            GeometryGroup pointerGeometry = new GeometryGroup();

            // Uses the same spacing as the polyline points, so the pointer sits on the selected
            // point.
            double pointerX = xMin + xScale * selectedIndex;
            pointerGeometry.Children.Add(new LineGeometry(new Point(pointerX, Margin), new Point(pointerX, yMax + yScale / yAxisMarkerScaleFactor / 2)));

            var pointer = new Path
            {
                StrokeThickness = PointerStrokeThickness,
                Stroke = PointerBrush,
                Data = pointerGeometry,
            };
            canvas.Children.Add(pointer);
        }
    }
}
