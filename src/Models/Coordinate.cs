/*
 * Mutable value type holding one X and Y pair of doubles.
 */
namespace BelviLin.Models;

public struct Coordinate
{
    public double X { get; set; }
    public double Y { get; set; }
}
