/*
 * Flat ROI buffer of height times width doubles, so 532 by 150 gives 79,800 entries; its size is
 * fixed at construction.
 */
namespace BelviLin.Models
{
    public class RoiIntensityData
    {
        public int RoiWidth { get; set; }
        public int RoiHeight { get; set; }
        public double[] Data { get; set; }

        public RoiIntensityData(int roiWidth, int roiHeight)
        {
            RoiWidth = roiWidth;
            RoiHeight = roiHeight;
            Data = new double[roiHeight * roiWidth];
        }
    }
}
