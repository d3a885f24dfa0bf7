/*
 * A MAUI page lists devices from the REST service one screen-sized page at a time. When a device
 * is tapped, it stores that device's id, identity and primary key in Preferences and opens
 * MainPage. The constructor sizes the page and starts Init, which checks the stored API host and
 * token, fetches a page, computes the last page index and has DeviceDataAsync rebuild the bound
 * collection from the shared result field. Back and Next fetch pages directly, and Refresh goes
 * back through Init. The cts field is shared by Init, the back-button handler and OnDisappearing.
 * Errors are logged and shown in a popup tagged with a fresh operation GUID.
 */
using CommunityToolkit.Maui.Views;
using Microsoft.Extensions.Logging;
using SolreTor.Model;
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Device = Microsoft.Maui.Controls.Device;

namespace SolreTor.View;

public partial class DeviceList : ContentPage, IDisposable
{
    /// <summary>
    /// Holds the last fetched page response; DeviceDataAsync reads this field, so it must be
    /// assigned before that method is called.
    /// </summary>
    GetAllDevice result;
    devicelist selectedDevice;
    ObservableCollection<devicelist> deviceList;
    private long total_items;
    /// <summary>
    /// Zero-based; the label adds one for display.
    /// </summary>
    private long current_page = 0;
    /// <summary>
    /// Zero-based index of the last page, not a page count, and only Init sets it.
    /// </summary>
    private long total_page;
    int itemsPerPage;
    /// <summary>
    /// Read once at construction and only written into the memory log lines.
    /// </summary>
    string phone_uniqueId = Preferences.Get("UniqueIdKey", string.Empty);
    private readonly ILogger<DeviceList> logger;
    private bool disposed = false;
    private bool _isNavigationVisible;
    private bool isLoading;

    public bool IsNavigationVisible
    {
        get => _isNavigationVisible;
        set
        {
            _isNavigationVisible = value;
            // Goes through the page's notification so XAML bindings on this BindingContext
            // refresh.
            OnPropertyChanged(nameof(IsNavigationVisible));
        }
    }

    public bool IsLoading
    {
        get => isLoading;
        set
        {
            isLoading = value;
            OnPropertyChanged(nameof(IsLoading));
        }
    }

    CancellationTokenSource cts;

    public DeviceList()
    {
        InitializeComponent();
        // The page binds to itself, so the IsNavigationVisible and IsLoading setters below reach
        // the bindings.
        BindingContext = this;
        IsNavigationVisible = false;
        NavigationPage.SetHasNavigationBar(this, true);

        var displayInfo = DeviceDisplay.MainDisplayInfo;
        double screenHeight = displayInfo.Height / displayInfo.Density;
        double per_list_height = 80;
        // For example, a 2400-pixel-high display at density 3 is 800 units, and 800 / 80 gives 10
        // rows per page.
        itemsPerPage = (int)(screenHeight / per_list_height);

        deviceList = new ObservableCollection<devicelist>();
        lv.ItemsSource = deviceList;

        // Resolved before Init starts, because Init logs immediately.
        logger = ServiceHelper.GetService<ILogger<DeviceList>>();
        // Not awaited; Init catches its own exceptions.
        _ = Init(0);
    }

    private async Task Init(long pageNumber)
    {
        string operation_id = Guid.NewGuid().ToString();
        try
        {
            logger.LogInformation("Device List Page Called");
            // Cancelling the previous source makes any still-pending earlier Init discard its
            // result.
            cts?.Cancel();
            cts = new CancellationTokenSource();

            string isApi = Preferences.Get("api", string.Empty);
            string isAccessKey = Preferences.Get("accessToken", string.Empty);

            if (string.IsNullOrEmpty(isApi) || string.IsNullOrEmpty(isAccessKey))
            {
                logger.LogWarning("API Hostname or Access Token is missing.");
                await DisplayAlert("warning", "Please login again.", "OK");
                await Navigation.PushAsync(new LoginPage());
                return;
            }

            IsBusy = true;
            // loadCts keeps this load's own source, so a later replacement of cts does not change
            // which load the check below refers to.
            var loadCts = cts = new CancellationTokenSource(); // Reset token
            result = await App.RestService.GetAllDeviceAsync(pageNumber, itemsPerPage);

            // The request receives no token, so this check only discards a result whose load was
            // cancelled while the request was pending (by leaving the page or by a newer load).
            if (loadCts.IsCancellationRequested)
            {
                IsBusy = false;
                return;
            }

            // A null response or null result is treated as a lost session and sends the user to
            // login.
            if (result == null || result.result == null)
            {
                logger.LogWarning("Failed to retrieve device list. Prompting login.");
                await DisplayAlert("warning", "Please login again.", "OK");
                await Navigation.PushAsync(new LoginPage());
                return;
            }

            // With no items the method returns before total_page, current_page or the label are
            // updated.
            if (result.result.Items == null || !result.result.Items.Any())
            {
                logger.LogInformation("Device list is empty. Showing appropriate message to the user.");
                await DisplayAlert("Info", "No devices found.", "OK");
                return;
            }

            total_items = result.result.TotalCount;
            // For example, 25 items at 10 per page gives Ceiling(2.5) = 3, minus one is 2, the
            // last zero-based page index.
            total_page = (int)Math.Ceiling((double)total_items / itemsPerPage) - 1;
            // Set only after a successful fetch, so a failed load keeps the previous page number.
            current_page = pageNumber;
            await DeviceDataAsync();
            UpdatePageNumberLabel();

            long allocatedMemory = GC.GetTotalMemory(false);
            logger.LogInformation($"Total memory allocated now: {allocatedMemory} bytes,\nPhone Unique ID: {phone_uniqueId},\nOperation ID:{operation_id}");
        }
        catch (Exception ex)
        {
            HandleError(operation_id, ex);
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Rebuilds the same collection instance that lv uses as ItemsSource, so the Clear and Add
    /// calls update the list in place. Nothing is awaited inside, so it completes synchronously. It
    /// returns the collection, or null after an error.
    /// </summary>
    private async Task<ObservableCollection<devicelist>> DeviceDataAsync()
    {
        string operation_id = Guid.NewGuid().ToString();
        try
        {
            deviceList.Clear();

            if (result?.result?.Items != null)
            {
                for (int i = 0; i < result.result.Items.Length; i++)
                {
                    deviceList.Add(new devicelist()
                    {
                        Id = result.result.Items[i].Id,
                        DeviceIdentity = result.result.Items[i].DeviceIdentity.ToString(),
                    });
                }
            }
            // The navigation controls appear once any page has been loaded.
            IsNavigationVisible = true;

            logger.LogInformation($"Loaded {deviceList.Count} devices.");
            long totalmemory = GC.GetTotalMemory(false);
            logger.LogInformation($"Total memory allocated now: {totalmemory} bytes,\nPhone Unique ID: {phone_uniqueId},\nOperation ID:{operation_id}");
            return deviceList;
        }
        catch (Exception ex)
        {
            HandleError(operation_id, ex);
            return null;
        }
        finally
        {
            IsBusy = false;
        }
    }

    private async void lv_ItemSelected(object sender, SelectedItemChangedEventArgs e)
    {
        string operation_id = Guid.NewGuid().ToString();
        try
        {
            if (lv.SelectedItem != null)
            {
                selectedDevice = lv.SelectedItem as devicelist;
                // Stored before PK_Clicked runs, because PK_Clicked reads the id back from
                // Preferences rather than taking a parameter.
                Preferences.Set("DeviceId", selectedDevice.Id);
                Preferences.Set("DeviceIdentity", selectedDevice.DeviceIdentity);
                logger.LogInformation($"Device Selected: {selectedDevice.DeviceIdentity} with ID {selectedDevice.Id}");
                await PK_Clicked();
                long totalmemory = GC.GetTotalMemory(false);
                logger.LogInformation($"Total memory allocated now: {totalmemory} bytes,\nPhone Unique ID: {phone_uniqueId},\nOperation ID:{operation_id}");
                // Reached even when PK_Clicked failed, since PK_Clicked handles its own
                // exceptions.
                await Navigation.PushAsync(new MainPage());
            }
        }
        catch (Exception ex)
        {
            HandleError(operation_id, ex);
        }
        finally
        {
            IsBusy = false;
        }
    }

    private async Task PK_Clicked()
    {
        string operation_id = Guid.NewGuid().ToString();
        try
        {
            long deviceId = Preferences.Get("DeviceId", 0L);
            logger.LogInformation($"Fetching Device details for ID: {deviceId}");
            // Convert.ToInt32 throws OverflowException for ids outside the int range; the catch
            // below reports it.
            int deviceid = Convert.ToInt32(deviceId);
            GetDeviceById response = await App.RestService.GetDeviceByIdAsync(deviceid);
            IsBusy = false;
            // The primary key and identity saved here are what later pages read from Preferences.
            string primary = response.result.Authentication.PrimaryKey.ToString();
            Preferences.Set("primaryKey", primary);
            Preferences.Set("Device", response.result.DeviceIdentity);
            string resp = response.result.DeviceIdentity;
            await DisplayAlert("Info", "Primary key of " + resp + "  copied", "OK");
            long totalmemory = GC.GetTotalMemory(false);
            logger.LogInformation($"Total memory allocated now: {totalmemory} bytes,\nPhone Unique ID: {phone_uniqueId},\nOperation ID:{operation_id}");
        }
        catch (Exception ex)
        {
            IsBusy = false;
            HandleError(operation_id, ex);
        }
    }

    private void HandleError(string operation_id, Exception ex)
    {
        logger.LogError("Operation ID: " + operation_id + ", Error: " + ex.Message);
        // Shown on the application's main page and not awaited, so the caller continues at once.
        CustomPopup popup = new CustomPopup("Error: " + ex.Message + "\nOperation ID: " + operation_id, true);
        Microsoft.Maui.Controls.Application.Current.MainPage.ShowPopupAsync(popup);
    }

    void ImageButton_Clicked(object sender, EventArgs e)
    {
        logger.LogInformation("Navigating to MainPage.");
        Navigation.PushAsync(new MainPage());
    }

    private void Refresh_Clicked(object sender, EventArgs e)
    {
        IsBusy = true;
        deviceList.Clear();
        // Reloads the current page through Init, so the credential check and cancellation apply;
        // not awaited.
        Init(current_page);
    }

    private void UpdatePageNumberLabel()
    {
        // For example, current_page 0 with total_page 2 shows "(1/3)".
        pageNumberLabel.Text = $"({current_page + 1}/{total_page + 1})";
    }

    private async void Back_Clicked(object sender, EventArgs e)
    {
        // Decrements first and undoes it if the result is below zero. This path bypasses Init, so
        // cts, the credential check and total_page are untouched.
        current_page--;
        if (current_page < 0)
        {
            await DisplayAlert("Pagination Error", "Cannot Go back", "Ok");
            current_page++;
            UpdatePageNumberLabel();
        }
        else
        {
            deviceList.Clear();
            IsBusy = true;
            result = await App.RestService.GetAllDeviceAsync(current_page, itemsPerPage);
            await DeviceDataAsync();
            UpdatePageNumberLabel();
            IsBusy = false;
        }
    }

    private async void Next_Clicked(object sender, EventArgs e)
    {
        current_page++;
        // Moving past the last zero-based index shows an alert and restores the page number.
        if (current_page > total_page)
        {
            await DisplayAlert("Pagination Error", "No more items", "Ok");
            current_page--;
        }
        else
        {
            IsBusy = true;
            deviceList.Clear();
            result = await App.RestService.GetAllDeviceAsync(current_page, itemsPerPage);
            await DeviceDataAsync();
            UpdatePageNumberLabel();
        }
    }

    protected override bool OnBackButtonPressed()
    {
        // The confirmation dialog is async, so the actual pop happens later on the main thread.
        Device.BeginInvokeOnMainThread(async () =>
        {
            var answer = await DisplayAlert("Confirm", "Are you sure you want to go back?", "Yes", "No");
            if (answer)
            {
                // Cancels any pending Init so its result is discarded after leaving.
                cts?.Cancel();
                cts = null;
                await Navigation.PopAsync();
            }
        });
        // Returning true consumes the hardware back press; navigation happens only if the user
        // confirms.
        return true;
    }

    public event PropertyChangedEventHandler PropertyChanged;

    protected void OnPropertyChanged([CallerMemberName] string propertyName = null)
    {
        // Raised through the page's own notification, the one bindings listen to.
        base.OnPropertyChanged(propertyName);
    }

    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }

    protected virtual void Dispose(bool disposing)
    {
        // The disposed flag makes repeated calls do nothing.
        if (!disposed)
        {
            // Managed cleanup runs only for an explicit Dispose; the finalizer path skips touching
            // the list and the control.
            if (disposing)
            {
                deviceList?.Clear();
                (logger as IDisposable)?.Dispose();
                lv.ItemSelected -= lv_ItemSelected;
            }
            disposed = true;
        }
    }
    ~DeviceList()
    {
        Dispose(false);
    }

    protected override void OnDisappearing()
    {
        base.OnDisappearing();
        // Cancelling here lets a pending Init drop its result once the page is no longer visible.
        cts?.Cancel();
        cts = null;
        IsBusy = false;
    }

    /// <summary>
    /// Row model for the list, holding only the id and identity copied from the service response.
    /// </summary>
    public class devicelist
    {
        public long Id { get; set; }
        public string DeviceIdentity { get; set; }
    }
}
