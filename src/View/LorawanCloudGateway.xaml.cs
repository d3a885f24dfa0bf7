/*
 * Drives a page that collects Wi-Fi, network server, priority, ZIP password, log level, IoT Hub
 * connection string and TTN API key values, then writes them to a Bluetooth LE gateway as one
 * comma-separated text frame. The constructor sets up tap-to-pick lists over saved values. It then
 * starts loading those values from storage and starts Init, which checks the stored user and
 * reconnects to the device whose ID is kept in Preferences. PK_send validates the inputs, finds a
 * fixed service and characteristic on that device, and writes the frame after the user confirms
 * it. It then saves the entered values, reads an acknowledgment, and on "success" sends a restart
 * command.
 */
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Plugin.BLE;
using Plugin.BLE.Abstractions.Contracts;
using CommunityToolkit.Maui.Views;
using System.Text.Json;
using System.Collections.ObjectModel;
using System.Threading.Tasks;

namespace SolreTor.View;

public partial class LorawanCloudGateway : ContentPage
{

    private IAdapter _adapter; // Bluetooth adapter
    /// <summary>
    /// Init fills this by reconnecting to the stored device ID, and PK_send reads services from it,
    /// so a send needs Init to have connected first; a null here ends in PK_send's "Data Not
    /// Copied" popup.
    /// </summary>
    private IDevice _device; // The connected device
    private IService _service;
    /// <summary>
    /// _services holds the full service list from the last PK_send, and _service holds the matching
    /// service fetched again by its ID.
    /// </summary>
    private IReadOnlyList<IService> _services;
    private IService Service;
    private bool _isDeviceConnected;
    private readonly Microsoft.Extensions.Logging.ILogger<LorawanCloudGateway> logger;
    
    // Storage for previously used values
    private ObservableCollection<WifiCredential> _savedWifiCredentials;
    /// <summary>
    /// Each list backs the action sheet shown when its entry is tapped; SaveValues appends to these
    /// lists, and the constants below name their storage keys.
    /// </summary>
    private ObservableCollection<string> _savedNetworkServers;
    private ObservableCollection<string> _savedConnectionStrings;
    private ObservableCollection<string> _savedTTNApiKeys;

    private string check = "B";

    // Store key-value pairs for Wi-Fi credentials
    public class WifiCredential
    {
        public string Name { get; set; }
        public string Password { get; set; }

        /// <summary>
        /// With this single public constructor, System.Text.Json binds the constructor parameters
        /// to the JSON properties by name when reading the saved credential list.
        /// </summary>
        public WifiCredential(string name, string password)
        {
            Name = name;
            Password = password;
        }
    }

    // Preferences keys
    private const string PREF_WIFI_CREDENTIALS = "saved_wifi_credentials";
    /// <summary>
    /// Network servers are kept in plain Preferences; the other three keys go through the
    /// secure-storage helpers below.
    /// </summary>
    private const string PREF_NETWORK_SERVERS = "saved_network_servers";
    private const string PREF_CONNECTION_STRINGS = "saved_connection_strings";
    private const string PREF_TTN_API_KEYS = "saved_ttn_api_keys";

    public LorawanCloudGateway()
    {
        // The order matters: the collections are created before SetupEntryTapEvents, whose
        // handlers capture these exact instances, so values that LoadSavedValues adds later still
        // appear in the pickers.
        _adapter = CrossBluetoothLE.Current.Adapter;
        logger =  ServiceHelper.GetService<Microsoft.Extensions.Logging.ILogger<LorawanCloudGateway>>();
        InitializeComponent();

        // Initialize collections
        _savedWifiCredentials = new ObservableCollection<WifiCredential>();
        _savedNetworkServers = new ObservableCollection<string>();
        _savedConnectionStrings = new ObservableCollection<string>();
        _savedTTNApiKeys = new ObservableCollection<string>();

        BindingContext = this;
        NavigationPage.SetHasNavigationBar(this, true);
        UpdateConnectedDeviceLabel();

        // Set up tap recognizers for the entries to show previously used values
        SetupEntryTapEvents();

        // Load saved values from storage
        LoadSavedValues();

        // LoadSavedValues and Init are async void, so the constructor returns before storage
        // loading or the Bluetooth connection finishes, and the log line below can come before
        // either result.
        Init();

        logger.LogInformation("Gateway ConfigurePage Called");
    }

    private void UpdateConnectedDeviceLabel()
    {
        // The label reflects only the name stored under DEVICE_NAME; it does not ask the adapter,
        // so it shows a device name even when no BLE link is currently up.
        string deviceName = Preferences.Get("DEVICE_NAME", string.Empty);
        if (!string.IsNullOrEmpty(deviceName))
        {
            ConnectedDeviceLabel.Text = $"Connected to: {deviceName}";
        }
        else
        {
            ConnectedDeviceLabel.Text = "Not connected to any device";
        }
    }

    private void SetupEntryTapEvents()
    {
        // For WifiName entry - show wifi credentials including passwords
        var wifiNameTapGesture = new TapGestureRecognizer();
        // Only names go into the action sheet; the password is looked up afterwards by the chosen
        // name, and AddOrUpdateWifiCredential keeps names unique, so one match is expected.
        wifiNameTapGesture.Tapped += async (s, e) =>
        {
            if (_savedWifiCredentials.Count > 0)
            {
                // Create display list with just the names for action sheet
                var wifiNames = new List<string>();
                foreach (var cred in _savedWifiCredentials)
                {
                    wifiNames.Add(cred.Name);
                }

                string selection = await DisplayActionSheet("Select Previously Used Wi-Fi", "Cancel", null, wifiNames.ToArray());
                // DisplayActionSheet returns null when dismissed and the cancel text when Cancel
                // is tapped; both leave the entries unchanged.
                if (selection != null && selection != "Cancel")
                {
                    WifiName.Text = selection;

                    // Find and set the corresponding password
                    var selectedCred = _savedWifiCredentials.FirstOrDefault(c => c.Name == selection);
                    if (selectedCred != null)
                    {
                        WifiPassword.Text = selectedCred.Password;
                    }
                }
            }
        };
        WifiName.GestureRecognizers.Add(wifiNameTapGesture);

        // For network server entry
        AddTapGestureToEntry(networkServer, _savedNetworkServers);

        // For connection string entry
        AddTapGestureToEntry(connectionString, _savedConnectionStrings);

        // For TTN API key entry
        AddTapGestureToEntry(TTN_API_key, _savedTTNApiKeys);
    }

    /// <summary>
    /// The collection is captured by reference, so the sheet lists whatever it holds at tap time,
    /// and a tap does nothing while it is empty.
    /// </summary>
    private void AddTapGestureToEntry(Entry entry, ObservableCollection<string> savedValues)
    {
        var tapGesture = new TapGestureRecognizer();
        tapGesture.Tapped += async (s, e) =>
        {
            if (savedValues.Count > 0)
            {
                string selection = await DisplayActionSheet("Select Previously Used Value", "Cancel", null, savedValues.ToArray());
                if (selection != null && selection != "Cancel")
                {
                    entry.Text = selection;
                }
            }
        };
        entry.GestureRecognizers.Add(tapGesture);
    }

    /// <summary>
    /// Reads from SecureStorage first. When that is empty it falls back to Preferences under the
    /// same key, and a value found there is moved into SecureStorage and deleted from Preferences,
    /// so later reads come from secure storage. Returns an empty string when neither store has a
    /// value.
    /// </summary>
    private static async Task<string> ReadStoredSecretAsync(string key)
    {
        string value = await SecureStorage.Default.GetAsync(key);
        if (string.IsNullOrEmpty(value))
        {
            value = Preferences.Get(key, string.Empty);
            if (!string.IsNullOrEmpty(value))
            {
                await SecureStorage.Default.SetAsync(key, value);
                Preferences.Remove(key);
            }
        }
        return value ?? string.Empty;
    }

    /// <summary>
    /// Writes to SecureStorage and clears any copy under the same key in Preferences, matching the
    /// move done on read.
    /// </summary>
    private static async Task WriteStoredSecretAsync(string key, string value)
    {
        await SecureStorage.Default.SetAsync(key, value);
        Preferences.Remove(key);
    }

    /// <summary>
    /// Rebuilds the four in-memory lists from their stored JSON arrays, and a missing or empty
    /// value skips that list. Any failure, such as bad JSON or a storage error, is logged and stops
    /// loading, so the lists after the failing one stay empty.
    /// </summary>
    private async void LoadSavedValues()
    {
        try
        {
            // Load saved Wi-Fi credentials
            string wifiCredentialsJson = await ReadStoredSecretAsync(PREF_WIFI_CREDENTIALS);
            if (!string.IsNullOrEmpty(wifiCredentialsJson))
            {
                // Expects an array of objects named as the C# properties, e.g.
                // [{"Name":"Home","Password":"pw"}] becomes one credential.
                var credentials = JsonSerializer.Deserialize<List<WifiCredential>>(wifiCredentialsJson);
                foreach (var cred in credentials)
                {
                    _savedWifiCredentials.Add(cred);
                }
            }

            // Load saved network servers
            string networkServersJson = Preferences.Get(PREF_NETWORK_SERVERS, string.Empty);
            if (!string.IsNullOrEmpty(networkServersJson))
            {
                var servers = JsonSerializer.Deserialize<List<string>>(networkServersJson);
                foreach (var server in servers)
                {
                    _savedNetworkServers.Add(server);
                }
            }

            // Load saved connection strings
            string connectionStringsJson = await ReadStoredSecretAsync(PREF_CONNECTION_STRINGS);
            if (!string.IsNullOrEmpty(connectionStringsJson))
            {
                var connStrings = JsonSerializer.Deserialize<List<string>>(connectionStringsJson);
                foreach (var connString in connStrings)
                {
                    _savedConnectionStrings.Add(connString);
                }
            }

            // Load saved TTN API keys
            string ttnApiKeysJson = await ReadStoredSecretAsync(PREF_TTN_API_KEYS);
            if (!string.IsNullOrEmpty(ttnApiKeysJson))
            {
                var apiKeys = JsonSerializer.Deserialize<List<string>>(ttnApiKeysJson);
                foreach (var apiKey in apiKeys)
                {
                    _savedTTNApiKeys.Add(apiKey);
                }
            }

            logger.LogInformation("Loaded saved values successfully");
        }
        catch (Exception ex)
        {
            logger.LogError($"Error loading saved values: {ex.Message}");
        }
    }

    /// <summary>
    /// Merges the current form values into the lists, then rewrites all four stored JSON arrays. It
    /// is async void and PK_send does not await it, so these writes run alongside the
    /// acknowledgment read, and errors are only logged.
    /// </summary>
    private async void SaveValues()
    {
        try
        {
            // Save Wi-Fi credentials (name-password pairs)
            if (!string.IsNullOrEmpty(WifiName.Text) && !string.IsNullOrEmpty(WifiPassword.Text))
            {
                // AddOrUpdateWifiCredential repeats this empty check, so only complete
                // name/password pairs are ever stored.
                AddOrUpdateWifiCredential(WifiName.Text, WifiPassword.Text);
            }

            // Save other values if not empty
            AddUniqueValueToList(networkServer.Text, _savedNetworkServers);
            AddUniqueValueToList(connectionString.Text, _savedConnectionStrings);
            AddUniqueValueToList(TTN_API_key.Text, _savedTTNApiKeys);

            // Save as JSON; credentials and keys go to secure storage
            await WriteStoredSecretAsync(PREF_WIFI_CREDENTIALS, JsonSerializer.Serialize(_savedWifiCredentials.ToList()));
            Preferences.Set(PREF_NETWORK_SERVERS, JsonSerializer.Serialize(_savedNetworkServers.ToList()));
            await WriteStoredSecretAsync(PREF_CONNECTION_STRINGS, JsonSerializer.Serialize(_savedConnectionStrings.ToList()));
            await WriteStoredSecretAsync(PREF_TTN_API_KEYS, JsonSerializer.Serialize(_savedTTNApiKeys.ToList()));

            logger.LogInformation("Saved values successfully");
        }
        catch (Exception ex)
        {
            logger.LogError($"Error saving values: {ex.Message}");
        }
    }

    /// <summary>
    /// Names are matched exactly, case-sensitive. A known name only gets its password replaced and
    /// keeps its position, while a new one is appended and the oldest entries at index 0 are
    /// trimmed. Example: with 10 saved networks, adding an 11th makes Count 11, and one RemoveAt(0)
    /// brings it back to 10, dropping the first one saved.
    /// </summary>
    private void AddOrUpdateWifiCredential(string name, string password)
    {
        if (string.IsNullOrEmpty(name) || string.IsNullOrEmpty(password))
            return;

        var existingCred = _savedWifiCredentials.FirstOrDefault(c => c.Name == name);
        if (existingCred != null)
        {
            // Update existing password
            existingCred.Password = password;
        }
        else
        {
            // Add new credential
            var newCred = new WifiCredential(name, password);
            _savedWifiCredentials.Add(newCred);

            // Keep list to reasonable size (10 most recent)
            while (_savedWifiCredentials.Count > 10)
            {
                _savedWifiCredentials.RemoveAt(0);
            }
        }
    }

    /// <summary>
    /// Skips empty values and values already present (exact match via Contains), so re-entering an
    /// old value neither duplicates it nor moves it to the end. New values are appended and the
    /// list is trimmed from the front to ten.
    /// </summary>
    private void AddUniqueValueToList(string value, ObservableCollection<string> list)
    {
        if (!string.IsNullOrEmpty(value) && !list.Contains(value))
        {
            list.Add(value);
            // Limit list size to most recent 10 entries
            while (list.Count > 10)
            {
                list.RemoveAt(0);
            }
        }
    }

    /// <summary>
    /// With no stored user ID (0) it pushes the login page, and with no stored DEVICE_ID it alerts
    /// and pops back; otherwise it reconnects to that device by GUID. Any exception, such as a
    /// malformed stored ID failing Guid.Parse or the connect call throwing, is logged with a fresh
    /// operation ID. The same ID is shown in a popup, and the page is popped.
    /// </summary>
    private async void Init()
    {
        string operation_id = Guid.NewGuid().ToString();
        try
        {
            if (Preferences.Get("userId", 0L) == 0L)
            {
                await Navigation.PushAsync(new LoginPage());
                return;
            }


           

            // Retrieve the device ID from preferences
            string deviceId = Preferences.Get("DEVICE_ID", string.Empty);
            if (string.IsNullOrEmpty(deviceId))
            {
                await DisplayAlert("Device", "Device Not Connected", "OK");
                await Navigation.PopAsync();
                return;
            }
            Console.WriteLine("connected device : " + deviceId);
            Console.WriteLine("Retrieved deviceId from Preferences: " + deviceId);


          


            // Use the existing device ID to retrieve the device
            Guid parsedGuid = Guid.Parse(deviceId);
            // Connects straight to the GUID without a scan; the device returned is what PK_send
            // later talks to.
            _device = await _adapter.ConnectToKnownDeviceAsync(parsedGuid);

            // Check if the device is connected and proceed accordingly
            foreach (var d in _adapter.ConnectedDevices)
            {
                Console.WriteLine($"Connected Device ID: {d.Id}, Name: {d.Name}");
            }
            if (_device != null)
            {
                await DisplayAlert("Info", "Device Connected = " + _device.Name, "OK");
            }
            else
            {
                await DisplayAlert("Device", "Device Disconnected", "OK");
                await Navigation.PopAsync();

            }

        }
        catch (Exception ex)
        {
            logger.LogError($"Operation ID: {operation_id}, Error: {ex.Message.ToString()}");
            CustomPopup Popup = new CustomPopup("Errors: " + ex.Message + "\nOperation ID: " + operation_id, true);
            Application.Current.MainPage.ShowPopupAsync(Popup);
            await Navigation.PopAsync();
        }
    }

    private async void OnDeviceConnected(IDevice device)
    {
        // Stores the ID under the same DEVICE_ID key that Init reads, so the next Init reconnects
        // to this device.
        Preferences.Set("DEVICE_ID", device.Id.ToString());
      

    }

    private void OnShowPasswordChanged(object sender, CheckedChangedEventArgs e)
    {
        // Toggle password visibility based on checkbox state
        WifiPassword.IsPassword = !e.Value;

        // The current cursor position is written back after the mode change, so the caret is set
        // to where it was before the toggle.
        var currentPosition = WifiPassword.CursorPosition;
        WifiPassword.CursorPosition = currentPosition;
    }

    /// <summary>
    /// Handles the send button. Validation runs in a fixed order and stops at the first failing
    /// field with an alert, and the finally block resets IsBusy on every exit, including these
    /// early returns. After that it walks from service to characteristic on _device, writes the
    /// frame, and reads a reply from the same characteristic.
    /// </summary>
    private async void PK_send(object sender, EventArgs e)
    {
        string operation_id = Guid.NewGuid().ToString();
        try
        {
            IsBusy = true;

            Console.WriteLine("log here", WifiName.Text, WifiPassword.Text);

            // Validate WiFi credentials
            if (string.IsNullOrEmpty(WifiName.Text) || string.IsNullOrEmpty(WifiPassword.Text))
            {
                IsBusy = false;
                await DisplayAlert("Configuration", "Please Check WIFI Credential", "OK");
                return;
            }

      


            // Validate network server
            if (string.IsNullOrEmpty(networkServer.Text))
            {
                await DisplayAlert("Validation Error", "Please enter a network server", "OK");
                return;
            }

            // Validate network priority
            if (networkPriority.SelectedItem == null)
            {
                await DisplayAlert("Validation Error", "Please select a network priority", "OK");
                return;
            }

     

            // Validate ZIP password
            if (string.IsNullOrEmpty(ZipPassword.Text))
            {
                await DisplayAlert("Validation Error", "Please provide a ZIP password", "OK");
                return;
            }

            // Validate log level
            if (LogLevelPicker.SelectedItem == null)
            {
                await DisplayAlert("Validation Error", "Please select a log level (INFO, WARN, ERR, DEBUG)", "OK");
                return;
            }





            // Validate connection string
            if (string.IsNullOrEmpty(connectionString.Text))
            {
                await DisplayAlert("Validation Error", "Please provide  IoT Hub connection string", "OK");
                return;
            }

           
            // Validate TTN API key
            if (string.IsNullOrEmpty(TTN_API_key.Text))
            {
                await DisplayAlert("Validation Error", "Please provide TTN API key", "OK");
                return;
            }

            // The frame below separates its fields with commas, so a comma inside a value would
            // shift every field after it.
            if (new[] { WifiName.Text, WifiPassword.Text, networkServer.Text, ZipPassword.Text, connectionString.Text, TTN_API_key.Text }.Any(v => v.Contains(',')))
            {
                await DisplayAlert("Validation Error", "Commas are not allowed in the values sent to the gateway", "OK");
                return;
            }

           

            // Validate Azure IoT Hub connection string format
            if (!string.IsNullOrEmpty(connectionString.Text) && !ValidateConnectionString(connectionString.Text))
            {
                await DisplayAlert("Validation Error",
                    "Invalid Azure IoT Hub connection string format.\n\n" +
                    "Required format: HostName=[hubname].azure-devices.net;DeviceId=[deviceid];SharedAccessKey=[key]",
                    "OK");
                return;
            }

            // Failures in the BLE lookup and write land in this inner catch, which reports "Data
            // Not Copied" with the operation ID; the outer catch covers the validation steps
            // above.
            try
            {
                // Get services
                _services = await _device.GetServicesAsync();
                if (_services == null || _services.Count == 0)
                {
                    Console.WriteLine("No services found.");
                    await DisplayAlert("Error", "No services found on the device.", "OK");
                    return;
                }

                // Find the target service
                int serviceIndex = -1;
                for (int i = 0; i < _services.Count; i++)
                {
                    // Service IDs are compared as strings ignoring case, so the letter case the
                    // platform uses for the GUID text does not matter; the first match wins.
                    if (_services[i].Id.ToString().Equals("41d915f3-fc48-4324-a0b9-1244f70fffe6", StringComparison.OrdinalIgnoreCase))
                    {
                        serviceIndex = i;
                        break;
                    }
                }

                if (serviceIndex == -1)
                {
                    Console.WriteLine("Target service not found.");
                    await DisplayAlert("Error", "Required service not found on the device.", "OK");
                    return;
                }

                var service = _services[serviceIndex];
                // The service is fetched again from the device by its ID rather than used straight
                // from the list, and a null result stops the send.
                _service = await _device.GetServiceAsync(service.Id);
                if (_service == null)
                {
                    Console.WriteLine("Service not retrieved.");
                    await DisplayAlert("Error", "Service could not be retrieved.", "OK");
                    return;
                }

                // Get characteristics
                IReadOnlyList<ICharacteristic> characteristics = await _service.GetCharacteristicsAsync();
                if (characteristics == null || characteristics.Count == 0)
                {
                    Console.WriteLine("No characteristics found.");
                    await DisplayAlert("Error", "No characteristics found for the service.", "OK");
                    return;
                }

                // Find the target characteristic
                int characteristicIndex = -1;
                for (int i = 0; i < characteristics.Count; i++)
                {
                    // Same case-insensitive string match as for the service; the first
                    // characteristic with this ID is used for both the write and the
                    // acknowledgment read.
                    if (characteristics[i].Id.ToString().Equals("3980b00e-7502-4db9-a061-4e0dfb254008", StringComparison.OrdinalIgnoreCase))
                    {
                        characteristicIndex = i;
                        break;
                    }
                }

                if (characteristicIndex == -1)
                {
                    Console.WriteLine("Target characteristic not found.");
                    await DisplayAlert("Error", "Required characteristic not found in the service.", "OK");
                    return;
                }

                var selectedCharacteristic = characteristics[characteristicIndex];
                if (!selectedCharacteristic.CanWrite)
                {
                    Console.WriteLine("Characteristic does not support writing.");
                    await DisplayAlert("Error", "The selected characteristic does not support writing.", "OK");
                    return;
                }
                else
                {
                    // Builds ##...##! with eight fields in this order: Wi-Fi name, password,
                    // network server, priority, ZIP password, log level, connection string, TTN
                    // key. Example: Home, pw, srv, 1, zp, INFO, c, k gives
                    // ##Home,pw,srv,1,zp,INFO,c,k##!, with seven commas between eight fields,
                    // which is why commas inside the text values are rejected above.
                    string pmsg = $"##{WifiName.Text},{WifiPassword.Text},";
                    pmsg += networkServer.Text + ",";
                    pmsg += networkPriority.SelectedItem?.ToString() + ",";
                    pmsg += ZipPassword.Text + ",";
                    pmsg += LogLevelPicker.SelectedItem?.ToString() + ",";
                    pmsg += connectionString.Text + "," + TTN_API_key.Text + "##!";

                    // The confirmation shows the whole frame, passwords and keys included, before
                    // anything is written; Cancel returns without contacting the device.
                    bool confirm = await DisplayAlert(
                        "Final Confirmation",
                        $"About to send:\n{pmsg}",
                        "OK",
                        "Cancel"
                    );

                    if (!confirm)
                    {
                        IsBusy = false;
                        return;
                    }

                    // UTF-8 sends ASCII text byte for byte and keeps non-ASCII SSIDs or passwords
                    // intact.
                    byte[] dataToWrite = Encoding.UTF8.GetBytes(pmsg);

                    try
                    {
                        // Write data
                        await selectedCharacteristic.WriteAsync(dataToWrite);
                        // The write has completed at this point; the values are saved before the
                        // reply is read, so they are remembered even when the device answers
                        // "failed" or nothing.
                        Console.WriteLine("Data written successfully.");

                        // Save values before waiting for acknowledgment
                        SaveValues();

                        await DisplayAlert("Success", "Data written successfully.", "OK");

                        // Read acknowledgment
                        var (read_data, status) = await selectedCharacteristic.ReadAsync();
                        // ReadAsync returns the bytes and a status. A non-zero status is treated
                        // as no acknowledgment and leaves the page. The only gap between the write
                        // and this read is the time the user takes to close the success alert.
                        if (status != 0)
                        {
                            await DisplayAlert("Info", $"Acknowledgment not recieved.\n{status}", "OK");
                            IsBusy = false;
                            Navigation.PopAsync();
                            return;
                        }

                        // The reply is decoded as ASCII and compared without regard to case with
                        // "success" and "failed"; any other text, an empty reply included, falls
                        // to the last branch.
                        string responseString = Encoding.ASCII.GetString(read_data);

                        if (responseString.Equals("success", StringComparison.OrdinalIgnoreCase))
                        {
                            await DisplayAlert("Configuration", "Configuration is successful.", "OK");

                            // Send restart command
                            byte[] restartCommand = Encoding.ASCII.GetBytes("restart");
                            try
                            {
                                // After the literal "restart" is written to the same
                                // characteristic, the stored primaryKey and Device preferences are
                                // cleared, the Android Bluetooth settings screen is opened, and
                                // MainPage is pushed.
                                await selectedCharacteristic.WriteAsync(restartCommand);
                                IsBusy = false;
                                Preferences.Remove("primaryKey");
                                Preferences.Remove("Device");
                                // Android-only: starts the platform's Bluetooth settings action
                                // from the current activity.
                                var intent = new Android.Content.Intent("android.settings.BLUETOOTH_SETTINGS");
                                Platform.CurrentActivity.StartActivity(intent);
                             

                                Navigation.PushAsync(new MainPage());

                            }
                            catch (Exception ex)
                            {
                                // A failed restart write only shows an alert; the preference
                                // clearing and navigation above are skipped because they come
                                // after the write.
                                await DisplayAlert("Error", "Failed to send restart command:", "OK");
                            }
                        }
                        else if (responseString.Equals("failed", StringComparison.OrdinalIgnoreCase))
                        {
                            await DisplayAlert("Configuration", "Configuration failed. Please reconfigure.", "OK");
                            IsBusy = false;
                        }
                        else
                        {
                            await DisplayAlert("Configuration", "config Acknowledgment not received. Please check PCB is configure correctly", "OK");
                            IsBusy = false;
                        }
                    }
                    catch (Exception ex)
                    {
                        IsBusy = false;
                        Console.WriteLine("Error writing data: " + ex.Message);
                        await DisplayAlert("Error", "Failed to write data: " + ex.Message, "OK");
                    }
                }
                IsBusy = false;
            }
            catch (Exception ex)
            {
                IsBusy = false;
                logger.LogError($"Operation ID: {operation_id}, Error: Data Not Copied {ex.Message.ToString()}");
                CustomPopup Popup = new CustomPopup("Error: Data Not Copied " + ex.Message + "\nOperation ID: " + operation_id, true);
                Application.Current.MainPage.ShowPopupAsync(Popup);
            }

        }
        catch (Exception ex)
        {
            // Catches anything thrown outside the inner try, mainly in the validation steps, and
            // reports it with the operation ID in both the log and the popup.
            IsBusy = false;
            logger.LogError($"Operation ID: {operation_id}, Error: {ex.Message.ToString()}");
            CustomPopup Popup = new CustomPopup("Error: " + ex.Message + "\nOperation ID: " + operation_id, true);
            Application.Current.MainPage.ShowPopupAsync(Popup);
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Parsing is handed to IotHubConnectionStringBuilder.Create, and any exception it throws
    /// counts as an invalid string; the built object is discarded, so this is only a yes/no check.
    /// The failure reason goes to the log, while the user sees the fixed format message in PK_send.
    /// </summary>
    private bool ValidateConnectionString(string connectionString)
    {
        // Azure IoT Hub connection string must contain specific components
        // Example: HostName=[iothub-name].azure-devices.net;DeviceId=[device-id];SharedAccessKey=[key]
        try
        {
            // Simple validation to ensure it has the basic components
            Microsoft.Azure.Devices.IotHubConnectionStringBuilder.Create(connectionString);
            return true;
        }
        catch (Exception ex)
        {
            logger.LogError($"Connection string validation failed: {ex.Message}");
            return false;
        }
    }

    protected override void OnDisappearing()
    {
        // Only passes on to the base page; leaving the page does not disconnect the device or save
        // values.
        base.OnDisappearing();
    }
}
