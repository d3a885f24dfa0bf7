// Stand-in for the app's cloud backend (an ABP-style REST API): an ASP.NET Core app on 127.0.0.1
// that serves the paths RestService and the pages call, from data.json beside it. Replies are
// wrapped the ABP way ({"result":..., "success":true, "error":null}); calls the real service
// guards need the bearer token that Authenticate issued, else 401.
using System.Text.Json.Nodes;

namespace SolreTor.Server
{
    public sealed class BackendServer : IAsyncDisposable
    {
        private readonly WebApplication app;

        private BackendServer(WebApplication app)
        {
            this.app = app;
        }

        public string Url => app.Urls.First();

        public static async Task<BackendServer> StartAsync(string url = "http://127.0.0.1:0")
        {
            var builder = WebApplication.CreateBuilder();
            builder.WebHost.UseUrls(url);
            builder.Logging.SetMinimumLevel(LogLevel.Warning);
            var data = new BackendData(Path.Combine(AppContext.BaseDirectory, "data.json"));
            builder.Services.AddSingleton(data);
            builder.Services.AddSignalR();
            var app = builder.Build();
            MapApi(app, data);
            app.MapHub<TelemetryHub>(TelemetryHub.Path);
            await app.StartAsync();
            return new BackendServer(app);
        }

        internal Task WaitForShutdownAsync() => app.WaitForShutdownAsync();

        public async ValueTask DisposeAsync()
        {
            await app.StopAsync();
            await app.DisposeAsync();
        }

        private static void MapApi(WebApplication app, BackendData data)
        {
            app.MapPost("/api/services/app/Account/IsTenantAvailable", async (HttpRequest req) =>
            {
                var tenant = data.Tenant((string)(await Body(req))["tenancyName"]);
                return Ok(new JsonObject { ["state"] = tenant == null ? 3 : 1, ["tenantId"] = tenant?["id"]?.DeepClone() });
            });

            app.MapPost("/api/TokenAuth/Authenticate", async (HttpRequest req) =>
            {
                var body = await Body(req);
                var tenantHeader = req.Headers["Abp.TenantId"].ToString(); // a repeated header ("1, 1") names no tenant
                long? tenantId = long.TryParse(tenantHeader, out var t) ? t : null;
                var login = data.Authenticate(tenantId, (string)body["userNameOrEmailAddress"], (string)body["password"]);
                if (login == null)
                    return Error(500, "Login failed!", "Invalid user name or password");
                return Ok(new JsonObject { ["accessToken"] = login.Value.Token, ["expireInSeconds"] = 86400, ["userId"] = login.Value.UserId });
            });

            var api = app.MapGroup("/api/services/app").AddEndpointFilter(async (context, next) =>
                data.IsAuthorized(context.HttpContext.Request) ? await next(context)
                    : Error(401, "Current user did not login to the application!", null, true));

            api.MapGet("/Devices/GetAll", (int skipCount, int maxResultCount) =>
                Ok(Page(data.Devices(mapped: true), skipCount, maxResultCount)));
            api.MapGet("/Devices/GetUnMappedDevices", () => Ok(Page(data.Devices(mapped: false), 0, int.MaxValue)));
            api.MapGet("/Devices/GetAllDevicesByLocation", (string location, int skipCount, int maxResultCount) =>
                Ok(Page(data.DevicesAt(location), skipCount, maxResultCount)));
            api.MapGet("/Devices/GetDeviceById", (long id) => Found(data.Device(d => (long)d["id"] == id)));
            api.MapGet("/Devices/GetDeviceByIdentity", (string deviceIdentity) => Found(data.Device(deviceIdentity)));
            api.MapGet("/Devices/GetDesiredProperties", (string deviceIdentity) =>
                data.Device(deviceIdentity) is { } d ? Ok(new JsonObject { ["desiredProperties"] = d["desiredProperties"].DeepClone() }) : NotFound());
            api.MapGet("/Devices/GetDeviceAuthToken", (string deviceIdentity, int expiryInSeconds) =>
                data.Device(deviceIdentity) is { } d ? Ok(data.SasToken(d, expiryInSeconds)) : NotFound());

            api.MapPost("/DevicesAdapterMapping/CreateDevicesAdapterMapping", async (HttpRequest req) =>
            {
                var body = await Body(req);
                var device = data.Device((string)body["deviceIdentity"]);
                if (device == null)
                    return NotFound();
                if ((bool)device["mapped"])
                    return Error(500, "Device is already mapped.");
                device["mapped"] = true;
                device["serialKey"] = (string)body["serialKey"];
                return Ok(device.DeepClone());
            });

            api.MapGet("/File/GetAll", (long deviceId, int skipCount, int maxResultCount) =>
                Ok(Page(data.Files(deviceId).Select(f => new JsonObject { ["id"] = f["id"].DeepClone(), ["fileName"] = f["fileName"].DeepClone(), ["fileType"] = f["fileType"].DeepClone() }), skipCount, maxResultCount)));
            api.MapGet("/File/GetUriForUpdate", (HttpRequest req, long fileId, string expiryDate) =>
                data.File(fileId) is { } f ? Ok($"{req.Scheme}://{req.Host}/files/{fileId}/{Uri.EscapeDataString((string)f["fileName"])}?expiryDate={Uri.EscapeDataString(expiryDate)}") : NotFound());
            api.MapPost("/File/DownloadFileAsync", (long fileId) =>
                data.File(fileId) is { } f ? Ok(f["content"].DeepClone()) : NotFound());

            api.MapGet("/Telemetry/GetTelemetryNames", (string deviceName) =>
                data.Device(deviceName) is { } d ? Ok(new JsonObject { ["telemetry"] = new JsonArray(data.TelemetryNames(d).Select(n => (JsonNode)n).ToArray()) }) : NotFound());
            api.MapGet("/Telemetry/GetDeviceConnection", (string deviceName) =>
                Ok(new JsonObject { ["telemetry"] = data.LatestReading(deviceName, "NET_Stat") is double v ? (int)v : null }));
            api.MapPost("/Telemetry/PullTelemetryDetails", async (HttpRequest req) => Ok(data.Series(await Body(req))));
            api.MapPost("/Telemetry/PullTelemetrySeriesData", async (HttpRequest req) => Ok(data.Series(await Body(req))));

            api.MapGet("/SiteLocations/GetSiteLocation", (long id) =>
                data.Site(id) is { } s ? Ok(new JsonObject
                {
                    ["siteLocationDetails"] = new JsonObject
                    {
                        ["title"] = s["title"].DeepClone(),
                        ["subTitle"] = s["subTitle"].DeepClone(),
                        ["location"] = new JsonObject { ["latitude"] = s["latitude"].DeepClone(), ["longitude"] = s["longitude"].DeepClone() }
                    }
                }) : NotFound());
        }

        private static async Task<JsonObject> Body(HttpRequest req) =>
            (JsonNode.Parse(await new StreamReader(req.Body).ReadToEndAsync(), new JsonNodeOptions { PropertyNameCaseInsensitive = true }) as JsonObject) ?? new JsonObject();

        private static JsonObject Page(IEnumerable<JsonNode> items, int skip, int max)
        {
            var all = items.ToList();
            return new JsonObject
            {
                ["totalCount"] = all.Count,
                ["items"] = new JsonArray(all.Skip(skip).Take(max).Select(i => i.DeepClone()).ToArray())
            };
        }

        private static IResult Found(JsonNode node) => node == null ? NotFound() : Ok(node.DeepClone());

        private static IResult NotFound() => Error(404, "There is no such entity.");

        private static IResult Ok(JsonNode result) =>
            Results.Json(new JsonObject { ["result"] = result, ["success"] = true, ["error"] = null, ["unAuthorizedRequest"] = false });

        private static IResult Error(int status, string message, string details = null, bool unauthorized = false) =>
            Results.Json(new JsonObject
            {
                ["result"] = null,
                ["success"] = false,
                ["error"] = new JsonObject { ["code"] = 0, ["message"] = message, ["details"] = details },
                ["unAuthorizedRequest"] = unauthorized
            }, statusCode: status);
    }
}
