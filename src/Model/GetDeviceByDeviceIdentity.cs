/*
 * The backend's device record, which several replies share, and the wrapper that carries one.
 */
namespace SolreTor.Model
{
    public class GetDeviceByDeviceIdentity
    {
        public DeviceResult result { get; set; }
    }

    /// <summary>A device as the backend describes it.</summary>
    public class DeviceResult
    {
        public long Id { get; set; }
        public string DeviceIdentity { get; set; }
        /// <summary>
        /// Null when the reply has no site; the header's model then keeps the chosen device's own
        /// site.
        /// </summary>
        public long? SiteLocationId { get; set; }
        public DeviceAuthentication Authentication { get; set; }

        /// <summary>
        /// String interpolation, and any display that falls back to ToString, show the identity.
        /// </summary>
        public override string ToString() => DeviceIdentity;
    }

    public class DeviceAuthentication
    {
        public string PrimaryKey { get; set; }
    }
}
