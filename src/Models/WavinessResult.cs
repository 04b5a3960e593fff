namespace BelviLin.Models
{
    public class WavinessResult
    {
        public double[][] RoiMaxGradientData { get; set; }
        public double[] Values { get; set; }

        /// <summary>
        /// Values are zero-filled per region; each RoiMaxGradientData entry stays null until the
        /// per-row edge positions of that region are assigned.
        /// </summary>
        public WavinessResult(int roiCount)
        {
            RoiMaxGradientData = new double[roiCount][];
            Values = new double[roiCount];
        }
    }
}
