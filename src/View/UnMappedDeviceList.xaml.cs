/*
 * Shows devices fetched from the REST service and lets the user map one to the device UID stored
 * in preferences. The constructor builds the UI and starts an async fetch that fills the bound
 * collection, and Refresh repeats that fetch. Selecting a row, by tapping it or through its Map
 * button, checks that the Bluetooth-connected UID equals the stored UID and asks for confirmation.
 * It then calls CreateMapping, loads the mapped device, stores its primary key and identity, and
 * opens the configuration page. Errors in either flow are logged with a fresh operation ID and
 * shown in a popup carrying that ID.
 */
namespace SolreTor.View;
using System.Collections.ObjectModel;
using Microsoft.Extensions.Logging;
using SolreTor.Model;

public partial class UnMappedDeviceList : ContentPage, IDisposable
{

    /// <summary>
    /// Latest fetch response, replaced on each fetch.
    /// </summary>
    GetUnMappedDevice unmappedDevicesResult;
    /// <summary>
    /// Rows bound to lv, each holding the Id and DeviceIdentity copied from one response item.
    /// </summary>
    ObservableCollection<devicelist> deviceList;
    /// <summary>
    /// Read once when the page is created and used only in log lines.
    /// </summary>
    string phone_uniqueId = Preferences.Get("UniqueIdKey", string.Empty);
    /// <summary>
    /// Row chosen in the latest selection, used for the mapping call and the device lookup.
    /// </summary>
    private devicelist selectedDevice;

    // DI logger
    private readonly Microsoft.Extensions.Logging.ILogger<UnMappedDeviceList> logger;

    /// <summary>
    /// Set on the first Dispose so later calls do nothing.
    /// </summary>
    private bool disposed;

    public UnMappedDeviceList()
    {
        // DI logger
        logger = ServiceHelper.GetService<Microsoft.Extensions.Logging.ILogger<UnMappedDeviceList>>();
        logger.LogInformation("Unmapped Device Page Called");

        // Build UI first to avoid XamlC nulls
        InitializeComponent();

        // XAML bindings resolve against this page, so they can reach members such as IsBusy.
        BindingContext = this;

        // The method is async void, so the constructor continues without waiting and the method
        // handles its own errors.
        FetchAndDisplayUnmappedDevices();
        NavigationPage.SetHasNavigationBar(this, true);

        deviceList = new ObservableCollection<devicelist>(); // Create a new collection
        lv.ItemsSource = deviceList;
        SerielKey = Preferences.Get("deviceUid", string.Empty);

    }
    /// <summary>
    /// Reloaded from preferences on every selection, so a UID changed elsewhere is picked up.
    /// </summary>
    private string deviceUid;
    private string SerielKey;

    /// <summary>
    /// Row model holding only the two values the list shows and the mapping needs.
    /// </summary>
    public class devicelist
    {
        public long Id { get; set; }
        public string DeviceIdentity { get; set; }

    }
    private async void FetchAndDisplayUnmappedDevices()
    {
        // Generate operation ID
        string operation_id = Guid.NewGuid().ToString();
        try
        {
            this.IsBusy = true;
            logger.LogInformation("Fetching unmapped devices...");
            // GetUnMappedDevice 
            unmappedDevicesResult = await App.RestService.GetUnMapedDeviceAsync();

            // A null response is treated as an expired session and sends the user to the login
            // page.
            if (unmappedDevicesResult != null)
            {
                deviceList.Clear();

                foreach (var device in unmappedDevicesResult.result.Items)
                {
                    deviceList.Add(new devicelist
                    {
                        Id = device.Id,
                        DeviceIdentity = device.DeviceIdentity.ToString()
                    });

                    logger.LogInformation($"Unmapped Device ID: {device.Id}, Device Identity: {device.DeviceIdentity}");
                }

                // Set ListView ItemsSource
                lv.ItemsSource = null;
                // Clearing ItemsSource before setting it again makes the ListView rebind to the
                // refilled collection.
                lv.ItemsSource = deviceList;
            }
            else
            {
                // Cleared before the alert so the busy indicator does not show behind it.
                this.IsBusy = false;

                logger.LogWarning("Unmapped devices result is null. Prompting login.");
                await DisplayAlert("warning", $"Please login again.", "OK");
                await Navigation.PushAsync(new LoginPage());
            }

            // Get total memory allocated now
            long totalMemory = GC.GetTotalMemory(false); // false = don't force a GC
            // GetTotalMemory(false) reports the current allocation without forcing a collection.
            logger.LogInformation($"Total memory allocated now: {totalMemory} bytes,\nPhone Unique ID: {phone_uniqueId},\nOperation ID:{operation_id}");
        }
        catch (Exception ex)
        {
            logger.LogError("Operation ID: " + operation_id + ", Error: " + ex.Message.ToString());

            // The second argument is passed as true; the operation ID in the message lets the
            // user's report be matched to the log entry.
            var popup = new CustomPopup("Error: " + ex.Message + "\nOperation ID: " + operation_id, true);
            CommunityToolkit.Maui.Views.PopupExtensions.ShowPopupAsync<CustomPopup>(Microsoft.Maui.Controls.Application.Current.MainPage, popup);

        }
        finally
        {
            // Runs on success, null and exception paths alike, so the busy flag never stays set.
            this.IsBusy = false;

        }
    }

    /// <summary>
    /// Returning true consumes the back press, so the default pop does not happen and MainPage is
    /// pushed on top of the stack instead.
    /// </summary>
    protected override bool OnBackButtonPressed()
    {
        this.IsBusy = false;
        Navigation.PushAsync(new MainPage());
        return true;
    }


    private async void lv_ItemSelected(object sender, SelectedItemChangedEventArgs e)
    {
        // Generate operation ID
        String operation_id = Guid.NewGuid().ToString();
        try
        {
            // Setting SelectedItem to null at the end of this handler raises the event again; this
            // check skips that second call.
            if (lv.SelectedItem != null)
            {

                IsBusy = true;

                selectedDevice = lv.SelectedItem as devicelist;

                var connectedDeviceUid = Preferences.Get("deviceConnected", string.Empty);
                deviceUid = Preferences.Get("deviceUid", string.Empty);

                // For example, if "deviceConnected" holds A and "deviceUid" holds B, the user gets
                // the mismatch alert and no mapping call is made.
                if (connectedDeviceUid != deviceUid)
                {
                    await DisplayAlert("Error", $"Bluetooth device and QR code device don't match", "OK");
                }
                else
                {
                    var result = await DisplayAlert("Info", $"Do you wish to Map\n{deviceUid} \nwith\n{selectedDevice.DeviceIdentity}", "Yes", "No");
                    if (result)
                    {
                        // Call CreateMapping with the selected device and deviceUid 
                        var mappingResult = await App.RestService.CreateMapping(selectedDevice.DeviceIdentity, deviceUid);


                        // The mapping counts only when a response came back and its Success flag
                        // is true.
                        if (mappingResult != null && mappingResult.Success)
                        {
                            // Mapping is successful

                            await DisplayAlert("Info", "Device Mapped Successfully", "OK");

                            var getDevice = await App.RestService.GetDeviceByIdentityAsync(selectedDevice.DeviceIdentity);

                            // The primary key and the device identity must both be present before
                            // anything is stored or the page moves on.
                            if (getDevice != null && getDevice.result?.Authentication?.PrimaryKey != null && getDevice != null && getDevice.result?.DeviceIdentity != null)
                            {
                                // Later pages read the key under "primaryKey" and the identity
                                // under "Device".
                                Preferences.Set("primaryKey", getDevice.result.Authentication.PrimaryKey.ToString());
                                Console.WriteLine("primaryKey saved");

                                // Save the device in preference 
                                Preferences.Set("Device", getDevice.result.DeviceIdentity);

                                await Navigation.PushAsync(new ConfigurePage()); //Navigating to my destination page   
                            }
                            else
                            {
                                // Invalid device response for DeviceIdentity
                                logger.LogWarning("Invalid device response for DeviceIdentity: {DeviceIdentity}", selectedDevice.DeviceIdentity);
                                // Shows the raw result, then its primary key, then a generic
                                // message.
                                await DisplayAlert("Error", $"{getDevice?.result}", "OK");
                                await DisplayAlert("Error", $"{getDevice?.result?.Authentication?.PrimaryKey}", "OK");
                                await DisplayAlert("Error", "Invalid device response", "OK");
                            }
                        }
                        else
                        {
                            // Mapping failed
                            logger.LogWarning("Mapping failed for device: {DeviceIdentity}", selectedDevice.DeviceIdentity);
                            await DisplayAlert("Info", "Device not mapped", "OK");
                        }
                    }
                    else
                    {
                        await DisplayAlert("Result", "You cancelled the mapping request", "OK");
                    }
                }
                // Clear the selection
                lv.SelectedItem = null;
                // Reached after every selection outcome that does not throw, including a mismatch,
                // a refusal and a failed mapping.
                IsBusy = false;

                // Get total memory allocated now
                long totalMemory = GC.GetTotalMemory(false); // false = don't force a GC
                logger.LogInformation($"Total memory allocated now: {totalMemory} bytes,\nPhone Unique ID: {phone_uniqueId},\nOperation ID:{operation_id}");


            }

        }
        catch (Exception ex)
        {
            // This handler has no finally, so the catch must clear the busy flag itself.
            IsBusy = false;
            logger.LogError("Operation ID: " + operation_id + ", Error: " + ex.Message.ToString());
            var popup = new CustomPopup("Error: " + ex.Message + "\nOperation ID: " + operation_id, true);
            CommunityToolkit.Maui.Views.PopupExtensions.ShowPopupAsync<CustomPopup>(Microsoft.Maui.Controls.Application.Current.MainPage, popup);

        }
    }




    /// <summary>The row's Map button maps its device as a tap on the row does.</summary>
    private void Map_Clicked(object sender, EventArgs e) => lv.SelectedItem = ((Button)sender).BindingContext;

    /// <summary>
    /// Clearing the list first empties the view at once while the new fetch runs.
    /// </summary>
    private void Refresh_Clicked(object sender, EventArgs e)
    {
        this.IsBusy = true;

        // Clear old items to prevent duplicating
        deviceList.Clear();

        // The fetch clears the list again when its response arrives, so a refresh never adds
        // duplicate rows.
        FetchAndDisplayUnmappedDevices();
    }

    /// <summary>
    /// Standard dispose pattern: the finalizer call is suppressed because cleanup has already run.
    /// </summary>
    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }

    protected virtual void Dispose(bool disposing)
    {
        if (!disposed)
        {
            if (disposing)
            {
                // Runs only when disposing explicitly, because the finalizer path must not touch
                // other managed objects.
                lv.ItemSelected -= lv_ItemSelected;
            }
            disposed = true;
        }
    }

    ~UnMappedDeviceList()
    {
        // Passes false, so the finalizer does nothing beyond setting the disposed flag.
        Dispose(false);
    }
    
}
