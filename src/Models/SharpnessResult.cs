/*
 * Per-ROI sharpness output: Values and both bound-index arrays are allocated to the ROI count,
 * while Data and XValues hold one null slot per ROI for arrays of any length.
 */
namespace BelviLin.Models
{
    public class SharpnessResult
    {
        public double[][] Data { get; set; }
        public double[] Values { get; set; }
        public double[][] XValues { get; set; }
        public int[] UpperBoundIndices { get; set; }
        public int[] LowerBoundIndices { get; set; }

        public SharpnessResult(int roiCount)
        {
            Data = new double[roiCount][];
            Values = new double[roiCount];
            XValues = new double[roiCount][];
            UpperBoundIndices = new int[roiCount];
            LowerBoundIndices = new int[roiCount];
        }
    }
}
