/*
 * Builds the telemetry-names URL for a device, escaping the name and turning null into an empty
 * value, and holds the reply's list of names.
 */
namespace SolreTor.Model
{
    /// <summary>The names of the telemetry a device sends.</summary>
    public class TelemetryData
    {
        public TelemetryNames result { get; set; }

        public static string GetTelemetryUrl(string deviceIdentity) =>
            ApiLinks.Api + "/api/services/app/Telemetry/GetTelemetryNames?deviceName=" + Uri.EscapeDataString(deviceIdentity ?? string.Empty);

        public class TelemetryNames
        {
            public List<string> Telemetry { get; set; }
        }
    }
}
