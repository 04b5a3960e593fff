/*
 * Groups one measurement's per-ROI haze, sharpness, waviness, transmission and clarity values;
 * each array stays null until assigned.
 */
namespace BelviLin.Models
{
    public class PelsalorMeasurement
    {
        public double[] HazeRoiValues { get; set; }
        public double[] SharpnessRoiValues { get; set; }
        public double[] WavinessRoiValues { get; set; }
        public double[] TransmissionRoiValues { get; set; }
        public double[] ClarityRoiValues { get; set; }
    }
}
