/*
 * Models the site-location reply, which carries a title, a subtitle and coordinates and is wrapped
 * in ApiResponse.Result. Also models the device-connection reply.
 */
namespace SolreTor.Model
{
    public class LocationData
    {
        public LocationDetails SiteLocationDetails { get; set; }

        /// <summary>
        /// The int is appended as it is and needs no escaping; for example, 42 ends the URL with
        /// "?id=42".
        /// </summary>
        public static string GetLocationUrl(int deviceId) => ApiLinks.Api + "/api/services/app/SiteLocations/GetSiteLocation?id=" + deviceId;
    }

    public class LocationDetails
    {
        public string Title { get; set; }
        public string SubTitle { get; set; }
        public GeoPoint Location { get; set; }
    }

    public class GeoPoint
    {
        public double Latitude { get; set; }
        public double Longitude { get; set; }
    }

    public class ApiResponse
    {
        public LocationData Result { get; set; }
    }

    /// <summary>The reply to a device-connection query: Result.Telemetry is 1 WiFi, 2 GSM, 3 LoRa.</summary>
    public class DeviceConnection
    {
        public ConnectionResult Result { get; set; }

        public class ConnectionResult
        {
            /// <summary>
            /// Null when the reply carries no value.
            /// </summary>
            public int? Telemetry { get; set; }
        }
    }
}
