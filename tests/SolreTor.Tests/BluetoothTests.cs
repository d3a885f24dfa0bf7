/*
 * Each test resets the shared adapter, starts the app, scans, picks a peripheral by its name, and
 * then checks three things: what the app wrote to that peripheral's characteristics (through
 * WrittenAsync), the alerts it raised, and the page it ended on. ScanAsync logs in only when it is
 * given a server, so the gateway tests start a local backend first. Alerts are compared as "title
 * | message | buttons" strings. For example, the version prompt has an empty message and its
 * button list ends with Cancel.
 */
using System.Reflection;
using System.Text;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Storage;
using Plugin.BLE;
using SolreTor.Host;
using SolreTor.Server;
using SolreTor.View;

namespace SolreTor.Tests;

/// <summary>
/// Scanning, connecting and the two gateway set-up pages, against the simulated peripherals of
/// stubs/Ble/devices.json.
/// </summary>
public class BluetoothTests
{
    const string Controller = "PCB2V6-3C71BF9A12F4";
    const string LoraGateway = "gateway-00A1B2C3D4E5F607";
    const string WifiGateway = "gateway-WF01";

    /// <summary>
    /// The cast holds only while CrossBluetoothLE.Current.Adapter is a SimulatedAdapter. Being
    /// static, it is one adapter for all tests, which is why every test resets it before starting
    /// the app.
    /// </summary>
    static readonly SimulatedAdapter Adapter = (SimulatedAdapter)CrossBluetoothLE.Current.Adapter;

    /// <summary>
    /// Starts the app with no device connected, logs in on LoginPage when a backend is given, and
    /// scans on BluetoothPage.
    /// </summary>
    static async Task<HeadlessHost> ScanAsync(BackendServer server = null)
    {
        // Clearing removes any stored device and login left by earlier tests, so the app starts
        // unconnected and, when a server is given, must be logged into anew.
        Preferences.Clear();
        Adapter.Reset();
        var host = await HeadlessHost.StartAsync(server?.Url);
        if (server != null)
        {
            await host.TapAsync("Log out");
            await host.WaitForPageAsync<LoginPage>();
            await LoginTests.LogInAsync(host, "123qwe");
            await host.WaitForPageAsync<MainPage>();
        }
        await host.TapAsync("Bluetooth");
        await host.WaitForPageAsync<BluetoothPage>();
        await host.TapAsync("Scan for available devices");
        // The wait ends once an entry starting with the Wi-Fi gateway's name shows. Tests that
        // then pick the controller or the LoRa gateway rely on those entries being listed by that
        // point too.
        await host.WaitUntilAsync(() => host.Texts().Any(t => t.StartsWith(WifiGateway)));
        return host;
    }

    /// <summary>What the app wrote to a connected device's characteristic.</summary>
    static async Task<List<string>> WrittenAsync(string device, int service, int characteristic)
    {
        // Single throws when the named device is not connected, or is connected twice, so a failed
        // connection shows up here rather than as an empty list. The two numbers are positions in
        // the order the device reports its services and characteristics: (LoraGateway, 1, 1) is
        // the second characteristic of the second service.
        var services = await Adapter.ConnectedDevices.Single(d => d.Name == device).GetServicesAsync();
        var characteristics = await services[service].GetCharacteristicsAsync();
        return ((SimulatedCharacteristic)characteristics[characteristic]).Written;
    }

    [Fact]
    public async Task ScanListsTheDevicesWithTheirTypesAndScanningAgainKeepsOneHandler()
    {
        using var host = await ScanAsync();
        var texts = host.Texts();
        Assert.Contains(Controller + " Controller", texts);
        Assert.Contains(LoraGateway + " Gateway", texts);
        Assert.Contains(WifiGateway + " Gateway", texts);
        Assert.Contains("Test-5A1B2C3D4E6F Sensor", texts);

        // A second scan must leave the list unchanged. The reflection reads the adapter's private
        // DeviceDiscovered delegate and counts the handlers whose target is the current page.
        // Exactly one means the page did not subscribe again. Renaming that event breaks the
        // lookup.
        await host.TapAsync("Scan for available devices");
        Assert.Equal(texts, host.Texts());
        var handlers = (Delegate)typeof(SimulatedAdapter).GetField("DeviceDiscovered", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(Adapter);
        Assert.Single(handlers.GetInvocationList(), h => h.Target == host.CurrentPage);
    }

    [Fact]
    public async Task ControllerConnectsAndFirmwareInfoShowsItsVersionReply()
    {
        Preferences.Remove("firmwareinfo");
        using var host = await ScanAsync();
        // The answer is given before the pick because connecting raises the version prompt whose
        // text is checked below.
        host.Answer("PCB2V6");
        await host.PickAsync("lv", Controller);
        await host.WaitForPageAsync<MainPage>();
        // The stored id ends with the device name's hex suffix in lower case: PCB2V6-3C71BF9A12F4
        // gives ...-3c71bf9a12f4.
        Assert.Equal("00000000-0000-0000-0000-3c71bf9a12f4", Preferences.Get("DEVICE_ID", ""));
        Assert.Equal(Controller, Preferences.Get("DEVICE_NAME", ""));
        Assert.Contains("Choose Device Version |  | PCB0.5V2, PCB2V5, PCB2V6, PCB2V6A, PCB3V1, Cancel", host.Alerts);

        // The version is asked for in the background after the MTU request, so the reply
        // arrives while FirmwareInfo is open.
        await host.TapAsync("Firmware info");
        await host.WaitForPageAsync<FirmwareInfo>();
        Assert.Contains("No firmware info available", host.Texts());
        await host.WaitUntilAsync(() => host.Texts().Contains("PCB2V6 firmware v2.4.1 (2024-11-08)"), 15);
        // A one-element list also proves the version was asked for just once, on the third
        // service's first characteristic.
        Assert.Equal(new[] { "VERSION_NAME" }, await WrittenAsync(Controller, 2, 0));
        // The GATT client opened for the MTU request is closed once the MTU is answered.
        var native = (Android.Bluetooth.BluetoothDevice)Adapter.ConnectedDevices.Single().NativeDevice;
        await host.WaitUntilAsync(() => { lock (native.Gatts) return native.Gatts.Count == 0; });
    }

    /// <summary>
    /// Fills every field of the LoRaWAN gateway page and taps save, without waiting for the
    /// outcome. Callers can then check either the written frame or a validation alert. Only the
    /// connection string differs between callers.
    /// </summary>
    static async Task<HeadlessHost> OpenLoraGatewayAsync(BackendServer server, string connectionString)
    {
        var host = await ScanAsync(server);
        await host.PickAsync("lv", LoraGateway);
        await host.WaitForPageAsync<LorawanCloudGateway>(20);
        await host.WaitUntilAsync(() => host.Alerts.Contains("Info | Device Connected = " + LoraGateway + " | OK"));
        await host.TypeAsync("WifiName", "Home");
        await host.TypeAsync("WifiPassword", "pw1");
        await host.TypeAsync("networkServer", "eu1.example");
        await host.PickAsync("networkPriority", "wifi");
        await host.TypeAsync("ZipPassword", "z9");
        await host.PickAsync("LogLevelPicker", "INFO");
        await host.TypeAsync("connectionString", connectionString);
        await host.TypeAsync("TTN_API_key", "NNSXS.KEY");
        await host.TapAsync("Save Configuration");
        return host;
    }

    [Fact]
    public async Task LoraGatewayGetsTheFrameAcknowledgesItAndIsRestarted()
    {
        const string connection = "HostName=hub1.azure-devices.net;DeviceId=gw1;SharedAccessKey=a2V5";
        await using var server = await BackendServer.StartAsync();
        using var host = await OpenLoraGatewayAsync(server, connection);
        await host.WaitForPageAsync<MainPage>();
        // The frame is "##", then the fields comma-joined in page order (Wi-Fi name, password,
        // network server, priority, zip password, log level, connection string, TTN key), then
        // "##!". "restart" follows as a separate write. The connection string brings ';' and '='
        // but no comma.
        Assert.Equal(new[] { $"##Home,pw1,eu1.example,wifi,z9,INFO,{connection},NNSXS.KEY##!", "restart" },
            await WrittenAsync(LoraGateway, 1, 1));
        Assert.Contains("Configuration | Configuration is successful. | OK", host.Alerts);
        // Only the last started action is checked, so earlier activity starts made during the flow
        // do not matter.
        Assert.Equal("android.settings.BLUETOOTH_SETTINGS", Platform.CurrentActivity.StartedActions.Last());
    }

    [Fact]
    public async Task LoraGatewayRefusesAMalformedConnectionStringAndACommaInAValue()
    {
        await using var server = await BackendServer.StartAsync();
        // This connection string lacks its SharedAccessKey part. The next one has the part, but
        // with '-' and '!', which are outside the base64 alphabet.
        using var host = await OpenLoraGatewayAsync(server, "HostName=hub1.azure-devices.net;DeviceId=gw1");
        await host.WaitUntilAsync(() => host.Alerts.Any(a => a.StartsWith("Validation Error | Invalid Azure IoT Hub connection string format.")));

        await host.TypeAsync("connectionString", "HostName=hub1.azure-devices.net;DeviceId=gw1;SharedAccessKey=not-base64!");
        await host.TapAsync("Save Configuration");
        // Waiting for a count of two makes the second save raise its own alert, rather than the
        // first alert matching again.
        await host.WaitUntilAsync(() => host.Alerts.Count(a => a.StartsWith("Validation Error | Invalid Azure IoT Hub connection string format.")) == 2);

        await host.TypeAsync("connectionString", "HostName=hub1.azure-devices.net;DeviceId=gw1;SharedAccessKey=a2V5");
        // With the connection string now valid, the comma in the Wi-Fi name is what stops the
        // save. The page stays open, and none of the three attempts wrote anything.
        await host.TypeAsync("WifiName", "Home,2");
        await host.TapAsync("Save Configuration");
        await host.WaitUntilAsync(() => host.Alerts.Contains("Validation Error | Commas are not allowed in the values sent to the gateway | OK"));
        Assert.IsType<LorawanCloudGateway>(host.CurrentPage);
        Assert.Empty(await WrittenAsync(LoraGateway, 1, 1));
    }

    /// <summary>The gateway lists the standard Device Information service before its own.</summary>
    [Fact]
    public async Task WifiGatewayGetsSsidAndPasswordButNoComma()
    {
        await using var server = await BackendServer.StartAsync();
        using var host = await ScanAsync(server);
        await host.PickAsync("lv", WifiGateway);
        await host.WaitForPageAsync<gatewayConfigurePage>();
        // The first attempt has a comma in the name and is refused. After the name is corrected,
        // the single write joins name and password with one comma: Home and abc123 give
        // Home,abc123. The one-element list also shows that the refused attempt wrote nothing.
        await host.TypeAsync("username", "Home,2");
        await host.TypeAsync("password", "abc123");
        await host.TapAsync("Configure Gateway");
        await host.WaitUntilAsync(() => host.Alerts.Contains("Configuration | Wi-Fi name and password cannot contain commas | OK"));

        await host.TypeAsync("username", "Home");
        await host.TapAsync("Configure Gateway");
        await host.WaitForPageAsync<MainPage>();
        Assert.Equal(new[] { "Home,abc123" }, await WrittenAsync(WifiGateway, 1, 0));
        Assert.Contains("Success | Data written successfully. | OK", host.Alerts);
    }

    [Fact]
    public async Task ScanStopsWhenLocationIsOff()
    {
        // The variable is process-wide, so the finally block clears it even when an assertion
        // fails; later tests' scans would otherwise also be refused.
        Environment.SetEnvironmentVariable("SOLRETOR_LOCATION", "off");
        try
        {
            Adapter.Reset();
            using var host = await HeadlessHost.StartAsync();
            await host.TapAsync("Bluetooth");
            await host.WaitForPageAsync<BluetoothPage>();
            await host.TapAsync("Scan for available devices");
            await host.WaitUntilAsync(() => host.Alerts.Contains("Status | Location services are disabled. Please enable them to proceed. | OK"));
            Assert.DoesNotContain(host.Texts(), t => t.StartsWith(Controller));
        }
        finally
        {
            Environment.SetEnvironmentVariable("SOLRETOR_LOCATION", null);
        }
    }

    [Fact]
    public async Task MonitorAndBluetoothPageReportTheConnectionTheDashboardReads()
    {
        Adapter.Reset();
        using var host = await HeadlessHost.StartAsync();
        await host.TapAsync("Bluetooth");
        await host.WaitForPageAsync<BluetoothPage>();
        // Waiting for Bluetooth on and no connection first makes the later true reading come only
        // from the connection that follows.
        await host.WaitUntilAsync(() => BluetoothStatusManager.IsBluetoothOn && !MainPage.BluetoothManager.GetInstance().IsBTconnected);
        // The controller is connected straight through the adapter, not through the page, so the
        // flag turning true shows that the app follows connections it did not start itself.
        var device = await Adapter.ConnectToKnownDeviceAsync(Guid.Parse("00000000-0000-0000-0000-3c71bf9a12f4"));
        await host.WaitUntilAsync(() => MainPage.BluetoothManager.GetInstance().IsBTconnected);

        // One of two connected devices drops: one still is.
        await Adapter.DisconnectDeviceAsync(await Adapter.ConnectToKnownDeviceAsync(Guid.Parse("00000000-0000-0000-0000-a842e35c901d")));
        Assert.True(MainPage.BluetoothManager.GetInstance().IsBTconnected);
        await Adapter.DisconnectDeviceAsync(device);
        await host.WaitUntilAsync(() => !MainPage.BluetoothManager.GetInstance().IsBTconnected);
    }
}
