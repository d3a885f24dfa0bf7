/*
 * Endpoint template for looking up a device by its identity, which fills {0}.
 */
namespace SolreTor.Model
{
    public static class GetDevice_ByDeviceIdentity
    {
        public static string GetgetDeviceByIdentityAsync() => ApiLinks.Api + "/api/services/app/Devices/GetDeviceByIdentity?deviceIdentity={0}";
    }
}
