/*
 * The tenant-availability reply: a state code and, when found, a tenant id; LoginPage treats a
 * null id as not found.
 */
namespace SolreTor.Model
{
    public class Tenant
    {
        public TenantResult result { get; set; }

        public static string GetIsTenantAvailableUrl() => ApiLinks.Api + "/api/services/app/Account/IsTenantAvailable";

        public class TenantResult
        {
            public int State { get; set; }
            public int? TenantId { get; set; }
        }
    }
}
