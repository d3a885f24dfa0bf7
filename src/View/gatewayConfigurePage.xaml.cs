/*
 * Sends a Wi-Fi name and password to a Bluetooth LE gateway and keeps a short list of used
 * credentials in app preferences. The constructor wires a tap on the name entry that offers saved
 * names, loads the stored list, then starts Init, which reconnects to the device whose id is kept
 * under "DEVICE_ID" or leaves the page. PK_send checks the entries, picks the first non-standard
 * service and its first characteristic, writes "name,password" and, once the write succeeds, saves
 * the credential and opens the system Bluetooth settings. LED_Clicked alternates "A" and "B" on a
 * fixed characteristic. Both handlers use _device, which is set only when Init's connection
 * finishes.
 */
using Android.Content;
using Android.Content.PM;
using Android.Print;
using Android.Provider;
using CommunityToolkit.Maui.Views;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.PlatformConfiguration;
using Microsoft.Maui.Storage;
using Newtonsoft.Json.Linq;
using SolreTor.Data;
using Plugin.BLE;
using Plugin.BLE.Abstractions;
using Plugin.BLE.Abstractions.Contracts;
using Plugin.BLE.Abstractions.EventArgs;
using Plugin.BLE.Abstractions.Exceptions;
using System.Collections.ObjectModel;
using System.Text;
using System.Text.Json;

namespace SolreTor.View
{
    public partial class gatewayConfigurePage : ContentPage
    {
        /// <summary>
        /// Taken from CrossBluetoothLE in the constructor; Init uses it to reconnect to the stored
        /// device.
        /// </summary>
        private IAdapter _adapter;
        /// <summary>
        /// Stays null until Init's ConnectToKnownDeviceAsync completes; LED_Clicked and PK_send
        /// dereference it, and their catch blocks report the error if it is still null.
        /// </summary>
        private IDevice _device;
        /// <summary>
        /// Filled by PK_send with the service chosen from _services.
        /// </summary>
        private IService _service;
        private IReadOnlyList<IService> _services;
        private bool _isDeviceConnected = false;
        private readonly ILogger<gatewayConfigurePage> logger;
        /// <summary>
        /// Oldest entry first, since trimming removes index 0; SaveCredentials persists it as JSON
        /// under PREF_WIFI_CREDENTIALS, and LoadSavedCredentials restores it.
        /// </summary>
        private ObservableCollection<WifiCredential> _savedWifiCredentials = new ObservableCollection<WifiCredential>();
        const string PREF_WIFI_CREDENTIALS = "gateway_saved_wifi_credentials";

        IService Service;

        /// <summary>
        /// Last value LED_Clicked sent; it starts at "B", so the first press sends "A".
        /// </summary>
        private string check = "B";

        /// <summary>
        /// System.Text.Json can build this through its constructor because the parameter names
        /// match the property names; the password is stored as plain text in preferences.
        /// </summary>
        public class WifiCredential
        {
            public string Name { get; set; }
            public string Password { get; set; }

            public WifiCredential(string name, string password)
            {
                Name = name;
                Password = password;
            }
        }

        /// <summary>
        /// InitializeComponent must run before SetupEntryTapEvents, which uses the username entry.
        /// Init is async void, so the constructor returns before the connection finishes.
        /// </summary>
        public gatewayConfigurePage()
        {
            InitializeComponent();
            this._adapter = CrossBluetoothLE.Current.Adapter;
            logger = ServiceHelper.GetService<ILogger<gatewayConfigurePage>>();
            this.BindingContext = this;
            NavigationPage.SetHasNavigationBar(this, true);
            SetupEntryTapEvents();

            // Load saved credentials
            LoadSavedCredentials();
            Init();
            logger.LogInformation($"Gateway ConfigurePage Called");
        }

        /// <summary>
        /// Tapping the name entry lists saved names and fills both entries from the chosen one.
        /// </summary>
        private void SetupEntryTapEvents()
        {
            // Create tap recognizers for the username entry
            var usernameTapRecognizer = new TapGestureRecognizer();
            usernameTapRecognizer.Tapped += async (s, e) =>
            {
                // With no saved credentials the tap does nothing and the entry behaves as usual.
                if (_savedWifiCredentials.Count > 0)
                {
                    var options = new List<string>();
                    foreach (var credential in _savedWifiCredentials)
                    {
                        options.Add(credential.Name);
                    }

                    // DisplayActionSheet returns null when dismissed, or the cancel text when
                    // Cancel is pressed; both leave the entries unchanged.
                    string selection = await DisplayActionSheet("Select Previously Used Wi-Fi", "Cancel", null, options.ToArray());

                    if (selection != null && selection != "Cancel")
                    {
                        username.Text = selection;
                        // Fill in password if available
                        var selectedCredential = _savedWifiCredentials.FirstOrDefault(c => c.Name == selection);
                        // Names are unique in the list because AddOrUpdateWifiCredential updates
                        // an existing name rather than adding a second entry.
                        if (selectedCredential != null)
                        {
                            password.Text = selectedCredential.Password;
                        }
                    }
                }
            };

            username.GestureRecognizers.Add(usernameTapRecognizer);
        }

        /// <summary>
        /// An empty preference means nothing was stored yet. A parse error is logged, and the list
        /// keeps whatever entries were added before it.
        /// </summary>
        private void LoadSavedCredentials()
        {
            try
            {
                var json = Preferences.Get(PREF_WIFI_CREDENTIALS, string.Empty);
                if (!string.IsNullOrEmpty(json))
                {
                    var savedCredentials = System.Text.Json.JsonSerializer.Deserialize<List<WifiCredential>>(json);
                    foreach (var credential in savedCredentials)
                    {
                        _savedWifiCredentials.Add(credential);
                    }
                }

                logger.LogInformation("Loaded saved credentials successfully");
            }
            catch (Exception ex)
            {
                logger.LogError("Error loading saved credentials: " + ex.Message);
            }
        }

        /// <summary>
        /// Adds the current entries, when both are filled, and then rewrites the whole stored list.
        /// It is called only after a successful write.
        /// </summary>
        private void SaveCredentials()
        {
            try
            {
                if (!string.IsNullOrEmpty(username.Text) && !string.IsNullOrEmpty(password.Text))
                {
                    AddOrUpdateWifiCredential(username.Text, password.Text);
                }

                // The list is written even when no credential was added, so the stored JSON always
                // matches the in-memory list.
                Preferences.Set(PREF_WIFI_CREDENTIALS, System.Text.Json.JsonSerializer.Serialize(_savedWifiCredentials.ToList()));
                logger.LogInformation("Saved credentials successfully");
            }
            catch (Exception ex)
            {
                logger.LogError("Error saving credentials: " + ex.Message);
            }
        }

        /// <summary>
        /// An empty name or password is ignored. A known name only gets a new password and keeps
        /// its position. A new name is appended. With ten entries, adding an eleventh makes eleven,
        /// and the loop removes index 0, the oldest.
        /// </summary>
        private void AddOrUpdateWifiCredential(string name, string password)
        {
            if (string.IsNullOrEmpty(name) || string.IsNullOrEmpty(password))
                return;

            // Check if this name already exists
            var existing = _savedWifiCredentials.FirstOrDefault(c => c.Name == name);
            if (existing != null)
            {
                existing.Password = password;
            }
            else
            {
                _savedWifiCredentials.Add(new WifiCredential(name, password));
                // Keep only the last 10 credentials
                while (_savedWifiCredentials.Count > 10)
                {
                    _savedWifiCredentials.RemoveAt(0);
                }
            }
        }

        /// <summary>
        /// A userId of 0 means no user is logged in, so LoginPage is pushed. A missing DEVICE_ID
        /// shows an alert and pops the page. A malformed id makes Guid.Parse throw, and the catch
        /// block reports it and pops.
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

                String deviceId = Preferences.Get("DEVICE_ID", string.Empty);
                if (string.IsNullOrEmpty(deviceId))
                {
                    await DisplayAlert("Device", "Device Not Connected", "OK");
                    await Navigation.PopAsync();
                    return;
                }
                Console.WriteLine("connected device : " + deviceId);
                Console.WriteLine($"Retrieved deviceId from Preferences: {deviceId}");

                Guid deviceGuid = Guid.Parse(deviceId);
                // Connects directly by the stored id, without scanning.
                _device = await _adapter.ConnectToKnownDeviceAsync(deviceGuid);

                foreach (var device in _adapter.ConnectedDevices)
                {
                    Console.WriteLine($"Connected Device ID: {device.Id}, Name: {device.Name}");
                }
                if (_device == null)
                {
                    await DisplayAlert("Device", "Device Disconnected", "OK");
                    await Navigation.PopAsync();
                }
            }
            catch (Exception ex)
            {
                // The same operation_id goes into the log and the popup, so a user's report can be
                // matched to the log entry.
                logger.LogError($"Operation ID: {operation_id}, Error: {ex.Message.ToString()}");
                var popup = new CustomPopup("Errors: " + ex.Message + "\nOperation ID: " + operation_id, true);
                // The popup is not awaited, so PopAsync runs at once.
                Application.Current.MainPage.ShowPopupAsync(popup);
                await Navigation.PopAsync();
            }
        }

        /// <summary>
        /// Stores the id under the same key Init reads on the next visit.
        /// </summary>
        private async void OnDeviceConnected(IDevice device)
        {
            Preferences.Set("DEVICE_ID", device.Id.ToString());
        }

        /// <summary>
        /// Looks up the fixed service and characteristic again on each press.
        /// </summary>
        private async void LED_Clicked(Object sender, EventArgs e)
        {
            string operation_id = Guid.NewGuid().ToString();
            try
            {
                IService service = await _device.GetServiceAsync(Guid.Parse("75298ef0-f0e6-11ea-adc1-0242ac120002"));
                check = check == "A" ? "B" : "A";
                ICharacteristic characterstic = await service.GetCharacteristicAsync(Guid.Parse("c6a002fe-f263-11ea-adc1-0242ac120002"));
                // ASCII gives one byte, 0x41 for "A" or 0x42 for "B".
                byte[] bytes_to_send = System.Text.Encoding.ASCII.GetBytes(check);
                await characterstic.WriteAsync(bytes_to_send);
            }
            catch (Exception ex)
            {
                logger.LogError($"Operation ID: {operation_id}, Error: {ex.Message.ToString()}");
                var popup = new CustomPopup("Error: " + ex.Message + "\nOperation ID: " + operation_id, true);
                Application.Current.MainPage.ShowPopupAsync(popup);
            }
        }

        protected override void OnDisappearing()
        {
            base.OnDisappearing();
        }

        private void OnCheck(object sender, CheckedChangedEventArgs e)
        {
            // A checked box shows the password as plain text; an unchecked box masks it.
            password.IsPassword = !passshow.IsChecked;
        }

        /// <summary>
        /// Nested try blocks separate errors: write failures get an alert, service or
        /// characteristic failures get a "Data Not Copied" popup, and anything else gets a generic
        /// popup.
        /// </summary>
        async void PK_send(object sender, EventArgs e)
        {
            string operation_id = Guid.NewGuid().ToString();
            try
            {
                IsBusy = true;

                await DisplayAlert("info", username.Text + "," + password.Text, "ok");
                Console.WriteLine("log here", username.Text, password.Text);

                // Basic validation
                if (string.IsNullOrEmpty(username.Text) || string.IsNullOrEmpty(password.Text))
                {
                    // IsBusy is cleared here before returning, and the finally block also clears
                    // it on every exit path.
                    IsBusy = false;
                    await DisplayAlert("Configuration", "Please Check WIFI Credential and Message Delay", "OK");
                    return;
                }

                // The payload below separates name and password with a comma, so neither may hold
                // one.
                if (username.Text.Contains(',') || password.Text.Contains(','))
                {
                    IsBusy = false;
                    await DisplayAlert("Configuration", "Wi-Fi name and password cannot contain commas", "OK");
                    return;
                }

                try
                {
                    // Services are discovered fresh on each send, not cached from an earlier call.
                    _services = await _device.GetServicesAsync();
                    if (_services == null || _services.Count == 0)
                    {
                        Console.WriteLine("No services found.");
                        await DisplayAlert("Error", "No services found on the device.", "OK");
                        return;
                    }

                    // The first discovered service that is not a standard one (a Bluetooth SIG
                    // UUID on the base 0000xxxx-0000-1000-8000-00805f9b34fb, such as Device
                    // Information) and its first characteristic are used, not fixed UUIDs.
                    var service = _services.FirstOrDefault(s => !s.Id.ToString().EndsWith("-0000-1000-8000-00805f9b34fb")) ?? _services[0];
                    // If every service uses the standard base, the ?? fallback picks the first
                    // service. Its id is then resolved again through _device.
                    _service = await _device.GetServiceAsync(service.Id);

                    if (_service == null)
                    {
                        Console.WriteLine("Service not retrieved.");
                        await DisplayAlert("Error", "Service could not be retrieved.", "OK");
                        return;
                    }

                    var characteristics = await _service.GetCharacteristicsAsync();

                    if (characteristics == null || characteristics.Count == 0)
                    {
                        Console.WriteLine("No characteristics found.");
                        await DisplayAlert("Error", "No characteristics found for the service.", "OK");
                        return;
                    }

                    // Takes the first characteristic in the order the device reports them.
                    var selectedCharacteristic = characteristics[0];

                    // Checks the write property before sending, so a read-only characteristic
                    // gives a clear message instead of a library exception.
                    if (!selectedCharacteristic.CanWrite)
                    {
                        Console.WriteLine("Characteristic does not support writing.");
                        await DisplayAlert("Error", "The selected characteristic does not support writing.", "OK");
                        return;
                    }

                    // The payload is "name,password" in UTF-8, e.g. "Home,abc123" becomes 11
                    // bytes.
                    string pmsg = username.Text + "," + password.Text;
                    await DisplayAlert("About to send", pmsg, "ok");

                    // Characters outside ASCII take more bytes; "Café,pw" becomes 8 bytes.
                    var data = Encoding.UTF8.GetBytes(pmsg);

                    try
                    {
                        await selectedCharacteristic.WriteAsync(data);
                        // Credentials are saved only after WriteAsync returns, so a failed write
                        // stores nothing.
                        Console.WriteLine("Data written successfully.");

                        // Save credentials when successful
                        SaveCredentials();

                        await DisplayAlert("Success", "Data written successfully.", "OK");

                        // Open Bluetooth settings
                        Intent intent = new Intent(Android.Provider.Settings.ActionBluetoothSettings);
                        // Opens the system Bluetooth settings through the current Android
                        // activity, then pushes MainPage on top of this page.
                        Platform.CurrentActivity.StartActivity(intent);
                        Navigation.PushAsync(new View.MainPage());
                    }
                    catch (Exception ex)
                    {
                        // Only write failures land here; service and characteristic errors fall to
                        // the outer catch.
                        IsBusy = false;
                        Console.WriteLine($"Error writing data: {ex.Message}");
                        await DisplayAlert("Error", $"Failed to write data: {ex.Message}", "OK");
                    }

                    IsBusy = false;
                }
                catch (Exception ex)
                {
                    IsBusy = false;
                    // Covers failures in service and characteristic discovery.
                    logger.LogError($"Operation ID: {operation_id}, Error: Data Not Copied {ex.Message.ToString()}");
                    var popup = new CustomPopup("Error: Data Not Copied " + ex.Message + "\nOperation ID: " + operation_id, true);
                    Application.Current.MainPage.ShowPopupAsync(popup);
                }
            }
            catch (Exception ex)
            {
                // Catches errors thrown before discovery, such as a failing alert or an unset
                // entry.
                IsBusy = false;
                logger.LogError($"Operation ID: {operation_id}, Error: {ex.Message.ToString()}");
                var popup = new CustomPopup("Error: " + ex.Message + "\nOperation ID: " + operation_id, true);
                Application.Current.MainPage.ShowPopupAsync(popup);
            }
            finally
            {
                // Runs on every exit path, including the early returns, so the page never stays
                // marked busy.
                IsBusy = false;
            }
        }
    }
}
