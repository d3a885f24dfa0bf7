// The backend stand-in's data (data.json) and the answers computed from it. A reading's time is
// "minutesAgo" before the request, so the data always lies in the app's recent time windows.
using System.Collections.Concurrent;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

namespace SolreTor.Server
{
    public sealed class BackendData
    {
        private readonly JsonObject root;
        private readonly ConcurrentDictionary<string, long> tokens = new();

        public BackendData(string path)
        {
            root = JsonNode.Parse(System.IO.File.ReadAllText(path)).AsObject();
        }

        private IEnumerable<JsonObject> All(string name) => root[name].AsArray().Select(n => n.AsObject());

        public JsonObject Tenant(string tenancyName) =>
            All("tenants").FirstOrDefault(t => string.Equals((string)t["tenancyName"], tenancyName, StringComparison.OrdinalIgnoreCase));

        public (string Token, long UserId)? Authenticate(long? tenantId, string userName, string password)
        {
            var user = All("users").FirstOrDefault(u => (long?)u["tenantId"] == tenantId
                && string.Equals((string)u["userName"], userName, StringComparison.OrdinalIgnoreCase) && (string)u["password"] == password);
            if (user == null)
                return null;
            var token = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32));
            tokens[token] = (long)user["id"];
            return (token, (long)user["id"]);
        }

        public bool IsAuthorized(HttpRequest request)
        {
            var header = request.Headers.Authorization.ToString();
            return header.StartsWith("Bearer ") && tokens.ContainsKey(header["Bearer ".Length..].Trim());
        }

        public IEnumerable<JsonObject> Devices(bool mapped) => All("devices").Where(d => (bool)d["mapped"] == mapped);

        public IEnumerable<JsonObject> DevicesAt(string location) =>
            All("devices").Where(d => string.Equals((string)Site((long)d["siteLocationId"])?["title"], location, StringComparison.OrdinalIgnoreCase));

        public JsonObject Device(Func<JsonObject, bool> match) => All("devices").FirstOrDefault(match);

        public JsonObject Device(string deviceIdentity) => Device(d => (string)d["deviceIdentity"] == deviceIdentity);

        public JsonObject Site(long id) => All("siteLocations").FirstOrDefault(s => (long)s["id"] == id);

        public IEnumerable<JsonObject> Files(long deviceId) => All("files").Where(f => (long)f["deviceId"] == deviceId);

        public JsonObject File(long id) => All("files").FirstOrDefault(f => (long)f["id"] == id);

        /// <summary>An IoT Hub shared access signature for the device, signed with its primary key.</summary>
        public string SasToken(JsonObject device, int expiryInSeconds)
        {
            var resource = Uri.EscapeDataString($"{(string)root["iotHubHostName"]}/devices/{(string)device["deviceIdentity"]}");
            var expiry = DateTimeOffset.UtcNow.ToUnixTimeSeconds() + expiryInSeconds;
            using var hmac = new HMACSHA256(Convert.FromBase64String((string)device["authentication"]["primaryKey"]));
            var signature = Convert.ToBase64String(hmac.ComputeHash(Encoding.UTF8.GetBytes(resource + "\n" + expiry)));
            return $"SharedAccessSignature sr={resource}&sig={Uri.EscapeDataString(signature)}&se={expiry}";
        }

        public IEnumerable<string> TelemetryNames(JsonObject device) =>
            device["desiredProperties"]?["additionalProp3"]?["telemetry"]?.AsObject().Select(p => (string)p.Value["name"]) ?? [];

        private IEnumerable<(DateTime Time, JsonObject Values)> Readings(string device, DateTime now) =>
            All("readings").Where(r => (string)r["device"] == device).Select(r => (now.AddMinutes(-(double)r["minutesAgo"]), r));

        public double? LatestReading(string device, string property) =>
            Readings(device, DateTime.UtcNow).Where(r => r.Values[property] != null).OrderByDescending(r => r.Time)
                .Select(r => (double?)r.Values[property]).FirstOrDefault();

        /// <summary>
        /// The asked device's readings of the asked properties in [from, to], aggregated (AVG, MAX or
        /// MIN) per interval. Takes each body form the app sends (PullTelemetryDetails and
        /// PullTelemetrySeriesData).
        /// </summary>
        public JsonObject Series(JsonObject body)
        {
            var from = Time(body["from"] ?? body["startDate"]);
            var to = Time(body["to"] ?? body["endDate"]);
            var device = (string)(body["device"] ?? body["deviceName"] ?? body["deviceId"]);
            var names = (body["telemetry"] ?? body["selectedProperties"] ?? body["properties"])?.AsArray().Select(n => (string)n).ToList() ?? [];
            var aggregation = ((string)body["aggregation"] ?? "AVG").ToUpperInvariant();
            var minutes = (int?)(body["intervalMinutes"] ?? body["interval"]) ?? 1;
            var step = TimeSpan.FromMinutes(Math.Max(1, minutes));

            var buckets = Readings(device, DateTime.UtcNow).Where(r => r.Time >= from && r.Time <= to)
                .GroupBy(r => from + step * Math.Floor((r.Time - from) / step)).OrderBy(g => g.Key).ToList();

            var properties = new JsonArray();
            foreach (var name in names)
            {
                var values = buckets.Select(g =>
                {
                    var v = g.Where(r => r.Values[name] != null).Select(r => (double)r.Values[name]).ToList();
                    if (v.Count == 0)
                        return (JsonNode)null;
                    return aggregation == "MAX" ? v.Max() : aggregation == "MIN" ? v.Min() : Math.Round(v.Average(), 3);
                });
                properties.Add(new JsonObject { ["name"] = name, ["type"] = aggregation, ["values"] = new JsonArray(values.ToArray()) });
            }
            return new JsonObject
            {
                ["timestamps"] = new JsonArray(buckets.Select(g => (JsonNode)g.Key.ToString("yyyy-MM-ddTHH:mm:ss.fffZ", CultureInfo.InvariantCulture)).ToArray()),
                ["properties"] = properties
            };
        }

        private static DateTime Time(JsonNode node) =>
            DateTime.Parse((string)node, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal);
    }
}
