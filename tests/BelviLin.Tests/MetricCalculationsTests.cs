using BelviLin.Business;
using BelviLin.Models;
using Xunit;

namespace BelviLin.Tests;

/// <summary>
/// Each job runs as MeasurementProcedures joins it: tare data from the tare frames first, then a
/// measurement against it.
/// </summary>
public class MetricCalculationsTests
{
    private const int RoiHeight = 4;

    private static PelsalorDevice Device() => new() { RoiHeight = RoiHeight, PixelsPerMm = 100 };

    /// <summary>
    /// One ROI of edge-spread data per region, each row filled by column from valueAt.
    /// </summary>
    private static List<RoiEsfData> Edges(PelsalorDevice device, Func<int, int, double> valueAt)
    {
        var list = new List<RoiEsfData>();
        for (var roi = 0; roi < device.NumberOfIdRoIs; roi++)
        {
            var esf = new RoiEsfData(device.RoiWidth, device.RoiHeight);
            for (var row = 0; row < device.RoiHeight; row++)
                for (var column = 0; column < device.RoiWidth; column++)
                    esf.Data[row, column] = valueAt(row, column);
            list.Add(esf);
        }

        return list;
    }

    /// <summary>
    /// Dark on the left of the ROI centre (266), bright on the right.
    /// </summary>
    private static List<RoiEsfData> HazeEdge(PelsalorDevice device, double dark, double bright) =>
        Edges(device, (_, column) => column < device.RoiWidth / 2 ? dark : bright);

    [Fact]
    public void Haze_MeasurementAgainstTare_GivesHazeFromContrastLoss()
    {
        var device = Device();

        // Tare contrast (900 - 100) / (900 + 100) = 0.8, measured contrast 0.6.
        var tareResults = new List<HazeResult>
        {
            MetricCalculations.CalculateHazeData(HazeEdge(device, 100, 900), device),
            MetricCalculations.CalculateHazeData(HazeEdge(device, 100, 900), device)
        };
        MetricCalculations.CalculateHazeTareData(device, tareResults);

        var haze = MetricCalculations.CalculateHazeMeasurement(HazeEdge(device, 200, 800),
            device.RoiHazeTareData, device);

        // 0.6 * 100 / 0.8 = 75 of the tare contrast is kept, so the haze is 25 %.
        Assert.All(device.RoiHazeTareData, tare => Assert.Equal(0.8, tare, 9));
        Assert.All(haze.UncorrectedValues, value => Assert.Equal(25, value, 9));
        // Without ASTM correction points the corrected values are left at zero.
        Assert.All(haze.Values, value => Assert.Equal(0, value));
    }
}
