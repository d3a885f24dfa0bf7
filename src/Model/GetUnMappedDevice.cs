/*
 * The reply listing unmapped devices and its endpoint; PagedDevices, shared with other listings,
 * pairs the total count with one page of records.
 */
namespace SolreTor.Model
{
    public class GetUnMappedDevice
    {
        public PagedDevices result { get; set; }

        public static string GetgetUnMappedDevice() => ApiLinks.Api + "/api/services/app/Devices/GetUnMappedDevices";
    }

    public class PagedDevices
    {
        public long TotalCount { get; set; }
        public DeviceResult[] Items { get; set; }
    }
}
