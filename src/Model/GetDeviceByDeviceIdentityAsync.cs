/*
 * Builds the desired-properties URL for a device identity, escaped for the query string; a null
 * identity becomes an empty value.
 */
namespace SolreTor.Model
{
    public static class GetDeviceByDeviceIdentityAsync
    {
        public static string GetDeviceByIdentityUrl(string deviceIdentity) =>
            ApiLinks.Api + "/api/services/app/Devices/GetDesiredProperties?deviceIdentity=" + Uri.EscapeDataString(deviceIdentity ?? string.Empty);
    }
}
