/*
 * A page of devices by location; its path is relative and carries no base URL.
 */
namespace SolreTor.Model
{
    public class GetAllDevicesByLocation
    {
        public const string pathDevicesByLocation = "/api/services/app/Devices/GetAllDevicesByLocation";

        public PagedDevices result { get; set; }
    }
}
