/*
 * A page of devices plus its paged endpoint template: {0} is the skip count, {1} the page size.
 */
namespace SolreTor.Model
{
    public class GetAllDevice
    {
        public PagedDevices result { get; set; }

        public static string GetgetAllDevice() => ApiLinks.Api + "/api/services/app/Devices/GetAll?SkipCount={0}&MaxResultCount={1}";
    }
}
