/*
 * Calls RestService methods directly against a locally started backend and checks their parsed
 * replies. As an IAsyncLifetime class, xUnit builds a new instance for each test and runs
 * InitializeAsync before it and DisposeAsync after it, so every test gets its own server, host and
 * logged-in client. Setup looks up the tenant, logs in, stores the token in preferences, then
 * lists devices; later calls depend on that order.
 */
using Microsoft.Maui.Storage;
using SolreTor.Data;
using SolreTor.Host;
using SolreTor.Server;
using SolreTor.View;

namespace SolreTor.Tests;

/// <summary>
/// The RestService calls no page reaches yet, each against the backend stand-in after a log-in, on
/// the UI thread as the pages make them.
/// </summary>
public class RestServiceTests : IAsyncLifetime
{
    private BackendServer server;
    private HeadlessHost host;
    private RestService rest;

    public async Task InitializeAsync()
    {
        Preferences.Clear();
        server = await BackendServer.StartAsync();
        host = await HeadlessHost.StartAsync(server.Url);
        rest = App.RestService;
        // The tenant is looked up before LoginUser, and LoginUser's AccessToken is stored in the
        // "accessToken" preference, from which calls read it, as the test without a token shows.
        await host.RunAsync(() => rest.FindTenantAsync("Default"));
        Preferences.Set("accessToken", (await host.RunAsync(() => rest.LoginUser("admin", "123qwe"))).Result.AccessToken);
        // The device list's call puts the bearer token on the shared client, as it does in the app
        // before the device pages call the methods that send no header of their own.
        await host.RunAsync(() => rest.GetAllDeviceAsync(0, 10));
    }

    public async Task DisposeAsync()
    {
        // The host is disposed before the server it talks to.
        host.Dispose();
        await server.DisposeAsync();
    }

    [Fact]
    public async Task GetAllDeviceAsyncReturnsTheAskedPage()
    {
        // Page index 1 with a page size of 1 returns only the second of the eleven devices.
        var page = await host.RunAsync(() => rest.GetAllDeviceAsync(1, 1));
        Assert.Equal(11, page.result.TotalCount);
        Assert.Equal("SLT-100002", Assert.Single(page.result.Items).DeviceIdentity);
    }

    [Fact]
    public async Task GetDeviceByIdAsyncReturnsKeyIdentityAndTelemetryUnits()
    {
        var device = (await host.RunAsync(() => rest.GetDeviceByIdAsync(1))).result;
        Assert.Equal("SLT-100001", device.DeviceIdentity);
        Assert.Equal("CPCQnjM52gtt6gwMHDsOPxEPpSt2VbTYOn9cfAKH4UI=", device.Authentication.PrimaryKey);
        // The units come from the telemetry properties in the device's desired properties.
        Assert.Contains(device.DesiredProperties.AdditionalProp3.Telemetry.GetAllProps(), p => p.Value.Name == "temperature" && p.Value.Units == "°C");
    }

    [Fact]
    public async Task GetDeviceByIdentityAsyncReturnsKeyAndIdentity()
    {
        var device = (await host.RunAsync(() => rest.GetDeviceByIdentityAsync("SLT-200001"))).result;
        Assert.Equal("SLT-200001", device.DeviceIdentity);
        Assert.Equal("u39dBj/TyahZw04HNnI6Wh5efdQn/7OTGPWrct/twNA=", device.Authentication.PrimaryKey);
    }

    [Fact]
    public async Task GetDeviceByDeviceIdentityReturnsTheSensorsParsed()
    {
        var sensors = await host.RunAsync(() => rest.GetDeviceByDeviceIdentity("SLT-100001"));
        // The sensors come back as JSON indexed by sensor name, and each value is cast to string
        // for the comparison.
        Assert.Equal("1", (string)sensors["ph_sensor"]["flag"]);
        Assert.Equal("0", (string)sensors["turbidity_sensor"]["flag"]);
        Assert.Equal("500", (string)sensors["tank_level"]["volume"]);
    }

    [Fact]
    public async Task GetDeviceAuthTokenReturnsTheDevicesSasToken()
    {
        // The token names the device's hub resource, URL-encoded, before the signature.
        var token = await host.RunAsync(() => rest.GetDeviceAuthToken("SLT-100001", 94608000));
        Assert.StartsWith("SharedAccessSignature sr=solretor-hub.azure-devices.net%2Fdevices%2FSLT-100001&sig=", token);
    }

    [Fact]
    public async Task GetURIforUpdateReturnsTheFilesLink()
    {
        Assert.Contains("/controller-v2.1.0.bin?", await host.RunAsync(() => rest.GetURIforUpdate(2, "1/5/2030")));
    }

    [Fact]
    public async Task GetUnMapedDeviceAsyncListsTheUnmappedDevices()
    {
        var page = await host.RunAsync(() => rest.GetUnMapedDeviceAsync());
        Assert.Equal(new[] { "SLT-200001", "SLT-200002" }, page.result.Items.Select(d => d.DeviceIdentity));
    }

    [Fact]
    public async Task CreateMappingMapsTheDevice()
    {
        // Mapping SLT-200001 removes it from the unmapped list, leaving only SLT-200002.
        Assert.True((await host.RunAsync(() => rest.CreateMapping("SLT-200001", "A1B2C3"))).Success);
        Assert.Equal(new[] { "SLT-200002" }, (await host.RunAsync(() => rest.GetUnMapedDeviceAsync())).result.Items.Select(d => d.DeviceIdentity));
    }

    [Fact]
    public async Task GetAllFilesAsyncListsTheDevicesFiles()
    {
        var files = (await host.RunAsync(() => rest.GetAllFilesAsync(1, 0, 5))).result;
        Assert.Equal(2, files.TotalCount);
        // Device 1 has two files, one of which is the image shown on its dashboard.
        Assert.Contains(files.Items, f => f.FileType == "image" && f.FileName == "pump-house.png" && f.Id == 1);
    }

    [Fact]
    public async Task GetTelemetryDataAsyncListsTheDevicesTelemetry()
    {
        var names = (await host.RunAsync(() => rest.GetTelemetryDataAsync("SLT-100001"))).result.Telemetry;
        Assert.Equal(new[] { "temperature", "ph", "tank_level" }, names);
    }

    [Fact]
    public async Task FetchTelemetryDataAsyncAggregatesTheWindow()
    {
        // A five-minute window with intervalMinutes of 5 gives one bucket, so each property has
        // exactly one value, here its maximum.
        var now = DateTime.UtcNow;
        var reply = await host.RunAsync(() => rest.FetchTelemetryDataAsync(new
        {
            from = now.AddMinutes(-5).ToString("yyyy-MM-ddTHH:mm:ss.fffZ"),
            to = now.ToString("yyyy-MM-ddTHH:mm:ss.fffZ"),
            telemetry = new[] { "temperature", "ph" },
            device = "SLT-100001",
            endpoint = "",
            aggregation = "MAX",
            intervalMinutes = 5
        }));
        Assert.Single(reply.Result.Timestamps);
        Assert.Equal(new double?[] { 21.4 }, reply.Result.Properties.Single(p => p.Name == "temperature").Values);
        Assert.Equal(new double?[] { 7.15 }, reply.Result.Properties.Single(p => p.Name == "ph").Values);
    }

    [Fact]
    public async Task PullTelemetrySeriesDataAsyncReturnsTheNetworkStatus()
    {
        // Over the last hour with an interval of 1, NET_Stat gives three values, each averaging to
        // 3.
        var reply = await host.RunAsync(() => rest.PullTelemetrySeriesDataAsync(new
        {
            StartDate = DateTime.UtcNow.AddHours(-1).ToString("o"),
            EndDate = DateTime.UtcNow.ToString("o"),
            DeviceName = "SLT-100002",
            Aggregation = "AVG",
            Properties = new[] { "NET_Stat" },
            NodeId = "",
            Interval = 1
        }));
        var netStat = reply.Result.Properties.Single(p => p.Name == "NET_Stat");
        Assert.Equal(3, netStat.Values.Count);
        Assert.All(netStat.Values, v => Assert.Equal(3, v));
    }

    [Fact]
    public async Task FetchSingleConnectionAsyncReturnsTheConnectionType()
    {
        var connection = await host.RunAsync(() => rest.FetchSingleConnectionAsync(Model.ApiLinks.GetDeviceConnection(), "SLT-100002"));
        // The pattern match passes null replies and a non-int Telemetry as a plain false, and only
        // a boxed int 3 passes.
        Assert.True(connection?.Result?.Telemetry is int status && status == 3);
    }

    [Fact]
    public async Task GetAllDevicesByLocationAsyncListsTheSitesDevices()
    {
        var page = await host.RunAsync(() => rest.GetAllDevicesByLocationAsync("River Station", 0, 10));
        // Only the devices at River Station are listed, mapped or not.
        Assert.Equal(new[] { "SLT-100002", "SLT-200002" }, page.result.Items.Select(d => d.DeviceIdentity));
    }

    [Fact]
    public async Task GetLocationDataAsyncReturnsTheSite()
    {
        var site = (await host.RunAsync(() => rest.GetLocationDataAsync(2))).SiteLocationDetails;
        Assert.Equal("River Station", site.Title);
        Assert.Equal("Intake", site.SubTitle);
        // Coordinates are compared for exact equality as doubles.
        Assert.Equal(51.9244, site.Location.Latitude);
        Assert.Equal(4.4777, site.Location.Longitude);
    }

    [Fact]
    public async Task CallWithoutTokenIsRefused()
    {
        Preferences.Remove("accessToken");

        // Without the token the call returns null instead of throwing, and the 401 is shown in a
        // popup.
        Assert.Null(await host.RunAsync(() => rest.GetAllFilesAsync(1, 0, 5)));

        await host.WaitUntilAsync(() => host.CurrentPage is ContentPage { Content: CustomPopup });
        Assert.Contains(host.Texts(), t => t.Contains("401 (Unauthorized)"));
    }
}
