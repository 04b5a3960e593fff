/*
 * An immutable pair of double X and Y values, fixed at construction.
 */
namespace BelviLin.Models
{
    public struct EdgeCoordinate
    {
        public readonly double X;
        public readonly double Y;

        public EdgeCoordinate(double x, double y)
        {
            X = x;
            Y = y;
        }
    }
}
