/*
 * Holds a tenancy name, which Newtonsoft.Json reads from and writes to the JSON key "tenancyName".
 */
using Newtonsoft.Json;

namespace SolreTor.Data
{
    public class IsTenant
    {

        [JsonProperty("tenancyName")]
        public string TenancyName { get; set; }
    }
}
