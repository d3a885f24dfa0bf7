/*
 * The request that maps a device identity to a serial key, its endpoint under the current base
 * URL, and the success-or-error reply.
 */
namespace SolreTor.Model
{
    public class CreateDevicesAdapterMapping
    {
        public string DeviceIdentity { get; set; }
        public string SerialKey { get; set; }

        public static string GetcreateDevicesAdapterMappingUrl() => ApiLinks.Api + "/api/services/app/DevicesAdapterMapping/CreateDevicesAdapterMapping";
    }

    public class ResponseMapping
    {
        public bool Success { get; set; }
        public ApiError Error { get; set; }
    }
}
