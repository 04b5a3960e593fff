/*
 * Two-dimensional ROI buffer: Data is indexed row first, as [height, width], while the constructor
 * takes the width before the height.
 */
namespace BelviLin.Models
{
    public class RoiEsfData
    {
        public int RoiWidth { get; set; }
        public int RoiHeight { get; set; }
        public double[,] Data { get; set; }

        public RoiEsfData(int roiWidth, int roiHeight)
        {
            RoiWidth = roiWidth;
            RoiHeight = roiHeight;
            Data = new double[roiHeight, roiWidth];
        }
    }
}
