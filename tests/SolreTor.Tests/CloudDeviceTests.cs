/*
 * Logs into a local backend and checks the cloud device flows: matching a scanned QR code against
 * the connected controller, mapping an unmapped device, paging the device list, and choosing a
 * device. The helpers build on each other. LoggedInAsync clears Preferences and logs in.
 * ScanPageAsync adds a Bluetooth connection to the controller and opens the QR page, with the
 * camera's code set through an environment variable. Each test starts its own server, and
 * StartAsync loads data.json anew for it, so a device mapped in one test is unmapped again in the
 * next.
 */
using System.ComponentModel;
using System.Net.Http.Headers;
using Microsoft.Maui.Storage;
using SolreTor.Host;
using SolreTor.Server;
using SolreTor.View;

namespace SolreTor.Tests;

public class CloudDeviceTests
{
    static async Task<HeadlessHost> LoggedInAsync(BackendServer server)
    {
        Preferences.Clear();
        var host = await HeadlessHost.StartAsync(server.Url);
        // LoginPage is pushed directly rather than reached through Log out. The wait needs both a
        // stored accessToken and MainPage on top, so the helper returns only after a login that
        // succeeded and navigated on.
        await host.RunAsync(() => Application.Current.MainPage.Navigation.PushAsync(new LoginPage()));
        await LoginTests.LogInAsync(host, "123qwe");
        await host.WaitUntilAsync(() => Preferences.ContainsKey("accessToken") && host.CurrentPage is MainPage);
        return host;
    }

    /// <summary>Logs in, connects to the simulated controller over Bluetooth and opens the QR scan with the camera seeing <paramref name="code"/>.</summary>
    static async Task<HeadlessHost> ScanPageAsync(BackendServer server, string code)
    {
        // The code is set before the app starts and can be changed again between taps, as the
        // mismatch test does.
        Environment.SetEnvironmentVariable("SOLRETOR_QR_CODE", code);
        var host = await LoggedInAsync(server);
        await host.TapAsync("Bluetooth");
        await host.WaitForPageAsync<BluetoothPage>();
        await host.TapAsync("Scan for available devices");
        await host.WaitUntilAsync(() => host.Texts().Any(t => t.Contains("PCB2V6-3C71BF9A12F4")));
        host.Answer("PCB2V6");
        await host.PickAsync("lv", "PCB2V6-3C71BF9A12F4");
        // Both conditions are awaited: the connect flow returns to MainPage and also shows a
        // success alert, and the QR page is opened only after both.
        await host.WaitUntilAsync(() => host.CurrentPage is MainPage && host.Alerts.Any(a => a.Contains("Connected Successfully")));
        await host.TapAsync("Scan QR code");
        await host.WaitForPageAsync<scanPage>();
        await host.WaitUntilAsync(() => host.Texts().Contains("Ready to scan - Click 'Start Scanning' button"));
        return host;
    }

    [Fact]
    public async Task ScanningTheConnectedDevicesCodeOpensTheUnmappedDevices()
    {
        await using var server = await BackendServer.StartAsync();
        using var host = await ScanPageAsync(server, "PCB2V6-3C71BF9A12F4");
        await host.TapAsync("Start Scanning");
        await host.WaitForPageAsync<UnMappedDeviceList>();
        await host.WaitUntilAsync(() => host.Texts().Any(t => t.Contains("SLT-200001")));
        // The stored UID is the code's part after the hyphen: PCB2V6-3C71BF9A12F4 gives
        // 3C71BF9A12F4, the UID of the connected controller.
        Assert.Equal("3C71BF9A12F4", Preferences.Get("deviceUid", null));
    }

    [Fact]
    public async Task ScanningAnotherDevicesCodeOrAPartOfTheUidIsRefused()
    {
        await using var server = await BackendServer.StartAsync();
        using var host = await ScanPageAsync(server, "PCB2V6-AABBCCDDEEFF");
        await host.TapAsync("Start Scanning");
        await host.WaitUntilAsync(() => host.Texts().Contains("Device mismatch - Ready to scan again"));
        Assert.Contains(host.Alerts, a => a.StartsWith("Device Mismatch | Scanned UID: AABBCCDDEEFF"));

        // 12F4 is the end of the connected controller's UID, and it is still refused, so a
        // trailing match is not enough. The page stays on the scanner.
        Environment.SetEnvironmentVariable("SOLRETOR_QR_CODE", "PCB2V6-12F4");
        await host.TapAsync("Start Scanning");
        await host.WaitUntilAsync(() => host.Alerts.Any(a => a.StartsWith("Device Mismatch | Scanned UID: 12F4")));
        Assert.IsType<scanPage>(host.CurrentPage);
    }

    [Fact]
    public async Task MappingAnUnmappedDeviceStoresItsKeyAndOpensConfigurePage()
    {
        await using var server = await BackendServer.StartAsync();
        using var host = await ScanPageAsync(server, "PCB2V6-3C71BF9A12F4");
        await host.TapAsync("Start Scanning");
        await host.WaitForPageAsync<UnMappedDeviceList>();
        await host.WaitUntilAsync(() => host.Texts().Any(t => t.Contains("SLT-200001")));

        // "Yes" is given before the tap so that the mapping confirmation, whose full text is
        // checked next, is accepted.
        host.Answer("Yes");
        await host.TapAsync("Map"); // the first row's
        Assert.Contains("Info | Do you wish to Map\n3C71BF9A12F4 \nwith\nSLT-200001 | Yes, No", host.Alerts);
        await host.WaitForPageAsync<ConfigurePage>();
        Assert.Contains("Info | Device Mapped Successfully | OK", host.Alerts);
        Assert.Equal("u39dBj/TyahZw04HNnI6Wh5efdQn/7OTGPWrct/twNA=", Preferences.Get("primaryKey", null));
        Assert.Equal("SLT-200001", Preferences.Get("Device", null));

        // The backend is asked directly with the app's stored token, since its /api/services/app
        // routes answer 401 without one. The reply must show the device marked mapped and the
        // scanned UID saved as its serialKey.
        using var http = new HttpClient();
        http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", Preferences.Get("accessToken", null));
        var device = await http.GetStringAsync(server.Url + "/api/services/app/Devices/GetDeviceByIdentity?deviceIdentity=SLT-200001");
        Assert.Contains("\"mapped\":true", device);
        Assert.Contains("\"serialKey\":\"3C71BF9A12F4\"", device);
    }

    [Fact]
    public async Task DeviceListPagesThroughTheBackendsDevices()
    {
        await using var server = await BackendServer.StartAsync();
        using var host = await LoggedInAsync(server);
        await host.TapAsync("Devices");
        var page = await host.WaitForPageAsync<DeviceList>();
        // "(1/2)" is the page indicator. SLT-300009 is only on the second page, so it must be
        // absent here.
        await host.WaitUntilAsync(() => host.Texts().Contains("(1/2)"));
        Assert.Contains(host.Texts(), t => t.Contains("SLT-100001"));
        Assert.DoesNotContain(host.Texts(), t => t.Contains("SLT-300009"));
        var notified = new List<string>(); // what bindings to the page hear
        // The handler is added through RunAsync, on the app's side, and records property names, so
        // the test can tell whether paging raised IsNavigationVisible.
        await host.RunAsync(() => ((INotifyPropertyChanged)page).PropertyChanged += (_, e) => notified.Add(e.PropertyName));

        await host.TapAsync("next.png");
        await host.WaitUntilAsync(() => host.Texts().Contains("(2/2)"));
        Assert.Contains(host.Texts(), t => t.Contains("SLT-300009"));
        Assert.Contains(nameof(DeviceList.IsNavigationVisible), notified);
        Assert.DoesNotContain(host.Texts(), t => t.Contains("SLT-100001"));

        // Next on the last page gives a pagination alert and leaves the indicator at (2/2).
        await host.TapAsync("next.png");
        await host.WaitUntilAsync(() => host.Alerts.Contains("Pagination Error | No more items | Ok"));
        Assert.Contains("(2/2)", host.Texts());

        await host.TapAsync("back.png");
        await host.WaitUntilAsync(() => host.Texts().Contains("(1/2)"));
        Assert.Contains(host.Texts(), t => t.Contains("SLT-100001"));

        // The backend gains SLT-200001 (mapped now); Refresh shows it.
        Assert.DoesNotContain(host.Texts(), t => t.Contains("SLT-200001"));
        // The device list route returns only mapped devices, so SLT-200001 appears after this
        // mapping call and a Refresh. EnsureSuccessStatusCode would throw here if the device were
        // already mapped, since the server answers 500 to that.
        using var http = new HttpClient();
        http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", Preferences.Get("accessToken", null));
        (await http.PostAsync(server.Url + "/api/services/app/DevicesAdapterMapping/CreateDevicesAdapterMapping",
            new StringContent("""{"deviceIdentity":"SLT-200001","serialKey":"3C71BF9A12F4"}""", System.Text.Encoding.UTF8, "application/json"))).EnsureSuccessStatusCode();
        await host.TapAsync("Refresh");
        await host.WaitUntilAsync(() => host.Texts().Any(t => t.Contains("SLT-200001")));
    }

    [Fact]
    public async Task LeavingDeviceListWhileItLoadsShowsNoError()
    {
        await using var server = await BackendServer.StartAsync();
        using var host = await LoggedInAsync(server);
        DeviceList page = null;

        // "Yes" is given ahead of time for the back confirmation. The push and the back key run in
        // one RunAsync so that the back comes before the load's reply. IsBusy turning false marks
        // the load as finished, and only then are the alerts checked for an error. Describe
        // supplies the failure message.
        host.Answer("Yes");
        await host.RunAsync(() =>
        {
            _ = host.CurrentPage.Navigation.PushAsync(page = new DeviceList()); // its load starts
            _ = host.BackAsync(); // and the back key comes before the reply
        });
        await host.WaitUntilAsync(() => !page.IsBusy);

        Assert.Contains("Confirm | Are you sure you want to go back? | Yes, No", host.Alerts);
        Assert.True(host.CurrentPage is MainPage, host.Describe(host.CurrentPage));
    }

    [Fact]
    public async Task ChoosingADeviceStoresItsIdentityAndKeyAndOpensMainPage()
    {
        await using var server = await BackendServer.StartAsync();
        using var host = await LoggedInAsync(server);
        await host.TapAsync("Devices");
        await host.WaitForPageAsync<DeviceList>();
        await host.WaitUntilAsync(() => host.Texts().Contains("(1/2)"));

        // Picking a row stores the device under several keys: the id as a long (2 for SLT-100002),
        // the identity twice, and its primary key. The alert text, with its two spaces, is matched
        // exactly.
        await host.PickAsync("lv", "SLT-100002");
        await host.WaitForPageAsync<MainPage>();
        Assert.Contains("Info | Primary key of SLT-100002  copied | OK", host.Alerts);
        Assert.Equal(2L, Preferences.Get("DeviceId", 0L));
        Assert.Equal("SLT-100002", Preferences.Get("DeviceIdentity", null));
        Assert.Equal("SLT-100002", Preferences.Get("Device", null));
        Assert.Equal("qJSOOyaYw5fd7AS0s+DVvhB3Lop/aXFn742kKUcmEcw=", Preferences.Get("primaryKey", null));
    }

    [Fact]
    public async Task DeviceListWithoutALoginSendsTheUserToLoginPage()
    {
        await using var server = await BackendServer.StartAsync();
        // Preferences are cleared only after the server starts and no login follows, so Devices
        // must lead to LoginPage with the warning.
        Preferences.Clear();
        using var host = await HeadlessHost.StartAsync(server.Url);
        await host.TapAsync("Devices");
        await host.WaitForPageAsync<LoginPage>();
        Assert.Contains("warning | Please login again. | OK", host.Alerts);
    }
}
