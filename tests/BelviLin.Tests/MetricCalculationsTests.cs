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

    [Fact]
    public void Sharpness_MtfAtHalfTheTare_GivesFiftyAndItsClarity()
    {
        var device = Device();
        device.PixelsPerMm = 40;
        // 64 MTF points are the first half of a 128-point FFT at 40 px/mm, so they step by
        // 40 / 128 lp/mm and 5 to 10 lp/mm is indices 17 to 32.
        List<RoiMtfData> Mtf(double scale) => Enumerable.Range(0, device.NumberOfIdRoIs)
            .Select(_ => new RoiMtfData { Data = Enumerable.Range(0, 64).Select(j => scale * (1 - j / 128.0)).ToArray() })
            .ToList();

        MetricCalculations.CalculateSharpnessTareData(device,
            [MetricCalculations.CalculateSharpnessData(Mtf(1), device.PixelsPerMm)]);
        var sharpness = MetricCalculations.CalculateSharpnessMeasurement(Mtf(0.5), device.RoiSharpnessTareData,
            device.PixelsPerMm);

        Assert.Equal((17, 32), (sharpness.LowerBoundIndices[0], sharpness.UpperBoundIndices[0]));
        Assert.All(sharpness.Values, value => Assert.Equal(50, value, 9));
        // 20.797 * ln(50) + 4.107
        Assert.Equal(85.4653, MetricCalculations.Convert_Sharpness_To_Clarity(sharpness.Values[0]), 4);
    }

    [Fact]
    public void Transmission_HalfTheTareLight_GivesFiftyPercentAndTotalsWithDiffuse()
    {
        var device = Device();
        device.DarkValue = 100;
        device.CameraIntegrationTime = "2";
        // Six transmission ROIs and the measurement area last, as GatherBaseRoiData lists them.
        List<RoiIntensityData> Light(double level) => Enumerable.Range(0, device.NumberOfTransRoIs)
            .Select(i => new RoiIntensityData(i < 6 ? 3 : 5, i < 6 ? 3 : 2))
            .Select(roi => { Array.Fill(roi.Data, level); return roi; })
            .ToList();

        MetricCalculations.CalculateTransmissionTareData(device,
            [MetricCalculations.CalculateTransmissionData(Light(1000)), MetricCalculations.CalculateTransmissionData(Light(1000))]);
        var transmission = MetricCalculations.CalculateTransmissionMeasurement(Light(550),
            device.RoiTransmissionTareData, device);

        // (550 - 100) / 2 against (1000 - 100) / 2.
        Assert.All(transmission.Values, value => Assert.Equal(50, value, 9));
        // With a haze of 25 the diffuse part is 0.1317 * 25, added to the overall VT (index 6).
        var diffuse = MetricCalculations.CalculateDiffuseTransmission(25);
        Assert.Equal(3.2925, diffuse, 9);
        Assert.Equal(53.2925, MetricCalculations.CalculateTotalTransmission(transmission.Values[6], diffuse), 9);
    }

    [Fact]
    public void Waviness_EdgeAlternatingByTwoPixels_AgainstStraightTare()
    {
        var device = Device();
        var straight = Edges(device, (_, column) => column >= 266 ? 1000 : 0);
        // Rows alternate between edges at 265 and 267: a standard deviation of 1 px.
        var wavy = Edges(device, (row, column) => column >= (row % 2 == 0 ? 265 : 267) ? 1000 : 0);

        MetricCalculations.CalculateWavinessTareData(device, [MetricCalculations.CalculateWavinessData(straight)]);
        var waviness = MetricCalculations.CalculateWavinessMeasurement(wavy, device.RoiWavinessTareData,
            device.PixelsPerMm);

        Assert.All(device.RoiWavinessTareData, rows => Assert.All(rows, position => Assert.Equal(266, position, 9)));
        // 1 px at 100 px/mm is 10 micrometres.
        Assert.All(waviness.Values, value => Assert.Equal(10, value, 9));
    }

    [Fact]
    public void Waviness_RowsOverFiftyPixelsFromTheMean_TakeTheMean()
    {
        var esf = new RoiEsfData(532, 8);
        for (var row = 0; row < 8; row++)
            for (var column = 0; column < 532; column++)
                esf.Data[row, column] = column >= (row == 7 ? 400 : 200) ? 1000 : 0;

        var positions = MetricCalculations.CalculateWavinessData([esf]).RoiMaxGradientData[0];

        // The mean of seven rows at 200 and one at 400 is 225; only the row at 400 is past 50 px.
        Assert.Equal([200, 200, 200, 200, 200, 200, 200, 225], positions.Select(p => Math.Round(p, 9)));
    }

    [Fact]
    public void Haze_AstmCorrection_InterpolatesBetweenTheCorrectionPoints()
    {
        var device = Device();
        // Pairs of {corrected, measured}: 25 measured lies between 20 and 40, which map to 10 and 40.
        device.AstmCorrectionPoints = [[0, 0], [10, 20], [40, 40], [100, 100]];

        var haze = MetricCalculations.CalculateHazeMeasurement(HazeEdge(device, 200, 800),
            Enumerable.Repeat(0.8, device.NumberOfIdRoIs).ToArray(), device);

        // 10 + (25 - 20) * (40 - 10) / (40 - 20)
        Assert.All(haze.Values, value => Assert.Equal(17.5, value, 9));
    }

    [Fact]
    public void Mtf_OfASharpEdge_IsFlatAtOne()
    {
        const int width = 532, height = 4;
        var raw = Enumerable.Range(0, width * height).Select(i => i % width >= 100 ? 4000 : 0).ToArray();

        var esf = new RoiEsfData(width, height) { Data = MathCalculations.CalculateEsf(raw, width, height) };
        var mtf = MathCalculations.CalculateMtf(esf);

        // 532 columns are cut to 512 for the FFT, which keeps 256 frequencies.
        Assert.Equal(256, mtf.Length);
        Assert.All(mtf, value => Assert.Equal(1, value, 9));
    }

    [Fact]
    public void Esf_RejectsDataThatDoesNotFitTheRoi()
    {
        Assert.Throws<ArgumentException>(() => MathCalculations.CalculateEsf(new int[10], 4, 4));
    }
}
