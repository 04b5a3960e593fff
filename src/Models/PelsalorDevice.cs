/*
 * Configuration and calibration record for a Pelsalor device, serialized with Newtonsoft.Json.
 * Expression-bodied members such as the ROI counts, RoiWidth and GraticuleSquareSize have no
 * setter, so they cannot be changed at runtime or by loaded JSON.
 */
using Newtonsoft.Json;

namespace BelviLin.Models
{
    public class PelsalorDevice
    {
        public string DeviceType { get; set; }
        public int NumberOfIdRoIs => 7;
        public int NumberOfTransRoIs => 7;
        public string SerialNumber { get; set; } = string.Empty;
        public int RoiWidth => 532;
        public int RoiHeight { get; set; } = 150;
        public int RoiHeightModifier => 2;
        public int TransmissionRoiSizeMod => 50;
        public int TransmissionRoiSize { get; set; } = 250;
        public int IntegrationTime { get; set; }
        public int DarkValue { get; set; }
        /// <summary>
        /// Holds the integration time as text, unlike the integer IntegrationTime.
        /// </summary>
        public string CameraIntegrationTime { get; set; } = "189";
        /// <summary>
        /// Each 12-bit sample needs two bytes of storage.
        /// </summary>
        public int CameraBitsPerPixel { get; set; } = 12;
        public int CameraBytesPerPixel { get; set; } = 2;
        public int CameraWidth { get; set; } = 1280;
        public int CameraHeight { get; set; } = 1024;
        public double PixelsPerMm { get; set; }
        public int GraticuleSquareSize => 4;
        public int[] ImageCropData { get; set; }
        public double[] MeasurementAreaSizeData { get; set; }
        public int[][] RoiLocations { get; set; }
        public int[][] TransmissionRoiLocations { get; set; }
        public double[][] AstmCorrectionPoints { get; set; }
        /// <summary>
        /// The tare arrays are excluded from JSON, so they are neither saved nor loaded with the
        /// rest of the record.
        /// </summary>
        [JsonIgnore]
        public double[] RoiHazeTareData { get; set; }
        [JsonIgnore]
        public double[][] RoiSharpnessTareData { get; set; }
        [JsonIgnore]
        public double[][] RoiWavinessTareData { get; set; }
        [JsonIgnore]
        public double[][] RoiTransmissionTareData { get; set; }
        public bool IsConnected { get; set; }
    }
}
