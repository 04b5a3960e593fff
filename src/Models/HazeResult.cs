/*
 * Per-ROI haze output: three parallel arrays, each sized to the ROI count passed in and
 * zero-filled until written.
 */
namespace BelviLin.Models
{
    public class HazeResult
    {
        public double[] Data { get; set; }
        public double[] UncorrectedValues { get; set; }
        public double[] Values { get; set; }

        public HazeResult(int roiCount)
        {
            Data = new double[roiCount];
            UncorrectedValues = new double[roiCount];
            Values = new double[roiCount];
        }
    }
}
