/*
 * Scans for named Bluetooth LE devices, lists them, and connects to the one the user picks,
 * retrying up to three times. After connecting, it stores the device's id and name in Preferences
 * and opens a page chosen from the advertised name. For devices that are not gateways, a
 * background task then asks for an MTU and reads a firmware version string, which it publishes
 * through WeakReferenceMessenger. A 2 s timer and the adapter's connect and disconnect events push
 * the Bluetooth-on and device-connected flags to BluetoothStatusManager. Dispose stops that timer
 * and detaches the adapter handlers the page attached.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using SolreTor.View;
using Plugin.BLE;
using Plugin.BLE.Abstractions;
using Plugin.BLE.Abstractions.Contracts;
using Plugin.BLE.Abstractions.Exceptions;
using Microsoft.Maui.ApplicationModel;
using CommunityToolkit.Maui.Views;
using System.Timers;
using System.Threading.Tasks;
using Shiny.BluetoothLE;
using System.Threading;
using System.Text.RegularExpressions;
using Microsoft.Extensions.Logging;
using CommunityToolkit.Mvvm.Messaging;

namespace SolreTor.View;

public partial class BluetoothPage : ContentPage, IDisposable
{

    /// <summary>
    /// Set here and set again in the constructor to the same CrossBluetoothLE.Current instance, so
    /// ble.Adapter and _adapter refer to one adapter.
    /// </summary>
    IBluetoothLE ble = CrossBluetoothLE.Current;
    IAdapter _adapter;

    string check = "B";



    ObservableCollection<IDevice> deviceList;
    private IDevice device;
    /// <summary>
    /// Read once when the page is built and empty if no value is stored; used only in log lines.
    /// </summary>
    string phone_uniqueId = (Microsoft.Maui.Storage.Preferences.Get("UniqueIdKey", string.Empty));
    /// <summary>
    /// Guards Scan_Clicked against a second tap while a scan call is in progress; the finally block
    /// there clears it on every exit path.
    /// </summary>
    private bool isScanning = false;
    private readonly ILogger<BluetoothPage> logger;
    private bool disposed = false;
    private System.Timers.Timer _bluetoothStateTimer;
    public BluetoothPage()
    {
        InitializeComponent();
        NavigationPage.SetHasBackButton(this, true);
        ble = CrossBluetoothLE.Current;
        // Every log call below goes through this logger, so the service must be registered or the
        // next line throws.
        logger = ServiceHelper.GetService<ILogger<BluetoothPage>>();
        logger.LogInformation("Bluetooth Page Called");
        _adapter = CrossBluetoothLE.Current.Adapter;
        deviceList = new ObservableCollection<IDevice>();
        // The list view shows deviceList directly, so rows added by OnDeviceDiscovered appear
        // without further binding work.
        lv.ItemsSource = deviceList;
        
        // Subscribe to Bluetooth state changes
        _adapter.DeviceDisconnected += OnDeviceDisconnected;
        // These handlers stay attached until Dispose detaches them.
        _adapter.DeviceConnected += OnDeviceConnected;
        
        // Start monitoring Bluetooth state
        StartBluetoothStateMonitoring();
    }

  

    private async void Home_Clicked(object sender, EventArgs e)
    {
        await Navigation.PopToRootAsync();
    }



    /// <summary>
    /// Set by the background task in lv_ItemSelected after a connection: the device's service list
    /// and its last service.
    /// </summary>
    IReadOnlyList<IService> Services;
    IService Service;

    private async void Scan_Clicked(object sender, EventArgs e)
    {
        // A fresh GUID per tap that ties this scan's log line and any error popup together.
        var operation_id = Guid.NewGuid().ToString();
        if (isScanning)
        {
            await DisplayAlert("Notice", "Scan already in progress", "OK");
            return;
        }

        try
        {
            if (_adapter.ConnectedDevices.Count > 0)
            {
                Console.WriteLine($"devices==={_adapter.ConnectedDevices.Count}");
            }
            isScanning = true;
            // The button is disabled and relabelled before any awaits, and finally restores both
            // whatever happens below.
            scanButton.IsEnabled = false;
            scanButton.Text = "Scanning...";

            var status = await Permissions.CheckStatusAsync<Permissions.LocationWhenInUse>();
            if (status != PermissionStatus.Granted)
            {
                status = await Permissions.RequestAsync<Permissions.LocationWhenInUse>();
            }

            var bluetoothState = ble.State;


            // With Bluetooth off the user is alerted, Android's enable-Bluetooth request screen is
            // launched, and the scan is skipped; the user must tap Scan again afterwards.
            if (bluetoothState == BluetoothState.Off)
            {
                await DisplayAlert("Status", $"Please Turn On Your Bluetooth", "OK");
                // Request user to turn on Bluetooth
                var request = new Android.Content.Intent(Android.Bluetooth.BluetoothAdapter.ActionRequestEnable);
                Microsoft.Maui.ApplicationModel.Platform.CurrentActivity.StartActivity(request);
                return;
            }
            var locationRequest = new GeolocationRequest(GeolocationAccuracy.Medium, TimeSpan.FromSeconds(10));

            // Waits up to 10 s for a fix at medium accuracy; a null result stops the scan with an
            // alert.
            var location = await Geolocation.GetLocationAsync(locationRequest);


            if (location == null)
            {
                await DisplayAlert("Status", "Location services are disabled. Please enable them to proceed.", "OK");
                return;
            }

            // Each scan starts with an empty list, so rows from an earlier scan do not remain.
            deviceList.Clear();

            // Subscribe to the device discovered event once, however often the user scans.
            // Unnamed devices and ones already listed are skipped, so repeat advertisements do
            // not duplicate rows.
            _adapter.DeviceDiscovered -= OnDeviceDiscovered;
            _adapter.DeviceDiscovered += OnDeviceDiscovered;

            // Scanning starts only when the adapter is not already scanning, so a scan started
            // elsewhere is reused instead of started twice.
            if (ble.Adapter.IsScanning==false)
            {
                // Start scanning for devices          
                await _adapter.StartScanningForDevicesAsync(); // You can add filters here if needed
            }

            // Logs managed heap size together with the phone id and operation id for later
            // matching against error reports.
            var initialBytesAllocated = GC.GetTotalMemory(false);
            logger.LogInformation($"Total memory allocated now: {initialBytesAllocated} bytes,\nPhone Unique ID: {phone_uniqueId},\nOperation ID:{operation_id}");



        }
        catch (Exception ex)
        {
            HandleError(operation_id, ex);
        }
        finally
        {
            isScanning = false;
            scanButton.IsEnabled = true;
            scanButton.Text = "Scan for available devices";
        }


    }

    /// <summary>
    /// Returns true when a location fix is obtained; returns false after showing a popup when the
    /// fix is null, or after HandleError when the lookup throws.
    /// </summary>
    public async Task<bool> CheckLocationStatusAsync()
    {
        var operation_id = Guid.NewGuid().ToString();
        try
        {
            var locationRequest = new GeolocationRequest(accuracy: GeolocationAccuracy.Default);

            // Check if location services are enabled
            var location = await Geolocation.GetLocationAsync(locationRequest);

            if (location == null)
            {
                var popup = new CustomPopup("Location is disabled", false);
                Application.Current.MainPage.ShowPopupAsync(popup);
                var bytesAllocated = GC.GetTotalMemory(false);
                logger.LogInformation($"Total memory allocated now: {bytesAllocated} bytes,\nPhone Unique ID: {phone_uniqueId},\nOperation ID:{operation_id}");
                return false;
            }

            return true;
        }
        catch (Exception ex)
        {
            HandleError(operation_id, ex);
            return false;
        }

    }

    /// <summary>
    /// Shows the raw BluetoothState name first, then a second alert only when the state is Off.
    /// </summary>
    private async void Status_Clicked(object sender, EventArgs e)
    {
        var bluetoothState = ble.State;
        await DisplayAlert("Notice3", bluetoothState.ToString(), "OK !");
        if (bluetoothState == BluetoothState.Off)
        {

            await DisplayAlert("Notice", "Your Bluetooth is off ! Turn it on !", "Ok!");
        }
    }

    /// <summary>
    /// Connects to the tapped device, retrying up to maxRetries times with retryInterval between
    /// failed attempts, and clears the selection on every path that ends the handler after an error
    /// or cancel.
    /// </summary>
    private async void lv_ItemSelected(object sender, SelectedItemChangedEventArgs e)
    {
        string operation_id = Guid.NewGuid().ToString();
        // Setting SelectedItem to null below raises this event again; this check makes that second
        // call do nothing.
        if (lv.SelectedItem == null) return;

        var device = lv.SelectedItem as IDevice;
        if (device == null) return;

        var advertisingName = device.Name ?? string.Empty;
        // Gateways must be named "gateway-" plus exactly 16 hex digits; for example, "gateway-"
        // followed by 16 hex characters matches, while "gateway-1" does not and falls into the
        // non-gateway path.
        var isGateway = Regex.IsMatch(advertisingName, @"^gateway-[0-9A-Fa-f]{16}$");

        int maxRetries = 3;
        int retryInterval = 5000; // 5 seconds
        var attempt = 1;

        while (attempt <= maxRetries)
        {
            try
            {
           
                // Scanning is stopped before every attempt, including retries.
                await _adapter.StopScanningForDevicesAsync();

                // Only ask for PCB version if it's not a gateway
                if (!isGateway && !advertisingName.Contains("gateway", StringComparison.OrdinalIgnoreCase))
                {
                    var selection = await DisplayActionSheet("Choose Device Version", "Cancel", null, "PCB0.5V2", "PCB2V5", "PCB2V6", "PCB2V6A", "PCB3V1");
                    if (selection == "Cancel" || string.IsNullOrEmpty(selection))
                    {
                        // Clearing the selection lets the same row be tapped again after a cancel.
                        lv.SelectedItem = null;
                        return;
                    }
                    Microsoft.Maui.Storage.Preferences.Set("versionChoice", selection); 
                }

                Task connectionTask;

                if (isGateway)
                {
                    // An existing connection to a gateway is dropped and given 2 s before
                    // reconnecting, so every attempt starts from a disconnected link.
                    if (device.State == DeviceState.Connected)
                    {
                        logger.LogInformation("Device already connected, disconnecting first to reset encryption...");
                        await _adapter.DisconnectDeviceAsync(device);
                        await Task.Delay(2000);
                    }

                    var connectParameters = new ConnectParameters(
                        autoConnect: false,
                        forceBleTransport: true
                        
                    );

                    logger.LogInformation($"Attempting encrypted connection to {advertisingName}, attempt {attempt}");
                    connectionTask = _adapter.ConnectToDeviceAsync(device, connectParameters);
                    
                    // Wait for connection with timeout
                    var timeoutTask = Task.Delay(60000);
                    // WhenAny returns whichever finishes first; if the 60 s delay wins, the
                    // attempt fails with a TimeoutException and goes to the retry logic.
                    if (await Task.WhenAny(connectionTask, timeoutTask) != connectionTask)
                    {
                        throw new TimeoutException($"Gateway connection attempt {attempt} timed out");
                    }

                    // Awaiting the finished task rethrows any connection error so the catch below
                    // can classify it.
                    await connectionTask;

                    // Force a short delay to allow for encryption negotiation
                    await Task.Delay(5000);

                    // Verify the gateway is still connected
                    if (device.State != DeviceState.Connected)
                    {
                        // A gateway that drops during the 5 s wait counts as a failed attempt and
                        // is retried.
                        throw new Exception("Gateway disconnected during encryption setup");
                    }
                }
                else
                {
                    connectionTask = _adapter.ConnectToDeviceAsync(device);
                    // Non-gateway devices get a shorter 30 s limit, applied in the same WhenAny
                    // way as for gateways.
                    var timeoutTask = Task.Delay(30000);
                    if (await Task.WhenAny(connectionTask, timeoutTask) != connectionTask)
                    {
                        throw new TimeoutException($"Connection attempt {attempt} timed out");
                    }
                    await connectionTask;
                }

                // Store device info
                Microsoft.Maui.Storage.Preferences.Set("DEVICE_ID", device.Id.ToString());
                // The stored name is the advertised name, or empty when the device advertised
                // none.
                Microsoft.Maui.Storage.Preferences.Set("DEVICE_NAME", advertisingName);

                await DisplayAlert("Bluetooth Connection", $"Connected Successfully to " + advertisingName, "OK");
                // Check version match only for non-gateway devices with standard naming
                if (!isGateway)
                {
                    var versionChoice = Microsoft.Maui.Storage.Preferences.Get("versionChoice", string.Empty);
                    // Takes the text before the first hyphen: "PCB2V6-01" gives "PCB2V6", and a
                    // name without a hyphen gives the whole name.
                    var advertisedVersion = advertisingName.Split('-')[0];
                    // The warning appears only when the names differ and the name has no hyphen:
                    // name "PCB3V1" with choice "PCB2V5" shows it, while "PCB3V1-7" never does.
                    if (!string.Equals(advertisedVersion, versionChoice, StringComparison.OrdinalIgnoreCase) && !advertisingName.Contains('-'))
                    {
                        await DisplayAlert("Warning", $"The selected version ({versionChoice}) does not match the device version ({advertisedVersion}).", "OK");
                    }
                }

                // Navigate to appropriate page
                if (isGateway)
                {
                    await Navigation.PushAsync(new LorawanCloudGateway());
                    return;
                }
                else
                {
                    // Non-gateway names reach here; one like "gateway-1", which fails the regex
                    // but has the exact lowercase prefix "gateway", opens gatewayConfigurePage
                    // instead of MainPage.
                    var expectedPrefix = advertisingName.Split('-')[0];
                    if (!string.IsNullOrEmpty(advertisingName) && advertisingName.Contains('-'))
                    {
                        if ("gateway"==expectedPrefix)
                        {
                            await Navigation.PushAsync(new SolreTor.View.gatewayConfigurePage());
                            return;
                        }
                    }
                        // MainPage is pushed only while this page is still on the navigation
                        // stack.
                        if (Navigation.NavigationStack.Contains(this))
                        {       
                            await Navigation.PushAsync(new MainPage());
                        }
                }


                // Only non-gateway devices get the MTU request and firmware read; this runs after
                // navigation has already been started.
                if (!isGateway)
                {
                    //Fire and forget approach is best for mtu request

                    _ = Task.Run(async () =>
                    {
                        try
                        {
                            await RequestMtuAsync(device, 500);
                            Services = await device.GetServicesAsync();
                            // Uses the last service the device reports and, below, that service's
                            // last characteristic for the command exchange.
                            Service = await device.GetServiceAsync(Services[Services.Count - 1].Id);
                            IReadOnlyList<ICharacteristic> characteristics = await Service.GetCharacteristicsAsync();

                            var read_charecter = await Service.GetCharacteristicAsync(characteristics[characteristics.Count - 1].Id);
                            // The old firmware string is removed first, so a failed read below
                            // leaves no stale value behind.
                            Microsoft.Maui.Storage.Preferences.Remove("firmwareinfo");

                            string command_new = "VERSION_NAME";
                            // The command is sent as plain ASCII bytes, and the reply is decoded
                            // as ASCII too.
                            byte[] data2 = System.Text.Encoding.ASCII.GetBytes(command_new);

                            // Write the command
                            await read_charecter.WriteAsync(data2);

                            // Read the response
                            var result = await read_charecter.ReadAsync();
                            var buffer = result.Item1; // Access the byte array

                            if (buffer != null && buffer.Length > 0)
                            {
                                var responseText = System.Text.Encoding.ASCII.GetString(buffer);

                                Preferences.Set("firmwareinfo", responseText);
                                // Subscribers get the new firmware text on the UI thread through
                                // the dispatcher.
                                Dispatcher.Dispatch(() => WeakReferenceMessenger.Default.Send(new SolreTor.Model.FirmwareUpdatedMessage { FirmwareInfo = responseText }));
                            }
                        }
                        catch (Exception bgEx)
                        {
                            // Any failure in the background chain is only logged; the connection
                            // and navigation above are not affected.
                            logger.LogError("MTU request failed: " + bgEx.Message);
                        }
                    });
                }


               



                // Log memory usage
                var finalBytesAllocated = GC.GetTotalMemory(false);
                // Reached only after a successful connection and navigation to MainPage, or when
                // no page was pushed.
                logger.LogInformation($"Total memory allocated now: {finalBytesAllocated} bytes,\nPhone Unique ID: {phone_uniqueId},\nOperation ID: {operation_id}");
                return;

            }
            catch (Exception ex)
            {
                // Handle connection failures with retry logic
                if (isGateway && (ex.Message.Contains("InsufficientEncryption") 
                    || ex.Message.Contains("Authentication") || ex.Message.Contains("Security")) && attempt < maxRetries)
                {
                    // Gateway errors whose message mentions encryption, authentication or security
                    // are retried quietly: logged, disconnected if still connected, then 5 s of
                    // delay, with no alert.
                    logger.LogWarning($"Encryption error on gateway attempt {attempt}, retrying...");
                    // Force disconnect before retrying
                    if (device.State == DeviceState.Connected)
                    {
                        await _adapter.DisconnectDeviceAsync(device);
                    }
                    await Task.Delay(retryInterval);
                }
                else if (attempt < maxRetries)
                {
                    // Other failures with attempts left show an alert on each retry; with
                    // maxRetries 3, attempts 1 and 2 alert here and attempt 3 goes to HandleError.
                    await DisplayAlert("Alert", $"Connection attempt {attempt} failed. Retrying...", "OK");
                    await Task.Delay(retryInterval);
                }
                else
                {
                    HandleError(operation_id, ex);
                    lv.SelectedItem = null;
                    return;
                }
            }
            attempt++;
        }
        lv.SelectedItem = null;
    }

    /// <summary>
    /// Calls the Android BluetoothDevice's removeBond method through Java reflection and writes
    /// whether it returned true; any exception is only written to the console.
    /// </summary>
    public void RemoveBond(Android.Bluetooth.BluetoothDevice device)
    {
        try
        {
            var method = device.Class.GetMethod("removeBond");
            var result = method.Invoke(device);
            Console.WriteLine(result != null && (bool)result ? "Successfully unpaired device: " + device.Name : "Failed to unpair device: " + device.Name);
        }
        catch (Exception ex)
        {
            Console.WriteLine("Error unpairing device " + device.Name + ": " + ex.Message);
        }
    }

    /// <summary>
    /// Finds the GATT-connected device whose address matches the given one; when none matches,
    /// nothing is done.
    /// </summary>
    public void ForceDisconnect(Android.Bluetooth.BluetoothDevice device)
    {
        try
        {
            // Get connected device from the provided address
            var connectedDevice = ((Android.Bluetooth.BluetoothManager)Android.App.Application.Context
                .GetSystemService(Android.Content.Context.BluetoothService))
                .GetConnectedDevices(Android.Bluetooth.ProfileType.Gatt)
                .FirstOrDefault(d => d.Address == device.Address);

            if (connectedDevice != null)
            {
                // Use reflection to call the hidden disconnect method
                var disconnectMethod = connectedDevice.Class.GetDeclaredMethod("disconnect");
                // The method has to be made accessible before Invoke because it is not public.
                disconnectMethod.Accessible = true;
                disconnectMethod.Invoke(connectedDevice);
            }
        }
        catch (Exception ex)
        {
            Console.WriteLine("Error forcefully disconnecting: " + ex.Message);
        }

    }

    private async void ImageButton_Clicked(object sender, EventArgs e)
    {
        // Navigate back to the root of the navigation stack
        await Navigation.PopToRootAsync();
    }







    /// <summary>
    /// Opens its own GATT connection with autoConnect true and waits 5 s before asking for the MTU.
    /// RequestMtu returning true means only that the request was queued, and the outcome arrives
    /// through the callback, which closes that connection; a request that is not queued closes it
    /// here.
    /// </summary>
    private async Task RequestMtuAsync(IDevice device, int mtuSize)
    {
        try
        {
                // Perform the MTU request in background

                var androidConfig = new AndroidConnectionConfig(true, Android.Bluetooth.GattConnectionPriority.Balanced);

                // Null when the plugin device does not wrap an Android BluetoothDevice; the null
                // case only writes to the console.
                var nativeDevice = device.NativeDevice as Android.Bluetooth.BluetoothDevice;

            if (nativeDevice != null)
            {
                // The true argument is autoConnect for this separate GATT link, which is
                // independent of the plugin's own connection.
                var gatt = nativeDevice
               .ConnectGatt(Android.App.Application.Context, true, new CustomGattCallback());

            await Task.Delay(5000);

            if (gatt != null)
                {


                    bool isMtuRequested = gatt.RequestMtu(mtuSize);
                    if (isMtuRequested)
                    {
                        Console.WriteLine($"MTU request sent for size: {mtuSize}");
                    }
                    else
                    {
                        Console.WriteLine($"Failed to request MTU.{isMtuRequested}");
                        gatt.Close();
                    }
                }
                else
                {
                    Console.WriteLine("Failed to obtain Gatt object for MTU request.");
                }
            }
            else
            {
                Console.WriteLine("Native device is null, unable to connect.");
            }
        }
        catch (Exception ex)
        {
            // Errors here reach the user as an alert, not the logger.
            await DisplayAlert("Error", $"Failed to request MTU: {ex.Message}", "OK");
        }


    }

    /// <summary>
    /// Runs one check at once so listeners get a state before the first 2 s tick.
    /// </summary>
    private void StartBluetoothStateMonitoring()
    {
        // Check immediately
        CheckBluetoothState();
        
        _bluetoothStateTimer = new System.Timers.Timer(2000); // Check every 2 seconds
        // Elapsed fires on a thread pool thread, so CheckBluetoothState and the status
        // notifications run off the UI thread.
        _bluetoothStateTimer.Elapsed += (sender, e) => CheckBluetoothState();
        _bluetoothStateTimer.Start();
    }

    private void CheckBluetoothState()
    {
        try
        {
            var isBluetoothOn = ble.State == BluetoothState.On;
            // Counts every device the adapter reports as connected, not only the one chosen on
            // this page.
            var isConnected = _adapter.ConnectedDevices.Count > 0;
            
            // Simply notify all listeners of the current state
            BluetoothStatusManager.NotifyBluetoothStateChanged(isBluetoothOn);
            BluetoothStatusManager.NotifyDeviceConnectionChanged(isConnected);
        }
        catch (Exception ex)
        {
            // The null-conditional guards against a check running before the logger is set.
            logger?.LogError($"Error checking Bluetooth state: {ex.Message}");
        }
    }

    private void OnDeviceConnected(object sender, Plugin.BLE.Abstractions.EventArgs.DeviceEventArgs e)
    {
        // Notify immediately that a device is connected
        BluetoothStatusManager.NotifyDeviceConnectionChanged(true);
    }

    /// <summary>
    /// Skips unnamed devices and devices already in the list, so repeat advertisements add no
    /// duplicate rows.
    /// </summary>
    private void OnDeviceDiscovered(object sender, Plugin.BLE.Abstractions.EventArgs.DeviceEventArgs e)
    {
        if (!deviceList.Contains(e.Device) && e.Device.Name != null)
        {
            deviceList.Add(e.Device);
        }
    }

    private void OnDeviceDisconnected(object sender, Plugin.BLE.Abstractions.EventArgs.DeviceEventArgs e)
    {
        // Let the timer handle the updates since we can't guarantee adapter state here
        BluetoothStatusManager.NotifyDeviceConnectionChanged(_adapter.ConnectedDevices.Count > 0);
    }

    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }

    /// <summary>
    /// Managed cleanup runs only when called from Dispose; the disposed flag makes later calls do
    /// nothing.
    /// </summary>
    protected virtual void Dispose(bool disposing)
    {
        if (!disposed)
        {
            if (disposing)
            {
                // Stopping the timer first ends the 2 s checks before the adapter handlers are
                // detached.
                _bluetoothStateTimer?.Stop();
                _bluetoothStateTimer?.Dispose();
                
                // Unsubscribe from events
                if (_adapter != null)
                {
                    _adapter.DeviceDiscovered -= OnDeviceDiscovered;
                    _adapter.DeviceDisconnected -= OnDeviceDisconnected;
                    _adapter.DeviceConnected -= OnDeviceConnected;
                }
            }

            disposed = true;
        }
    }

    /// <summary>
    /// Logs the message with the operation id and shows the same two values in an error popup.
    /// </summary>
    private void HandleError(string operationId, Exception ex)
    {
        logger.LogError($"Operation ID: {operationId}, Error: {ex.Message}");
        var popup = new CustomPopup($"Error: {ex.Message}\nOperation ID: {operationId}", true);
        Application.Current.MainPage.ShowPopupAsync(popup);
    }

    // Ensure cleanup
    ~BluetoothPage()
    {
        // The finalizer passes false, so it only sets the disposed flag and leaves the timer and
        // event handlers alone.
        Dispose(false);
    }
}
