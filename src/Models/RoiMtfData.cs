/*
 * Wrapper for one MTF array, which stays null until assigned.
 */
namespace BelviLin.Models
{
    public class RoiMtfData
    {
        public double[] Data { get; set; }
    }
}
