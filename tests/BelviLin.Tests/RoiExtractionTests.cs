using BelviLin.Business;
using BelviLin.Models;
using Xunit;

namespace BelviLin.Tests;

public class RoiExtractionTests
{
    [Fact]
    public void GatherBaseRoiData_CopiesEachOrientationAndTheMeasurementArea()
    {
        var device = new PelsalorDevice
        {
            RoiHeight = 4,
            TransmissionRoiSize = 10,
            // Left, right, top and bottom ROIs, then three more left ones.
            RoiLocations = [[100, 50, 1], [700, 60, 2], [900, 10, 3], [1000, 900, 4], [100, 100, 1], [100, 110, 1], [100, 120, 1]],
            TransmissionRoiLocations = [[0, 700], [20, 700], [40, 700], [60, 700], [80, 700], [100, 700]],
            // x, y, width, height
            MeasurementAreaSizeData = [300, 600, 40, 5]
        };
        var width = device.CameraWidth;
        // Every pixel holds its own position, y * width + x.
        var frame = Enumerable.Range(0, width * device.CameraHeight).ToArray();

        var roiData = MetricCalculations.GatherBaseRoiData(frame, device);

        for (var r = 0; r < 4; r++)
        {
            for (var c = 0; c < device.RoiWidth; c++)
            {
                // Left: rows from y, columns from x.
                Assert.Equal((50 + r) * width + 100 + c, roiData.RoiEsfDataList[0].Data[r, c]);
                // Right: the block left of x, reversed, so the edge side comes first.
                Assert.Equal((63 - r) * width + 699 - c, roiData.RoiEsfDataList[1].Data[r, c]);
                // Top: columns x, x-1, ... become rows; rows from y become columns.
                Assert.Equal((10 + c) * width + 900 - r, roiData.RoiEsfDataList[2].Data[r, c]);
                // Bottom: columns x, x+1, ... become rows; rows y, y-1, ... become columns.
                Assert.Equal((900 - c) * width + 1000 + r, roiData.RoiEsfDataList[3].Data[r, c]);
            }
        }

        for (var roi = 0; roi < 6; roi++)
            Assert.Equal((700 + 9) * width + 20 * roi + 9, roiData.RoiIntensityDataList[roi].Data[99]);

        // The measurement area takes rows y to y + height - 1.
        var area = roiData.RoiIntensityDataList[6].Data;
        Assert.Equal(Enumerable.Range(0, 5).SelectMany(r => Enumerable.Range(0, 40).Select(c => (double)(600 + r) * width + 300 + c)), area);
    }
}
