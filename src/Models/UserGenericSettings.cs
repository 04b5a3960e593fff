namespace BelviLin.Models
{
    /// <summary>
    /// The general settings saved by AppService; the defaults match AppService's own, so a file
    /// that lacks a property loads the default.
    /// </summary>
    public class UserGenericSettings
    {
        public int MeasurementDelay { get; set; } = 2000;
        public int DelimiterIndex { get; set; }
        public bool AutoAlignOnMeasure { get; set; }
        public bool AutoExposeOnMeasure { get; set; }
        public int ImagesPerSample { get; set; } = 3;
        public bool DisableSounds { get; set; }
        public bool ImagesEnabled { get; set; } = true;
        public int StaticNetworkPort { get; set; }
    }
}
