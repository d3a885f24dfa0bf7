using Microsoft.Maui.Storage;

namespace SolreTor.Model
{
    /// <summary>
    /// The backend's addresses. Every URL starts from the base URL stored under "api", with the
    /// portal's own host as its default.
    /// </summary>
    public static class ApiLinks
    {
        public const string DefaultApi = "https://portal.example";

        public static string Api => Preferences.Get("api", string.Empty) is { Length: > 0 } api ? api.TrimEnd('/') : DefaultApi;

        public static string GetDeviceConnection() => Api + "/api/services/app/Telemetry/GetDeviceConnection";
    }
}
