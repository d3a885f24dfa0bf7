/*
 * An untyped Result reply plus two endpoint templates, each with {0} and {1} slots left for the
 * caller to fill.
 */
namespace SolreTor.Model
{
    public class DeviceAuthToken
    {
        public object Result { get; set; }

        public static string GetDeviceAuthTokenUrl() => ApiLinks.Api + "/api/services/app/Devices/GetDeviceAuthToken?deviceIdentity={0}&expiryInSeconds={1}";

        public static string GetURIforUpdate() => ApiLinks.Api + "/api/services/app/File/GetUriForUpdate?fileId={0}&expiryDate={1}";
    }
}
