namespace BelviLin.Models
{
    public class TransmissionResult
    {
        public double[][] Data { get; set; }
        public double[] Values { get; set; }

        /// <summary>
        /// Values are zero-filled per region; each Data entry stays null until the intensities of
        /// that region are assigned.
        /// </summary>
        public TransmissionResult(int roiCount)
        {
            Data = new double[roiCount][];
            Values = new double[roiCount];
        }
    }
}
