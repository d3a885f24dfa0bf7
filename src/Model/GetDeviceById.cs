/*
 * The reply to a lookup by numeric id, which fills {0}. Its record extends the shared device
 * record with desired properties. The telemetry properties sit in a dictionary under
 * AdditionalProp3, keyed by name, and each entry gives the property's name and unit.
 */
namespace SolreTor.Model
{
    public class GetDeviceById
    {
        public DeviceDetails result { get; set; }

        public static string GetgetDeviceByIdAsync() => ApiLinks.Api + "/api/services/app/Devices/GetDeviceById?id={0}";

        public class DeviceDetails : DeviceResult
        {
            public DesiredProperties DesiredProperties { get; set; }
        }

        public class DesiredProperties
        {
            public AdditionalProp AdditionalProp3 { get; set; }
        }

        public class AdditionalProp
        {
            public Telemetry Telemetry { get; set; }
        }

        /// <summary>The device's telemetry properties, keyed as the backend keys them.</summary>
        public class Telemetry : Dictionary<string, TelemetryProperty>
        {
            /// <summary>
            /// Returns the dictionary itself rather than a copy, so enumerating it sees the live
            /// entries.
            /// </summary>
            public IEnumerable<KeyValuePair<string, TelemetryProperty>> GetAllProps() => this;
        }

        public class TelemetryProperty
        {
            public string Name { get; set; }
            public string Units { get; set; }
        }
    }
}
