/*
 * Exercises the device setup flow over a simulated Bluetooth adapter and a locally started
 * backend. Each test logs in, connects a known device through SimulatedAdapter, stores the
 * preferences that BluetoothPage and DeviceList would store, and opens NavigatePage. The pages
 * write commands to the controller's characteristics, and the tests read them back from
 * SimulatedCharacteristic.Written through CharacteristicAsync, which counts services from the end.
 * CharacteristicAsync uses the controller field that OpenNavigatePageAsync sets, so it can only be
 * called after that. Failures are produced by disconnecting the device or by giving a
 * characteristic a read status.
 */
using Microsoft.Maui.Storage;
using Plugin.BLE;
using Plugin.BLE.Abstractions.Contracts;
using SolreTor.Host;
using SolreTor.Server;
using SolreTor.View;

namespace SolreTor.Tests;

public class DeviceSetupTests
{
    /// <summary>
    /// The key the backend holds for SLT-100001; Configure copies it into the "primaryKey"
    /// preference, and it appears in the written configuration payload.
    /// </summary>
    const string PrimaryKey = "CPCQnjM52gtt6gwMHDsOPxEPpSt2VbTYOn9cfAKH4UI=";
    /// <summary>
    /// The simulated controller's id; its last twelve hex digits also appear in the device name
    /// shown by the "not connected" alerts.
    /// </summary>
    static readonly Guid ControllerId = Guid.Parse("00000000-0000-0000-0000-3C71BF9A12F4");
    /// <summary>
    /// The cast holds only while CrossBluetoothLE.Current.Adapter is the simulated adapter.
    /// </summary>
    static SimulatedAdapter Adapter => (SimulatedAdapter)CrossBluetoothLE.Current.Adapter;
    /// <summary>
    /// xUnit builds a new instance of the class for each test, so every test has its own
    /// controller.
    /// </summary>
    IDevice controller;

    /// <summary>
    /// Logs in on LoginPage, connects the controller (or <paramref name="device"/>) and stores what
    /// BluetoothPage stores, chooses the cloud device as DeviceList does (its prefs and its listing
    /// call, which gives the shared client its token), then opens "Copy configuration".
    /// </summary>
    async Task<HeadlessHost> OpenNavigatePageAsync(BackendServer server, long deviceId = 1, string deviceIdentity = "SLT-100001", Guid? device = null)
    {
        Preferences.Clear();
        // Drops the connections and characteristic state left behind by earlier tests.
        Adapter.Reset();
        var host = await HeadlessHost.StartAsync(server.Url);
        // Logging out first reaches LoginPage whatever the host opened on.
        await host.TapAsync("Log out");
        await host.WaitForPageAsync<LoginPage>();
        await LoginTests.LogInAsync(host, "123qwe");
        await host.WaitForPageAsync<MainPage>();

        // Connects the default controller unless another simulated device's Guid is passed in.
        controller = await Adapter.ConnectToKnownDeviceAsync(device ?? ControllerId);
        // "DEVICE_ID" and "DEVICE_NAME" hold the Bluetooth device, while "DeviceId" and
        // "DeviceIdentity" hold the cloud device; the pages read both pairs.
        Preferences.Set("DEVICE_ID", controller.Id.ToString());
        Preferences.Set("DEVICE_NAME", controller.Name);
        Preferences.Set("DeviceId", deviceId);
        Preferences.Set("DeviceIdentity", deviceIdentity);
        // The page of devices it returns is discarded; only the call's effect on the client is
        // needed.
        await host.RunAsync(async () => { await App.RestService.GetAllDeviceAsync(0, 5); });

        await host.TapAsync("Copy configuration");
        await host.WaitForPageAsync<NavigatePage>();
        return host;
    }

    /// <summary>The last characteristic of the service that is <paramref name="fromEnd"/> from the end.</summary>
    async Task<SimulatedCharacteristic> CharacteristicAsync(int fromEnd)
    {
        var services = await controller.GetServicesAsync();
        // fromEnd 1 gives the last service and 2 the one before it, and [^1] takes that service's
        // last characteristic; commands go to the last service and the Wi-Fi payload to the one
        // before it.
        return (SimulatedCharacteristic)(await services[services.Count - fromEnd].GetCharacteristicsAsync())[^1];
    }

    /// <summary>Configure on NavigatePage, then ConfigurePage's form, answering its action sheet with <paramref name="action"/>.</summary>
    static async Task ConfigureAsync(HeadlessHost host, string action, string interval = "60")
    {
        await host.TapAsync("Configure");
        await host.WaitForPageAsync<ConfigurePage>();
        // ConfigurePage shows this alert once it has copied the key, so waiting for it keeps the
        // typing from running ahead of the page's load.
        await host.WaitUntilAsync(() => host.Alerts.Contains("Primary Key details | Primary Key Copied | Ok"));
        await host.TypeAsync("username", "MyWifi");
        await host.TypeAsync("password", "secret");
        // The interval is typed in seconds and written in milliseconds: "60" becomes 60000 in the
        // payload.
        await host.TypeAsync("msg", interval);
        // The replies are queued before the tap, for the prompts that follow it; the last reply
        // picks the entry in the action sheet.
        host.Answer("Yes");
        host.Answer("OK");
        host.Answer(action);
        await host.TapAsync("Configure Security Keys");
    }

    [Fact]
    public async Task ConfigureWritesTwoAndOpensConfigurePage()
    {
        await using var server = await BackendServer.StartAsync();
        using var host = await OpenNavigatePageAsync(server);

        await host.TapAsync("Configure");
        await host.WaitForPageAsync<ConfigurePage>();
        // Tapping Configure writes "2" to the command characteristic.
        Assert.Equal("2", (await CharacteristicAsync(1)).Written.Last());
        // The key arrives from the backend after the page opens, hence the wait.
        await host.WaitUntilAsync(() => Preferences.Get("primaryKey", "") == PrimaryKey);
    }

    [Fact]
    public async Task SensorDetailsWritesOneAndShowsACardPerActiveSensor()
    {
        await using var server = await BackendServer.StartAsync();
        using var host = await OpenNavigatePageAsync(server);

        await host.TapAsync("Sensor Details");
        await host.WaitForPageAsync<SensorDetailsPage>();
        // Tapping Sensor Details writes "1" to the command characteristic.
        Assert.Equal("1", (await CharacteristicAsync(1)).Written.Last());
        var texts = host.Texts();
        // Cards follow the backend's sensor flags: ph_sensor has flag "1" and turbidity_sensor
        // "0", as RestServiceTests checks.
        Assert.Contains("pH Configuration", texts);
        Assert.Contains("Tank Level Configuration", texts);
        Assert.DoesNotContain("Turbidity Configuration", texts);
    }

    [Fact]
    public async Task ValidFormWritesThePayloadAndNetworkCheckOpensNetworkCheckPage()
    {
        await using var server = await BackendServer.StartAsync();
        using var host = await OpenNavigatePageAsync(server);

        await ConfigureAsync(host, "Network Check");
        await host.WaitForPageAsync<NetworkCheckPage>();
        // Exactly one write: SSID, password, interval in milliseconds, key and device identity,
        // then an empty field and "###".
        Assert.Equal($"MyWifi,secret,60000,{PrimaryKey},SLT-100001,,###", (await CharacteristicAsync(2)).Written.Single());
        // The Network Check choice then sends NETWORK_CHECK on the command characteristic.
        Assert.Equal("NETWORK_CHECK", (await CharacteristicAsync(1)).Written.Last());

        // After the controller is disconnected, Restart Network reports an error and the page
        // stays open.
        await Adapter.DisconnectDeviceAsync(controller);
        await host.TapAsync("Restart Network");
        await host.WaitUntilAsync(() => host.Alerts.Contains("Error | Failed to send restart command: PCB2V6-3C71BF9A12F4 is not connected. | OK"));
        Assert.IsType<NetworkCheckPage>(host.CurrentPage);
    }

    [Fact]
    public async Task AFailedAcknowledgmentReadGoesBackAndNoFurther()
    {
        // The LoRa gateway: its last service has two characteristics, the second the acknowledgment.
        await using var server = await BackendServer.StartAsync();
        // A different simulated device; the read status of 133 set below makes reads of its
        // acknowledgment characteristic fail.
        using var host = await OpenNavigatePageAsync(server, device: Guid.Parse("00000000-0000-0000-0000-D4E5F607A1B2"));
        (await CharacteristicAsync(1)).ReadStatus = 133;

        await ConfigureAsync(host, "Network Check");
        await host.WaitUntilAsync(() => host.Alerts.Contains("Error | Read failed with code: 133 | OK"));
        await host.WaitForPageAsync<NavigatePage>();
        // Waits 500 ms to show that no further navigation follows the return to NavigatePage.
        await Task.Delay(500);
        Assert.IsType<NavigatePage>(host.CurrentPage);
    }

    [Fact]
    public async Task ConfigureAndSensorDetailsWithTheControllerGone()
    {
        await using var server = await BackendServer.StartAsync();
        using var host = await OpenNavigatePageAsync(server);
        // The sensors are fetched while the controller is still connected, and are used later to
        // build SensorDetailsPage directly.
        var sensors = await host.RunAsync(() => App.RestService.GetDeviceByDeviceIdentity("SLT-100001"));
        await Adapter.DisconnectDeviceAsync(controller);

        await host.TapAsync("Configure");
        // With the controller gone, Configure only shows an alert and stays on NavigatePage.
        await host.WaitUntilAsync(() => host.Alerts.Contains("Navigation | PCB2V6-3C71BF9A12F4 is not connected. | OK"));
        Assert.IsType<NavigatePage>(host.CurrentPage);

        // As Sensor Details opens it when the controller drops during the backend lookup.
        await host.RunAsync(() => host.CurrentPage.Navigation.PushAsync(new SensorDetailsPage(sensors)));
        await host.WaitForPageAsync<BluetoothPage>();
        Assert.Contains("Device | Device Not Connected | OK", host.Alerts);
        // Back from BluetoothPage leads to NavigatePage, not to SensorDetailsPage.
        await host.BackAsync();
        await host.WaitForPageAsync<NavigatePage>();
    }

    [Fact]
    public async Task IntervalThatIsNotANumberAndAClearedSsidAreRefused()
    {
        await using var server = await BackendServer.StartAsync();
        using var host = await OpenNavigatePageAsync(server);

        // "6O" ends in a letter O, so parsing it as a number fails.
        await ConfigureAsync(host, "Network Check", interval: "6O");
        await host.WaitUntilAsync(() => host.Alerts.Contains("Invalid Input | Please enter a valid number for the Message Interval. | OK"));

        await host.TypeAsync("msg", "60");
        // An empty SSID is refused with a different alert, even though the interval is now valid.
        await host.TypeAsync("username", "");
        await host.TapAsync("Configure Security Keys");
        await host.WaitUntilAsync(() => host.Alerts.Contains("Configuration | Please Check WIFI Credential and Message Delay | OK"));
        // Neither refusal writes anything to the payload characteristic.
        Assert.Empty((await CharacteristicAsync(2)).Written);
        Assert.IsType<ConfigurePage>(host.CurrentPage);
    }

    [Fact]
    public async Task SecondConfigurationOffersTheFirstAsSuggestion()
    {
        await using var server = await BackendServer.StartAsync();
        using var host = await OpenNavigatePageAsync(server);
        // Cancel on the action sheet leaves the configuration done without running a network
        // check.
        await ConfigureAsync(host, "Cancel");
        await host.WaitUntilAsync(() => host.Alerts.Contains("Configuration | Configuration is successful. | OK"));

        await host.BackAsync(); // ConfigurePage's back key opens MainPage
        await host.WaitForPageAsync<MainPage>();
        await host.TapAsync("Copy configuration");
        await host.WaitForPageAsync<NavigatePage>();
        await host.TapAsync("Configure");
        var page = await host.WaitForPageAsync<ConfigurePage>();
        // The saved SSID and password pair appears only once the username entry has focus.
        Assert.DoesNotContain("MyWifi secret", host.Texts());
        // Sets focus through IView on the UI thread, as a tap into the entry would.
        await host.RunAsync(() => ((IView)page.FindByName<Entry>("username")).IsFocused = true);
        Assert.Contains("MyWifi secret", host.Texts());

        // Picking the suggestion fills both the username and the password entries.
        await host.PickAsync("usernameSuggestionsList", "MyWifi");
        Assert.Equal(new[] { "MyWifi", "secret" }, await host.RunAsync(() => new[] { page.FindByName<Entry>("username").Text, page.FindByName<Entry>("password").Text }));
    }

    [Fact]
    public async Task NetworkCheckListsTheReportThenTheLiveSignalAndRetryChecksAgain()
    {
        await using var server = await BackendServer.StartAsync();
        using var host = await OpenNavigatePageAsync(server);
        await ConfigureAsync(host, "Network Check");
        await host.WaitForPageAsync<NetworkCheckPage>();
        await host.BackAsync();
        // While the check runs, back shows this alert instead of leaving the page.
        await host.WaitUntilAsync(() => host.Alerts.Contains("Please Wait | Network check is in progress. Please wait... | OK"));
        Assert.IsType<NetworkCheckPage>(host.CurrentPage);

        // The page waits 80 s before it reads the report.
        await host.WaitUntilAsync(() => host.Texts().Contains("Signal quality is good."), 110);
        var texts = host.Texts();
        // Each report line is preceded by its mark: ✓ for a passed check and ✗ for a failed one.
        Assert.Equal("✓", texts[texts.IndexOf("SIM is ready.") - 1]);
        Assert.Equal("✗", texts[texts.IndexOf("GNSS is not available.") - 1]);
        // The RSRP line is preceded by neither mark.
        Assert.DoesNotContain(texts[texts.IndexOf("RSRP: -95 dBm") - 1], new[] { "✓", "✗" });
        // After the report, the live signal reading comes from GET_RSSI commands on the command
        // characteristic.
        await host.WaitUntilAsync(() => host.Texts().Contains("RSSI: -67 dBm, RSRP: -95 dBm, RSRQ: -11 dB, SNR: 12 dB"));
        Assert.Equal("GET_RSSI", (await CharacteristicAsync(1)).Written.Last());

        // Retry, and again while that check waits: the live reading stops at once, the back key
        // stays blocked, and one report is listed.
        await host.TapAsync("Retry");
        await host.TapAsync("Retry");
        // The second Retry writes NETWORK_CHECK again.
        Assert.Equal("NETWORK_CHECK", (await CharacteristicAsync(1)).Written.Last());
        await host.WaitUntilAsync(() => !host.Texts().Contains("SIM is ready."));
        await Task.Delay(3500);
        var page = (NetworkCheckPage)host.CurrentPage;
        // After 3.5 s the label still shows the reading from before Retry.
        Assert.Equal("RSSI: -67 dBm, RSRP: -95 dBm, RSRQ: -11 dB, SNR: 12 dB", await host.RunAsync(() => page.FindByName<Label>("RssLabel").Text));
        await host.BackAsync();
        // The count of 2 shows that back is refused again during the new check.
        await host.WaitUntilAsync(() => host.Alerts.Count(a => a.StartsWith("Please Wait |")) == 2);
        Assert.IsType<NetworkCheckPage>(host.CurrentPage);
        await host.WaitUntilAsync(() => host.Texts().Contains("Signal quality is good."), 110);
        await host.WaitUntilAsync(() => host.Texts().Contains("RSSI: -67 dBm, RSRP: -95 dBm, RSRQ: -11 dB, SNR: 12 dB"));
        // Only one "SIM is ready." line appears, so the two retries did not list the report twice.
        Assert.Single(host.Texts(), "SIM is ready.");
        Assert.Equal("✓", host.Texts()[host.Texts().IndexOf("SIM is ready.") - 1]);
    }

    [Fact]
    public async Task TestSensorsShowsTheActiveSensorsReadings()
    {
        await using var server = await BackendServer.StartAsync();
        using var host = await OpenNavigatePageAsync(server);
        await host.TapAsync("Sensor Details");
        await host.WaitForPageAsync<SensorDetailsPage>();

        await host.TapAsync("Test Sensors");
        var page = await host.WaitForPageAsync<SensorResultPage>();
        // The loading text appears and then clears before the tabs are used.
        await host.WaitUntilAsync(() => host.Texts().Contains("Loading sensor data..."));
        await host.WaitUntilAsync(() => !host.Texts().Contains("Loading sensor data..."));
        await host.TapAsync("Readings"); // before the first readings: the tab shows them as they come
        Assert.Contains("Please wait... (loading sensor readings)", host.Texts());
        await host.WaitUntilAsync(() => host.Texts().Contains("ph: 7.02\ntemperature: 21.6"));
        // The PH sensor is listed as active among the page's read items.
        Assert.Contains(page.ReadDataItems, r => r.Name == "PH_SENSOR" && r.Status == "Active");
        await host.WaitUntilAsync(() => host.Texts().Contains("orp: 245.3\ntemperature: 21.4")); // enabled by "enabled": true

        // Go To Configure leads straight to ConfigurePage.
        await host.TapAsync("Go To Configure");
        await host.WaitForPageAsync<ConfigurePage>();
    }

    [Fact]
    public async Task FileListPagesTheFilesAndTheChosenOtaUrlIsWrittenByConfigurePage()
    {
        await using var server = await BackendServer.StartAsync();
        // Uses cloud device 2, SLT-100002, which has firmware files to page through.
        using var host = await OpenNavigatePageAsync(server, 2, "SLT-100002");

        await host.TapAsync("OTA");
        await host.WaitForPageAsync<FileList>();
        // The first page lists five files, and the number after each name is its file id, here 3
        // to 7.
        await host.WaitUntilAsync(() => host.Texts().Contains("controller-v2.3.0.bin 7"));
        Assert.Equal(new[] { "controller-v2.0.3.bin 3", "controller-v2.1.1.bin 4", "controller-v2.2.0.bin 5", "controller-v2.2.1.bin 6", "controller-v2.3.0.bin 7" },
            host.Texts().Where(t => t.Contains(".bin ")));
        // The next page brings in id 8 and drops id 3.
        await host.TapAsync("next.png");
        await host.WaitUntilAsync(() => host.Texts().Contains("controller-v2.3.1.bin 8") && !host.Texts().Contains("controller-v2.0.3.bin 3"));

        await host.PickAsync("fv", "controller-v2.3.1.bin");
        await host.WaitUntilAsync(() => host.Alerts.Contains("OTA detail | OTA url Copied | Ok"));
        var url = Preferences.Get("OTA_url", "");
        // StartsWith is used because more text follows the file path in the stored URL.
        Assert.StartsWith(server.Url + "/files/8/controller-v2.3.1.bin", url);

        await host.BackAsync();
        await host.TapAsync("Configure");
        await host.WaitForPageAsync<ConfigurePage>();
        await host.TypeAsync("username", "MyWifi");
        await host.TypeAsync("password", "secret");
        // The OTA button sends the stored URL followed by a comma on the command characteristic.
        await host.TapAsync("OTA");
        await host.WaitUntilAsync(() => host.Alerts.Contains("OTA URL | OTA URL sent | OK"));
        Assert.Equal(url + ",", (await CharacteristicAsync(1)).Written.Last());
    }
}
