/*
 * Lets the user configure a device that is already connected over Bluetooth LE by writing
 * comma-separated ASCII commands to its GATT characteristics and reading the device's replies. The
 * constructor binds the page to itself and calls Init, which finds the connected device whose ID
 * is stored in Preferences and leaves the page when none matches. Each button handler then uses
 * that shared _device: it looks up services and characteristics by their position in the lists the
 * device returns, and writes a payload built from the entries and from stored Preferences.
 * Focus-loss validators set the bound error, border and visibility properties through SetProperty.
 * Wi-Fi username and password pairs are kept in Preferences as a JSON list of at most five
 * entries, which feeds the username suggestion dropdown.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Text;
using CommunityToolkit.Maui.Views;
using Plugin.BLE;
using Plugin.BLE.Abstractions;
using Plugin.BLE.Abstractions.Contracts;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.DependencyInjection;

namespace SolreTor.View;

public partial class ConfigurePage : ContentPage, INotifyPropertyChanged
{
    /// <summary>
    /// Letter written by LED_Clicked, which flips it between "A" and "B" before each write, so the
    /// first click sends "A".
    /// </summary>
    private string _check = "B";
    /// <summary>
    /// Read once when the page is constructed and used only in the log entry that follows a
    /// successful configuration write.
    /// </summary>
    string phone_uniqueId = Preferences.Get("UniqueIdKey", string.Empty);
    /// <summary>
    /// Bluetooth adapter taken from CrossBluetoothLE in the constructor; Init searches its
    /// ConnectedDevices for the device to use.
    /// </summary>
    private IAdapter _adapter;
    /// <summary>
    /// Device every handler talks to; Init sets it, and it stays null when no connected device
    /// matches the stored ID.
    /// </summary>
    private IDevice _device;
    /// <summary>
    /// Service the handlers last looked up. It is overwritten on each click, so no handler relies
    /// on a value left by another.
    /// </summary>
    private IService _service;
    /// <summary>
    /// Full service list from the last GetServicesAsync call; handlers index it from the end, so
    /// with fewer entries than they index, the lookup throws and lands in their catch.
    /// </summary>
    private IReadOnlyList<IService> _services;
    /// <summary>
    /// Resolved through ServiceHelper in the constructor, before Init runs, because Init's catch
    /// block writes to it.
    /// </summary>
    private readonly ILogger<ConfigurePage> logger;

    /// <summary>
    /// Preferences key under which the credential history is stored as a JSON array of Credential
    /// objects.
    /// </summary>
    private const string CredentialsKey = "usernamePasswordHistory";


    /// <summary>
    /// Backing fields for the bound validation properties below; each is changed only through
    /// SetProperty so that bindings are notified.
    /// </summary>
    private string _usernameError;
    private string _passwordError;
    private string _messageIntervalError;
    private bool _isUsernameErrorVisible;
    private bool _isPasswordErrorVisible;
    private bool _isMessageIntervalErrorVisible;

    /// <summary>
    /// Green border shown for valid input; the validators put this same value back once an entry
    /// passes.
    /// </summary>
    private string _usernameBorderColor = "#39B84C";
    private string _passwordBorderColor = "#39B84C";
    private string _messageIntervalBorderColor = "#39B84C";

    public event PropertyChangedEventHandler PropertyChanged;
    /// <summary>
    /// Builds the page, binds it to itself and starts the async device check; the constructor
    /// returns before that check finishes.
    /// </summary>
    public ConfigurePage()
    {
        
        // Assigned before InitializeComponent and Init so that Init can query connected devices
        // straight away.
        _adapter = CrossBluetoothLE.Current.Adapter;

        InitializeComponent();
        // Binding to the page itself makes the XAML bindings resolve against the properties
        // declared in this class.
        this.BindingContext = this;
        NavigationPage.SetHasNavigationBar(this, true);
        logger = ServiceHelper.GetService<ILogger<ConfigurePage>>();
        // Init is async void, so it runs up to its first await and then the constructor carries
        // on; its errors surface only through its own catch.
        Init();
        logger.LogInformation("ConfigurePage Called");
    }
    /// <summary>
    /// Stores the device's ID under "DEVICE_ID", the key Init reads to find the device again among
    /// connected devices.
    /// </summary>
    private async void OnDeviceConnected(IDevice device)
    {
        Preferences.Set("DEVICE_ID", device.Id.ToString());
        logger.LogInformation($"Device connected: {device.Id}");
    }
    /// <summary>
    /// Resolves _device from the stored ID. If no connected device has that ID, it alerts the user
    /// and pops the page, so the handlers below run only while a match existed.
    /// </summary>
    async void Init()
    {
        var operation_id = Guid.NewGuid().ToString();
        try
        {
            string deviceId = Preferences.Get("DEVICE_ID", string.Empty);
            // IDs are compared as strings because the stored preference holds the Guid's text
            // form.
            _device = _adapter.ConnectedDevices.FirstOrDefault(d => d.Id.ToString() == deviceId);
            Console.WriteLine("Device Connected = " + _device);
            if (_device == null || !_adapter.ConnectedDevices.Contains(_device))
            {
                await DisplayAlert("Device", "Device Not Connected", "OK");
                logger.LogWarning("Device not connected, navigating back");
                await Navigation.PopAsync();
            }
        }
        catch (Exception ex)
        {
            logger.LogError("Operation ID: " + operation_id + ", Error: " + ex.Message);
            var errorPopup = new CustomPopup("Error: " + ex.Message + "\nOperation ID: " + operation_id, true);
            // The popup call is not awaited, so navigation back starts while the popup is still
            // showing.
            Application.Current.MainPage.ShowPopupAsync(errorPopup);
            await Navigation.PopAsync();
        }
    }


    /// <summary>
    /// Looks up the service and characteristic by fixed GUIDs and writes the current letter as one
    /// ASCII byte, toggling a device output on each click.
    /// </summary>
    private async void LED_Clicked(object sender, EventArgs e)
    {
        try
        {
            _service = await _device.GetServiceAsync(Guid.Parse("75298ef0-f0e6-11ea-adc1-0242ac120002"));
            // Flips the letter before writing: "B" becomes "A" and "A" becomes "B".
            _check = _check == "A" ? "B" : "A";
            var characteristic = await _service.GetCharacteristicAsync(Guid.Parse("c6a002fe-f263-11ea-adc1-0242ac120002"));
            byte[] arr = Encoding.ASCII.GetBytes(_check);
            await characteristic.WriteAsync(arr);
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Error in Init method");
            Console.WriteLine(ex);
        }


    }


    private void OnCheck(object sender, CheckedChangedEventArgs e)
    {

    }

    /// <summary>
    /// Checks the three entries, then sends the Wi-Fi credentials, the interval and the stored key,
    /// device and hub values as a single comma-separated line. The reply is read back, and which
    /// characteristics are used depends on how many the last service exposes.
    /// </summary>
    private async void PK_send(object sender, EventArgs e)
    {

        var operation_id = Guid.NewGuid().ToString();

        try
        {

            IsBusy = true;
            logger.LogInformation("PK_send method called");

            // Empty entries are caught here first, which matters because Invalid_msg returns false
            // for an empty string (All over no characters is true).
            if (string.IsNullOrEmpty(username.Text) || string.IsNullOrEmpty(password.Text) || string.IsNullOrEmpty(msg.Text))
            {
                IsBusy = false;
                await DisplayAlert("Configuration", "Please Check WIFI Credential and Message Delay", "OK");
            }
            else if (ContainsInvalidCharacters(username.Text) || ContainsInvalidCharacters(password.Text))
            {
                IsBusy = false;
                await DisplayAlert("Invalid Input", "Please enter valid details. Special characters like ,#! are not allowed.", "OK");
            }
            else if (Invalid_msg(msg.Text))
            {
                IsBusy = false;
                await DisplayAlert("Invalid Input", "Please enter a valid number for the Message Interval.", "OK");
            }
            else
            {

                // Saved before any Bluetooth traffic, so it is kept even when the send later
                // fails.
                Preferences.Set("username", username.Text);


                try
                {

                    _services = await _device.GetServicesAsync();
                    logger.LogInformation("Retrieving services for the device");
                    // The last service is used for writing and replies, and the second-to-last one
                    // in the else branch. A device that reports fewer than two services throws
                    // here and reaches the inner catch.
                    _service = await _device.GetServiceAsync(_services[_services.Count - 1].Id);
                    IService read_service = await _device.GetServiceAsync(_services[_services.Count - 2].Id);
                    var characteristics = await _service.GetCharacteristicsAsync();
                    var read_characteristics = await read_service.GetCharacteristicsAsync();
                    foreach (var item in read_characteristics)
                    {
                        Console.WriteLine($"Characteristic ID: {item.Id}");
                    }
                    Console.WriteLine(characteristics[(characteristics.Count) - 1].Id);

                    string phone_pubKey = Preferences.Get("primaryKey", String.Empty);
                    string dnm = Preferences.Get("Device", String.Empty);
                    string hub = Preferences.Get("hub", String.Empty);
                    // The entry holds seconds and the device gets milliseconds: "5" becomes 5000.
                    // Digits past int range make int.Parse throw, which the inner catch handles.
                    int delay = int.Parse(msg.Text) * 1000;

                    // Example payload: "ssid,pass,5000,key,dev,hub,###". The fixed "###" field is
                    // appended after the six values.
                    var pmsg = username.Text + "," + password.Text + "," + delay + "," + phone_pubKey + "," + dnm + "," + hub + "," + "###";
                    // With two or more characteristics on the last service, the second-to-last is
                    // written and the last is read. Otherwise the write goes to the last
                    // characteristic of the second-to-last service.
                    if (characteristics.Count > 1)
                    {
                        ICharacteristic read_charecter;
                        var ble_write = await _service.GetCharacteristicAsync(characteristics[(characteristics.Count) - 2].Id);
                        byte[] arr = Encoding.ASCII.GetBytes(pmsg);

                        await ble_write.WriteAsync(arr);


                        // Cleared before the read, so the busy indicator stops while the device
                        // reply is still pending.
                        IsBusy = false;
                        read_charecter = await _service.GetCharacteristicAsync(characteristics[(characteristics.Count) - 1].Id);
                        (byte[] read_data_c1, int ble_read_c1) = await read_charecter.ReadAsync();
                        // A non-zero result code from ReadAsync is treated as a failed read: the
                        // page alerts and pops without showing the reply.
                        if (ble_read_c1 != 0)
                        {
                            //If bluetooth connection is disconnected
                            await DisplayAlert("Error", $"Read failed with code: {ble_read_c1}", "OK");
                            await Navigation.PopAsync();
                            return;
                        }

                        // Shows whatever text the device returned and then pushes MainPage; no
                        // content check is made in this branch.
                        CustomPopup customPopup = new CustomPopup(Encoding.ASCII.GetString(read_data_c1), false);
                        Application.Current.MainPage.ShowPopup(customPopup);

                        await Navigation.PushAsync(new View.MainPage());

                        var memory_check = GC.GetTotalMemory(false);

                        logger.LogInformation($"Total memory allocated now: {memory_check} bytes,\nPhone Unique ID: {phone_uniqueId},\nOperation ID:{operation_id}");

                        return;
                    }

                    else
                    {
                        // Write target in this branch: the last characteristic of the
                        // second-to-last service. Replies are still read from the last
                        // characteristic of _service.
                        ICharacteristic characteristic = await read_service.GetCharacteristicAsync(read_characteristics[(read_characteristics.Count) - 1].Id);
                        Console.WriteLine($"write==={characteristic.Id}");
                        string tenant = Preferences.Get("tenant_name", String.Empty);
                        // Separate confirmation dialog with options
                        string message = $"Do you want to send this message?\n\n" +
                                         $"SSID: {username.Text}\n" +
                                         $"Password: {password.Text}\n" +
                                         $"Device: {dnm}\n" +
                                         $"Tenancy: {tenant}\n";

                        // Nothing is sent unless the user confirms. Choosing "No" falls through to
                        // the IsBusy reset after the branch.
                        var confirm_0 = await this.DisplayAlert("Confirmation", message, "Yes", "No");
                        if (confirm_0)
                        {
                            byte[] arr = Encoding.ASCII.GetBytes(pmsg);


                            await characteristic.WriteAsync(arr);
                            // History is updated right after the write and before the reply is
                            // read, so a pair is remembered even when the device later reports
                            // failure.
                            UpdateUsernamePasswordHistory(username.Text, password.Text);
                            ICharacteristic read_charecter = await _service.GetCharacteristicAsync(characteristics[(characteristics.Count) - 1].Id);
                            (byte[] read_data, int ble_read) = await read_charecter.ReadAsync();
                            if (ble_read != 0)
                            {
                                // A non-zero read code pops the page without reading the reply
                                // text.
                                await DisplayAlert("Info", $"PCB config Acknowledgment not recieved. Please check PCB is configure correctly: {ble_read}", "OK");
                                IsBusy = false;
                                await Navigation.PopAsync();
                                return;
                            }
                            Console.WriteLine($"read=={read_charecter.Id}");
                            String result = Encoding.ASCII.GetString(read_data);
                            Console.WriteLine("result==" + result);

                            // Reply matching ignores case, so "SUCCESS" and "Success" both count
                            // as success; any other text goes to the final else.
                            if (result.Equals("success", StringComparison.OrdinalIgnoreCase))
                            {
                                await DisplayAlert("Configuration", "Configuration is successful.", "OK");

                                // With no matching option (Cancel or dismissing the sheet),
                                // nothing is sent and the method returns.
                                var dev_option = await this.DisplayActionSheet("Choose an action:", "Cancel", null, "Restart", "Network Check");

                                if (dev_option == "Restart")
                                {
                                    // Sent on the same characteristic the acknowledgement was read
                                    // from.
                                    byte[] arr_next = Encoding.ASCII.GetBytes("RESTART");
                                    try
                                    {
                                        await read_charecter.WriteAsync(arr_next);
                                        IsBusy = false;
                                        // Navigate to Bluetooth settings
                                        var intent = new Android.Content.Intent(Android.Provider.Settings.ActionBluetoothSettings);
                                        Microsoft.Maui.ApplicationModel.Platform.CurrentActivity.StartActivity(intent);
                                        // Removes the stored key and device name so they are not
                                        // reused after the restart.
                                        Microsoft.Maui.Storage.Preferences.Remove("primaryKey");
                                        Microsoft.Maui.Storage.Preferences.Remove("Device");
                                        await Navigation.PushAsync(new View.MainPage());
                                    }
                                    catch (Exception ex)
                                    {
                                        await DisplayAlert("Error", "Failed to send restart command:", "OK");
                                    }
                                }
                                else if (dev_option == "Network Check")
                                {
                                    // After the command is written, NetworkCheckPage receives the
                                    // same characteristic so it can carry on the exchange there.
                                    byte[] arr_next = Encoding.ASCII.GetBytes("NETWORK_CHECK");
                                    try
                                    {
                                        await read_charecter.WriteAsync(arr_next);
                                        await Navigation.PushAsync(new View.NetworkCheckPage(read_charecter));
                                    }
                                    catch (Exception ex)
                                    {

                                        await DisplayAlert("Error", "Failed to send network check command: " + ex.Message, "OK");
                                    }
                                }
                                return;
                            }
                            else if (result.Equals("failed", StringComparison.OrdinalIgnoreCase))
                            {
                                await DisplayAlert("Configuration", "Configuration failed. Please reconfigure.", "OK");
                                IsBusy = false;
                                return;
                            }
                            else
                            {
                                await DisplayAlert("Configuration", "PCB config Acknowledgment not recieved. Please check PCB is configure correctly", "OK");
                                IsBusy = false;
                                return;
                            }
                        }
                    }
                    // Reached when the user declines the confirmation dialog.
                    IsBusy = false;
                    return;
                }
                catch (Exception ex)
                {
                    // Handles lookup, parse, write and read failures inside the send path: it logs
                    // them with the operation ID and shows them in an error popup.
                    IsBusy = false;
                    logger.LogError("Operation ID: " + operation_id + ", Error: " + ex.Message);
                    var errorPopup = new CustomPopup("Error: " + ex.Message + "\nOperation ID: " + operation_id, true);
                    Application.Current.MainPage.ShowPopupAsync(errorPopup);

                }
            }
        }
        catch (Exception ex)
        {
            // Catches anything thrown outside the inner try, such as from the validation step, and
            // reports it the same way as the inner catch plus an alert.
            IsBusy = false;
            await DisplayAlert("Attention", "Error in PK_send method", "ok");
            logger.LogError("Operation ID: " + operation_id + ", Error: " + ex.Message);
            var errorPopup = new CustomPopup("Error: " + ex.Message + "\nOperation ID: " + operation_id, true);
            Application.Current.MainPage.ShowPopupAsync(errorPopup);
        }
    }
    /// <summary>
    /// Returns true only when the text contains a comma; null counts as valid.
    /// </summary>
    private bool ContainsInvalidCharacters(string input)
    {
        //SPECIAL CHARACTERS EXCEPT COMMA MADE USER INPUT INVALID
        return input != null && input.Contains(",");
    }

    /// <summary>
    /// True when any character is not a digit, so "12a", "-5" and " 5" are rejected. Unicode digits
    /// count as digits for char.IsDigit.
    /// </summary>
    private bool Invalid_msg(string input)
    {
        return !input.All(char.IsDigit);
    }

    /// <summary>
    /// Fills both entries from the tapped pair and hides the dropdown. Attached in OnAppearing and
    /// detached in OnDisappearing.
    /// </summary>
    private async void usernameSuggestionsList_ItemTapped(object sender, ItemTappedEventArgs e)
    {
        if (e.Item is Credential selectedCredential)
        {
            username.Text = selectedCredential.Username;
            password.Text = selectedCredential.Password;
            usernameSuggestionsList.IsVisible = false;
        }
    }

    /// <summary>
    /// Copies only the password from the tapped pair.
    /// </summary>
    private async void passwordSuggestionsList_ItemTapped(object sender, ItemTappedEventArgs e)
    {
        if (e.Item is Credential selectedCredential)
        {
            password.Text = selectedCredential.Password;
        }
    }

    /// <summary>
    /// Keeps a most-recent-first list of distinct pairs, capped at five. A pair already stored is
    /// left where it is and nothing is written back.
    /// </summary>
    private void UpdateUsernamePasswordHistory(string username, string password)
    {
        var existingCredentialsJson = Preferences.Get(CredentialsKey, string.Empty);
        var credentials = string.IsNullOrEmpty(existingCredentialsJson)
                          ? new List<Credential>()
                          : System.Text.Json.JsonSerializer.Deserialize<List<Credential>>(existingCredentialsJson);

        // Duplicates are matched on the exact, case-sensitive username and password together.
        if (!credentials.Any(c => c.Username == username && c.Password == password))
        {
            // Example: with five stored pairs, a new pair goes in at index 0, giving six, and
            // Take(5) then drops the oldest.
            credentials.Insert(0, new Credential { Username = username, Password = password });

            // Limit the number of credential pairs stored
            if (credentials.Count > 5) { credentials = credentials.Take(5).ToList(); }

            Preferences.Set(CredentialsKey, System.Text.Json.JsonSerializer.Serialize(credentials));
        }
    }

    /// <summary>
    /// Runs on entry focus and shows the stored pairs only for the username entry, and only when at
    /// least one pair is stored.
    /// </summary>
    private async void ShowSuggestionsForEntry(object sender, FocusEventArgs e)
    {
        var entry = sender as Entry;
        if (entry == null) return;

        var credentials = GetUsernamePasswordHistory();

        if (credentials.Any())
        {
            if (entry == username) // Check if the event is triggered by the username entry
            {
                usernameSuggestionsList.ItemsSource = credentials;
                usernameSuggestionsList.IsVisible = true;
            }
        }
    }

    /// <summary>
    /// Returns the stored pairs, or an empty list when nothing has been saved under CredentialsKey.
    /// </summary>
    private List<Credential> GetUsernamePasswordHistory()
    {
        var existingCredentialsJson = Preferences.Get(CredentialsKey, string.Empty);
        if (!string.IsNullOrEmpty(existingCredentialsJson))
        {
            return System.Text.Json.JsonSerializer.Deserialize<List<Credential>>(existingCredentialsJson);
        }
        return new List<Credential>();
    }
    protected override void OnAppearing()
    {
        base.OnAppearing();
        // Attaching here and detaching in OnDisappearing means this code adds at most one
        // subscription while the page is visible.
        usernameSuggestionsList.ItemTapped += usernameSuggestionsList_ItemTapped;
    }

    protected override void OnDisappearing()
    {
        base.OnDisappearing();
        usernameSuggestionsList.ItemTapped -= usernameSuggestionsList_ItemTapped;
    }

    /// <summary>
    /// Bound border and error properties; each setter goes through SetProperty, which raises
    /// PropertyChanged only when the value actually changes.
    /// </summary>
    public string UsernameBorderColor
    {
        get => _usernameBorderColor;
        set => SetProperty(ref _usernameBorderColor, value);
    }

    public string PasswordBorderColor
    {
        get => _passwordBorderColor;
        set => SetProperty(ref _passwordBorderColor, value);
    }

    public string MessageIntervalBorderColor
    {
        get => _messageIntervalBorderColor;
        set => SetProperty(ref _messageIntervalBorderColor, value);
    }

    public string UsernameError
    {
        get => _usernameError;
        set => SetProperty(ref _usernameError, value);
    }

    public string PasswordError
    {
        get => _passwordError;
        set => SetProperty(ref _passwordError, value);
    }

    public string MessageIntervalError
    {
        get => _messageIntervalError;
        set => SetProperty(ref _messageIntervalError, value);
    }

    public bool IsUsernameErrorVisible
    {
        get => _isUsernameErrorVisible;
        set => SetProperty(ref _isUsernameErrorVisible, value);
    }

    public bool IsPasswordErrorVisible
    {
        get => _isPasswordErrorVisible;
        set => SetProperty(ref _isPasswordErrorVisible, value);
    }

    public bool IsMessageIntervalErrorVisible
    {
        get => _isMessageIntervalErrorVisible;
        set => SetProperty(ref _isMessageIntervalErrorVisible, value);
    }

    /// <summary>
    /// Runs when the username entry loses focus. It hides the suggestion list and marks the entry
    /// red for blank or whitespace-only text or for a comma, and green otherwise.
    /// </summary>
    private void ValidateUsername(object sender, FocusEventArgs e)
    {
        //suggestion list for dropdown username
        usernameSuggestionsList.IsVisible = false; // Hide the dropdown
        if (string.IsNullOrWhiteSpace(username.Text))
        {
            UsernameBorderColor = "Red";
            UsernameError = "Username cannot be empty.";
            IsUsernameErrorVisible = true;
        }
        else if (username.Text.Contains(","))
        {
            UsernameBorderColor = "Red";
            UsernameError = "Username cannot contain commas.";
            IsUsernameErrorVisible = true;
        }
        else
        {
            UsernameBorderColor = "#39B84C";
            UsernameError = string.Empty;
            IsUsernameErrorVisible = false;
        }
    }

    // Validation for Password
    private void ValidatePassword(object sender, FocusEventArgs e)
    {
        // Whitespace-only input counts as empty here; the comma check mirrors the one in PK_send.
        if (string.IsNullOrWhiteSpace(password.Text))
        {
            PasswordBorderColor = "Red";
            PasswordError = "Password cannot be empty.";
            IsPasswordErrorVisible = true;
        }
        else if (password.Text.Contains(","))
        {
            PasswordBorderColor = "Red";
            PasswordError = "Password cannot contain commas.";
            IsPasswordErrorVisible = true;
        }
        else
        {
            PasswordBorderColor = "#39B84C";
            PasswordError = string.Empty;
            IsPasswordErrorVisible = false;
        }
    }

    // Validation for Message Interval
    private void ValidateMessageInterval(object sender, FocusEventArgs e)
    {
        // TryParse lets "10" through and rejects "0", "-3" and "abc", because zero and negatives
        // fail the interval <= 0 test.
        if (string.IsNullOrWhiteSpace(msg.Text) || !int.TryParse(msg.Text, out int interval) || interval <= 0)
        {
            MessageIntervalBorderColor = "Red";
            MessageIntervalError = "Message Interval must be a positive number.";
            IsMessageIntervalErrorVisible = true;
        }
        else
        {
            MessageIntervalBorderColor = "#39B84C";
            MessageIntervalError = string.Empty;
            IsMessageIntervalErrorVisible = false;
        }
    }
    /// <summary>
    /// Returns false and raises no event when the new value equals the current one.
    /// CallerMemberName supplies the calling property's name.
    /// </summary>
    protected bool SetProperty<T>(ref T backingStore, T value, [CallerMemberName] string propertyName = "")
    {
        if (EqualityComparer<T>.Default.Equals(backingStore, value))
            return false;
        backingStore = value;
        OnPropertyChanged(propertyName);
        return true;
    }
    private bool _isPasswordHidden = true;

    /// <summary>
    /// Setting this also swaps the eye icon, and that setter raises its own change notification.
    /// </summary>
    public bool IsPasswordHidden
    {
        get => _isPasswordHidden;
        set
        {
            if (_isPasswordHidden != value)
            {
                _isPasswordHidden = value;
                OnPropertyChanged(nameof(IsPasswordHidden));
                PasswordEyeIcon = _isPasswordHidden ? "eye_closed.png" : "eye_open.png";
            }
        }
    }
    private string _passwordEyeIcon = "eye_closed.png";

    public string PasswordEyeIcon
    {
        get => _passwordEyeIcon;
        set
        {
            if (_passwordEyeIcon != value)
            {
                _passwordEyeIcon = value;
                OnPropertyChanged(nameof(PasswordEyeIcon));
            }
        }
    }

    private void TogglePasswordVisibility(object sender, EventArgs e)
    {
        // Each tap flips the hidden state, which in turn switches the icon between the closed and
        // open images.
        IsPasswordHidden = !IsPasswordHidden;
    }

    /// <summary>
    /// Raised for every bound property on this page, because the page is its own BindingContext.
    /// </summary>
    protected void OnPropertyChanged(string propertyName)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
    /// <summary>
    /// Sends "user,pass,delay,sas,device," to the last characteristic of the last service. No reply
    /// is read, and the entries are not checked for commas.
    /// </summary>
    private async void SAS_Clicked(object sender, EventArgs e)
    {
        try
        {

            IsBusy = true;
            logger.LogInformation("SAS_Clicked method called");
            if (string.IsNullOrEmpty(username.Text) || string.IsNullOrEmpty(password.Text) || string.IsNullOrEmpty(msg.Text))
            {
                IsBusy = false;
                await DisplayAlert("Configuration", "Please Check WIFI Credential and Message Delay", "OK");

            }
            else
            {
                try
                {

                    _services = await _device.GetServicesAsync();

                    _service = await _device.GetServiceAsync(_services[_services.Count - 1].Id);
                    var characteristics = await _service.GetCharacteristicsAsync();
                    string sasToken = Preferences.Get("SAS", String.Empty);

                    string dnm = Preferences.Get("Device", String.Empty);
                    // Same seconds-to-milliseconds conversion as in PK_send; input that is not a
                    // number throws and reaches the inner catch.
                    int delay = int.Parse(msg.Text) * 1000;

                    sasToken = username.Text + "," + password.Text + "," + delay + "," + sasToken + "," + dnm + ",";

                    ICharacteristic characteristic = await _service.GetCharacteristicAsync(characteristics[(characteristics.Count) - 1].Id);
                    byte[] arr = Encoding.ASCII.GetBytes(sasToken);
                    await characteristic.WriteAsync(arr);

                    await DisplayAlert("SAS Token", "SAS Token sent", "OK");
                    IsBusy = false;

                }
                catch (Exception ex)
                {
                    IsBusy = false;
                    logger.LogError(ex, "Error in Init method");
                    Console.WriteLine(ex);
                    await DisplayAlert("Configuration", "SAS Details Not Copied", "OK");
                }

            }
        }
        catch (Exception ex)
        {
            // Reached only for exceptions thrown outside the inner try block.
            IsBusy= false;
            logger.LogError(ex, "Error in Init method");
            Console.WriteLine(ex);
            await DisplayAlert("Configuration", "Please Check If the device is on", "OK");
        }

    }

    /// <summary>
    /// Writes the stored OTA URL with a trailing comma to the last characteristic of the last
    /// service. The Wi-Fi entries must be filled in, but they are not part of the payload.
    /// </summary>
    private async void OTA_Clicked(object sender, EventArgs e)
    {
        try
        {

            IsBusy = true;
            if (string.IsNullOrEmpty(username.Text) || string.IsNullOrEmpty(password.Text))
            {
                IsBusy = false;
                await DisplayAlert("Configuration", "Please Check WIFI Credential", "OK");
            }
            else
            {
                try
                {

                    _services = await _device.GetServicesAsync();

                    _service = await _device.GetServiceAsync(_services[_services.Count - 1].Id);
                    var characteristics = await _service.GetCharacteristicsAsync();

                    String ota_url = Preferences.Get("OTA_url", String.Empty) + ",";

                    ICharacteristic characteristic = await _service.GetCharacteristicAsync(characteristics[(characteristics.Count) - 1].Id);
                    byte[] arr = Encoding.ASCII.GetBytes(ota_url);
                    await characteristic.WriteAsync(arr);

                    await DisplayAlert("OTA URL", "OTA URL sent", "OK");
                    IsBusy = false;
                }
                catch (Exception ex)
                {
                    IsBusy = false;
                    logger.LogError(ex, "Error in Init method");
                    Console.WriteLine(ex);
                    await DisplayAlert("Configuration", "OTA Details Not Copied", "OK");
                }

            }
        }
        catch (Exception ex)
        {
            IsBusy = false;
            logger.LogError(ex, "Error in Init method");
            Console.WriteLine(ex);
            await DisplayAlert("Configuration", "Please Check If the device is on", "OK");
        }

    }

    /// <summary>
    /// Writes "ON" to the last characteristic of the last service; any failure shows the same
    /// device-check alert.
    /// </summary>
    private async void on_Clicked(object sender, EventArgs e)
    {
        try
        {

            _services = await _device.GetServicesAsync();

            _service = await _device.GetServiceAsync(_services[_services.Count - 1].Id);
            var characteristics = await _service.GetCharacteristicsAsync();


            ICharacteristic characteristic = await _service.GetCharacteristicAsync(characteristics[(characteristics.Count) - 1].Id);
            byte[] arr = Encoding.ASCII.GetBytes("ON");
            await characteristic.WriteAsync(arr);

            await DisplayAlert("Configuration", "Power On", "OK");
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Error in Init method");
            Console.WriteLine(ex);
            await DisplayAlert("Configuration", "Please Check If the device is on", "OK");
        }

    }
    /// <summary>
    /// Replaces the default back action with a pop to the navigation root; returning true stops the
    /// system from also popping this page.
    /// </summary>
    protected override bool OnBackButtonPressed()
    {
        IsBusy = false;
        this.Navigation.PopToRootAsync(); // MainPage is the root
        return true;  // Prevent the default back navigation
    }

    /// <summary>
    /// Writes "OFF" through the same service and characteristic lookup as on_Clicked.
    /// </summary>
    private async void off_Clicked(object sender, EventArgs e)
    {
        try
        {

            _services = await _device.GetServicesAsync();

            _service = await _device.GetServiceAsync(_services[_services.Count - 1].Id);
            var characteristics = await _service.GetCharacteristicsAsync();


            ICharacteristic characteristic = await _service.GetCharacteristicAsync(characteristics[(characteristics.Count) - 1].Id);
            byte[] arr = Encoding.ASCII.GetBytes("OFF");
            await characteristic.WriteAsync(arr);

            await DisplayAlert("Configuration", "Power Off", "OK");
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Error in Init method");
            Console.WriteLine(ex);
            await DisplayAlert("Configuration", "Please Check If the device is on", "OK");
        }

    }

    // Define a simple nested class for username-password pairs
    private class Credential
    {
        /// <summary>
        /// System.Text.Json uses these property names as JSON keys, so renaming them makes
        /// previously stored history deserialize with empty fields.
        /// </summary>
        public string Username { get; set; }
        public string Password { get; set; }
    }
}
