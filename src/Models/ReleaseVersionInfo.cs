/*
 * Release metadata mapped to lowercase JSON keys such as "buildTime"; all four fields, the dates
 * included, stay plain strings.
 */
using Newtonsoft.Json;

namespace BelviLin.Models
{
    public class ReleaseVersionInfo
    {
        [JsonProperty("version")]
        public string Version { get; set; }

        [JsonProperty("buildTime")]
        public string BuildTime { get; set; }

        [JsonProperty("expirationDate")]
        public string ExpirationDate { get; set; }

        [JsonProperty("category")]
        public string Category { get; set; }
    }
}
