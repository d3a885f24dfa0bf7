/*
 * Shows a dashboard page for one selected device. The constructor wires the device into the child
 * controls and obtains a logger, a view model and the REST service. It then queues three async
 * jobs on the page dispatcher: loading the telemetry item names, loading the chart with saved
 * settings and then fetching connection status, and loading the table data. It also starts a
 * one-minute timer that polls the connection status. The jobs share `_viewModel.TelemetryItems`,
 * which `Init` fills and the chart job polls for, and `_isInitialLoading`, which keeps the timer
 * idle until a loading job finishes. Chart settings are stored in `Preferences` under keys built
 * from the device name.
 */
using System.Collections.ObjectModel;
using System.Collections.Generic;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Storage;
using SolreTor.Data;
using SolreTor.Model;
using SolreTor.Services;
using SolreTor.View.Controls;
using SolreTor.View.Models;
using Microsoft.Maui.Graphics;
using System.Threading.Tasks;
using System;
using Microsoft.Extensions.Logging;
using System.Diagnostics;
using System.Linq;
using System.Windows.Input;

namespace SolreTor.View;

public partial class DeviceDashboard : ContentPage
{
    /// <summary>
    /// Carousel item source, assigned in the constructor before `DownloadImages` runs. The carousel
    /// keeps a reference to this instance, so replacing the field with a new collection would
    /// detach it from the carousel.
    /// </summary>
    ObservableCollection<ImageSource> imagesCollection = new ObservableCollection<ImageSource>();
    private readonly ILogger<DeviceDashboard> _logger;
    private readonly DeviceDashboardViewModel _viewModel;
    private readonly DeviceListModel _selectedDevice;
    private readonly RestService _restService;
    /// <summary>
    /// Starts true, so the timer's first tick at time zero returns without a request. Whichever of
    /// the two dispatched loading jobs reaches its assignment first clears it.
    /// </summary>
    private bool _isInitialLoading = true;
    public TelemetryResponse ConnectionData { get; private set; }
    public ObservableCollection<TelemetryDataPoint> TelemetryData { get; set; } = new ObservableCollection<TelemetryDataPoint>();
    public ObservableCollection<TelemetryGridData> TelemetryGridData { get; set; } = new ObservableCollection<TelemetryGridData>();
    public ICommand RefreshConnectionCommand { get; private set; }
    /// <summary>
    /// Rebuilt on each `LoadChartDataWithDefaultValues` call. Only items named "NET_Stat" are
    /// added, so it holds zero or more copies of that one string.
    /// </summary>
    List<string> NetStatArray = new List<string>();
    public string NodeAtTele { get; set; } = "";
    /// <summary>
    /// Kept in a field so the timer stays referenced for the page's lifetime. Its callbacks run on
    /// thread-pool threads, which is why `UpdateConnectionStatus` switches to the main thread.
    /// </summary>
    private System.Threading.Timer _refreshTimer;


    /// <summary>
    /// Throws if `selectedDevice` is null or if the view model or REST service cannot be obtained.
    /// Every exception goes through `HandleError` and is rethrown, so the code that creates the
    /// page must handle a failed construction.
    /// </summary>
    public DeviceDashboard(DeviceListModel selectedDevice)
    {
        // A fresh GUID tags this construction attempt in `HandleError`.
        string operation_id = Guid.NewGuid().ToString();
        try
        {
            InitializeComponent();
            // The source is set before `DownloadImages` so that images added to the collection
            // show up in the carousel.
            ImageCarousel.ItemsSource = imagesCollection;
            // Validate the selected device parameter
            if (selectedDevice == null)
            {
                // The null check runs after `InitializeComponent`. The exception goes to the outer
                // catch, which logs it and rethrows.
                throw new ArgumentNullException(nameof(selectedDevice));
            }

            _selectedDevice = selectedDevice;
            // The chart and grid controls get the same device object before any data is loaded.
            TelemetryChart.Device = selectedDevice;
            TelemetryGrid.Device = selectedDevice;
            DownloadImages();
            // Get the logger with error handling
            try
            {
                // A logger failure is swallowed. Every later use is `_logger?.`, so the page runs
                // without logging when this fails.
                _logger = ServiceHelper.GetService<ILogger<DeviceDashboard>>();
                _logger?.LogInformation("Logger initialized for DeviceDashboard");
            }
            catch (Exception logEx)
            {
                // Log to console if the logger itself fails
                System.Console.WriteLine($"Failed to get logger service: {logEx.Message}");
                // Continue without logger if it fails
            }

            // Create view model with error handling
            try
            {
                // A view model failure is wrapped and rethrown through the outer catch, which
                // aborts construction.
                _viewModel = new DeviceDashboardViewModel();
            }
            catch (Exception vmEx)
            {
                throw new InvalidOperationException("Could not initialize view model", vmEx);
            }
            // Its return value is not awaited here, so construction continues right away.
            LoadLocationDataAsync();

            // Create REST service with error handling
            try
            {
                // Read from the static `App.RestService`. A failure is wrapped and, like the view
                // model case, aborts construction.
                _restService = App.RestService;
            }
            catch (Exception restEx)
            {
                throw new InvalidOperationException("Could not initialize REST service", restEx);
            }

            BindBluetoothCards();
            // Initialize components in UI thread
            BindingContext = _viewModel;

            // The info card binds to the device model itself rather than to the view model set
            // just above. A missing card only prints a console warning.
            if (DeviceInfoCard != null)
            {
                DeviceInfoCard.BindingContext = _selectedDevice;
            }
            else
            {
                System.Console.WriteLine("WARNING: DeviceInfoCard is null, skipping binding");
            }

            _logger?.LogInformation("DeviceDashboard initialized for Device: {DeviceName}", _selectedDevice.DeviceName);

            // Initialize with proper error handling for async methods
            SafeDispatch(async () =>
            {
                // Fills `_viewModel.TelemetryItems`, which the second job waits for.
                await Init(_selectedDevice.DeviceName);
            }, "Init");

            // Shows the overlay, waits 500 ms, and loads the chart. It then clears
            // `_isInitialLoading` and only after that fetches the first connection status, so the
            // status label waits for the chart load.
            SafeDispatch(async () =>
            {
                await MyOverlay.ShowAsync(); 
                await Task.Delay(500); 
                await LoadChartDataWithDefaultValues();
                _isInitialLoading = false; // Mark initial loading complete
                await FetchConnectionDataAsync();
            }, "LoadChartDataWithDefaultValues");
            // Runs alongside the second job, because both are queued and their awaits interleave.
            // This job alone hides the overlay, once its own table load is done, whatever stage
            // the chart job has reached.
            SafeDispatch(async () =>
            {
                 await Task.Delay(500);
                await LoadDataWithDefaultValues();
                _isInitialLoading =false;
                await MyOverlay.HideAsync();
            }, "LoadDataWithDefaultValues");


            // Setup auto-refresh timer (every 1 minute)
            _refreshTimer = new System.Threading.Timer(
              async _ =>
              {
                  // Fires at time zero and then every minute. The callback is an async lambda with
                  // nothing awaiting it, so the try/catch here is the last place an exception can
                  // be handled.
                  _logger?.LogInformation("Auto-refresh timer triggered at {Time}", DateTime.Now.ToString("HH:mm:ss"));
                  try
                  {
                      await ConnectionAutoRefreshAsync();
                      _logger?.LogInformation("Auto-refresh completed successfully");
                  }
                  catch (Exception ex)
                  {
                      _logger?.LogError(ex, "Auto-refresh failed");
                  }
              },
              null,
              TimeSpan.Zero, // Start immediately
              TimeSpan.FromMinutes(1) // Repeat every minute
);


        }
        catch (Exception ex)
        {
            // Log exception for debugging
            HandleError(operation_id, ex);

            // Log more detailed information for diagnosing the issue
            if (ex.InnerException != null)
            {
                // Only the inner exception's stack trace is written, and only to the console.
                System.Console.WriteLine($"Inner stack trace: {ex.InnerException.StackTrace}");
            }

            // A bare `throw` keeps the original stack trace.
            throw; // Rethrow to allow navigation to handle appropriately
        }
    }
    /// <summary>
    /// Posts the action to the page dispatcher and returns at once, so the constructor does not
    /// wait for the work. An exception is logged with `actionName` and not rethrown.
    /// </summary>
    private void SafeDispatch(Func<Task> action, string actionName)
    {
        Dispatcher.Dispatch(async () =>
        {
            try { await action(); }
            catch (Exception ex) { _logger?.LogError(ex, "Error in {Action}", actionName); }
        });
    }


    // Methods that now use safer async patterns
    private async Task Init(string device)
    {
        string operation_id = Guid.NewGuid().ToString();
        try
        {
            _logger?.LogInformation("Initializing telemetry data for {DeviceName}", device);
            // If this fails, `TelemetryItems` stays empty and the chart job gives up after its ten
            // polls.
            await _viewModel.LoadTelemetryData(device);
        }
        catch (Exception ex)
        {
            HandleError(operation_id, ex);
        }
    }

    private void OnLeftButtonClicked(object sender, EventArgs e)
    {
        // Stops at 0; pressing at the first item does nothing.
        if (TelemetryCarousel.Position > 0) TelemetryCarousel.Position--;
    }

    private void OnRightButtonClicked(object sender, EventArgs e)
    {
        // Casts `BindingContext`, which relies on the constructor having set it to the view model.
        // With 3 items the position moves only up to 2.
        var items = ((DeviceDashboardViewModel)BindingContext).TelemetryItems;
        if (items != null && TelemetryCarousel.Position < items.Count - 1) TelemetryCarousel.Position++;
    }

    private void OnChartMenuClicked(object sender, EventArgs e)
    {
        ChartMenuPopup.IsVisible = true;
    }

    private void OnCloseChartMenuClicked(object sender, EventArgs e)
    {
        ChartMenuPopup.IsVisible = false;
    }

    private void OnRuleColourSelectionClicked(object sender, EventArgs e)
    {
    }

    private void OnResetChartSettingsClicked(object sender, EventArgs e)
    {
        // Only resets the pickers to their first entries. Nothing is saved or reloaded until Apply
        // is clicked.
        RangePicker.SelectedIndex = 0;
        AggregationPicker.SelectedIndex = 0;
    }

    public static string GetApiHostname()
    {
        // Returns the "api" preference, or an empty string when it is unset, after printing a
        // warning.
        var hostname = Preferences.Get("api", string.Empty);
        if (string.IsNullOrEmpty(hostname))
        {
            System.Console.WriteLine("Warning: API Hostname is empty!");
        }

        return hostname;
    }

    /// <summary>
    /// As an async void event handler, nothing awaits it, so every error must be caught here.
    /// </summary>
    private async void OnApplyChartSettingsClicked(object sender, EventArgs e)
    {
        try
        {
            // The popup closes before loading, so a load error surfaces with the menu already
            // closed.
            ChartMenuPopup.IsVisible = false;

            // `as string` gives null when nothing is selected. `LoadChartData` then shows an alert
            // and returns without fetching.
            var selectedRange = RangePicker.SelectedItem as string;
            var selectedAggregation = AggregationPicker.SelectedItem as string;

            // Save settings to maintain across sessions
            SaveChartSettings(selectedRange, selectedAggregation);

            // Load chart data with selected settings
            await LoadChartData(selectedRange, selectedAggregation);
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "Error applying chart settings");
        }
    }

    private void OnTelemetryChartMenuRequested(object sender, EventArgs e)
    {
        ChartMenuPopup.IsVisible = true;
    }


    /// <summary>
    /// Save chart settings to preferences
    /// </summary>
    private void SaveChartSettings(string range, string aggregation)
    {
        try
        {
            // Devices with no name share the "default" key suffix.
            var deviceName = _selectedDevice?.DeviceName ?? "default";

            // Create a dictionary of settings for this device
            var settingsKey = $"chart_range_{deviceName}";
            // For a device named Pump1 the keys are "chart_range_Pump1" and
            // "chart_aggregation_Pump1".
            var aggregationKey = $"chart_aggregation_{deviceName}";

            // Save range and aggregation
            Preferences.Set(settingsKey, range);
            Preferences.Set(aggregationKey, aggregation);

            _logger?.LogInformation("Saved chart settings for device {DeviceName}: Range={Range}, Aggregation={Aggregation}",
                deviceName, range, aggregation);
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "Error saving chart settings to preferences");
            System.Console.WriteLine("Error saving chart settings: " + ex.Message);

            // Don't throw here - we want to continue even if saving settings fails
        }
    }

    /// <summary>
    /// Load chart settings from preferences
    /// </summary>
    private (string Range, string Aggregation) LoadChartSettings()
    {
        try
        {
            var deviceName = _selectedDevice?.DeviceName ?? "default";

            // Keys for device-specific settings
            var settingsKey = $"chart_range_{deviceName}";
            var aggregationKey = $"chart_aggregation_{deviceName}";


            // Load settings with defaults if not found
            string range = Preferences.Get(settingsKey, "Last 5 minutes");
            // Absent keys give "Last 5 minutes" and "AVG", the same pair the catch returns.
            string aggregation = Preferences.Get(aggregationKey, "AVG");

            _logger?.LogInformation("Loaded saved chart settings for device {DeviceName}: Range={Range}, Aggregation={Aggregation}",
                deviceName, range, aggregation);

            return (range, aggregation);
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "Error loading chart settings from preferences");
            System.Console.WriteLine("Error loading chart settings: " + ex.Message + "`");

            // Return defaults on error
            return ("Last 5 minutes", "AVG");
        }
    }


    private async Task LoadChartDataWithDefaultValues()
    {
        string operation_id = Guid.NewGuid().ToString();
        
        try
        {
            _logger?.LogInformation("Loading chart data with saved or default values...");
            // Wait until TelemetryItems is populated
            int attempts = 0;
            // Polls up to 10 times at 500 ms, about 5 seconds, and stops early once items appear.
            // If the list is still empty after that, nothing is loaded.
            while ((_viewModel.TelemetryItems == null || _viewModel.TelemetryItems.Count == 0) && attempts < 10)
            {
                await Task.Delay(500);
                attempts++;
                _logger?.LogInformation("Waiting for TelemetryItems to be populated, attempt {Attempt}", attempts);
            }

            if (_viewModel.TelemetryItems == null || _viewModel.TelemetryItems.Count == 0)
            {
                _logger?.LogWarning("TelemetryItems is still null or empty after waiting");
                return;
            }
            // Cleared so that repeated calls do not accumulate entries.
            NetStatArray.Clear(); // Clear previous values instead of duplicating

            if (_viewModel.TelemetryItems != null && _viewModel.TelemetryItems.Any())
            {
                foreach (var item in _viewModel.TelemetryItems)
                {
                    if (item.Name == "NET_Stat")
                    {
                        _logger?.LogInformation("Found telemetry item: " + item.Name);
                        NetStatArray.Add(item.Name);
                    }
                }
                _logger?.LogInformation("NetStatArray contents: " + string.Join(", ", NetStatArray));
            }
            else
            {
                _logger?.LogWarning("TelemetryItems is null or empty");
            }

            // Load saved settings
            var settings = LoadChartSettings();
            var savedRange = settings.Range;
            var savedAggregation = settings.Aggregation;

            // Update UI pickers to match saved settings (without triggering selection events)
            // Only update if different to avoid unnecessary events
            if (RangePicker != null)
            {
                // A saved range not offered by the picker is replaced by the first entry, and that
                // replacement is what gets loaded. An empty picker leaves the saved value
                // unchanged.
                if (RangePicker.Items.Contains(savedRange))
                {
                    RangePicker.SelectedItem = savedRange;
                }
                else if (RangePicker.Items.Count > 0)
                {
                    // If saved range is not in the list, use the first item as default
                    savedRange = RangePicker.Items[0];
                    RangePicker.SelectedIndex = 0;
                }
            }

            // The same rule as for the range picker. The call that follows passes true as
            // `isInitialLoad`, so failures during startup are only logged.
            if (AggregationPicker != null)
            {
                if (AggregationPicker.Items.Contains(savedAggregation))
                {
                    AggregationPicker.SelectedItem = savedAggregation;
                }
                else if (AggregationPicker.Items.Count > 0)
                {
                    // If saved aggregation is not in the list, use the first item as default
                    savedAggregation = AggregationPicker.Items[0];
                    AggregationPicker.SelectedIndex = 0;
                }
            }

            // Load chart data with settings (marking as initial load)
            await LoadChartData(
                savedRange,
                savedAggregation,
                true);
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "Error loading chart data with default values: {Message}", ex.Message);
            System.Console.WriteLine("Error loading chart data with default values: " + ex.Message);
        }
    }

    private async Task FetchConnectionDataAsync()
    {
        string operation_id = Guid.NewGuid().ToString();
        try
        {
            _logger?.LogInformation("Fetching connection status for device: {DeviceName}", _selectedDevice.DeviceName);
            // A null response or a non-int `Telemetry` value leaves the label unchanged. The fetch
            // uses the same endpoint and device name as the timer's refresh.
            var connection = await _restService.FetchSingleConnectionAsync(ApiLinks.GetDeviceConnection(), _selectedDevice.DeviceName);
            _logger?.LogInformation("Received connection status: {Status}", connection?.Result?.Telemetry);
            if (connection?.Result?.Telemetry is int status)
            {
                _logger?.LogDebug("Connection status active: {Status}", status);
                UpdateConnectionStatus(status);
            }
        }
        catch (Exception ex)
        {
            HandleError(operation_id, ex);
        }
    }
    private void UpdateConnectionStatus(int status)
    {
        // Required because the timer's callback runs off the UI thread. `ConnectionTypeText` is
        // read only after `NetStatus` is set, so the label follows the new status.
        Microsoft.Maui.Controls.Device.BeginInvokeOnMainThread(() =>
        {
            _viewModel.NetStatus = status;
            // Set connection label properties  
            ConnectionLabel.Text = _viewModel.ConnectionTypeText;
            _logger?.LogInformation("UI Status Updated: " + _viewModel.ConnectionTypeText);
        });
    }

    private async Task ConnectionAutoRefreshAsync()
    {
        // While startup is loading, each tick does nothing; the startup job makes the first fetch
        // itself.
        if (_isInitialLoading) return;
        try
        {
            var connection = await _restService.FetchSingleConnectionAsync(ApiLinks.GetDeviceConnection(), _selectedDevice.DeviceName);
            if (connection?.Result?.Telemetry is int status)
            {
                UpdateConnectionStatus(status);
            }
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "Error in auto-refresh");
        }
    }

    /// <summary>
    /// With `isInitialLoad` true, every problem is only logged: no alert, no `HandleError`, and the
    /// popup is not touched.
    /// </summary>
    private async Task LoadChartData(string selectedRange, string selectedAggregation, bool isInitialLoad = false)
    {
        string operation_id = Guid.NewGuid().ToString();
        try
        {

            _logger?.LogInformation("Loading chart data with range: {Range}, aggregation: {Aggregation}",
                selectedRange, selectedAggregation);

            // Validate inputs
            // Validate inputs
            if (string.IsNullOrEmpty(selectedRange) || string.IsNullOrEmpty(selectedAggregation))
            {
                // Only show alert if this is not part of initial loading
                if (!isInitialLoad)
                {
                    await DisplayAlert("Error", "Range and aggregation values cannot be empty.", "OK");
                }
                return;
            }

            // Ensure we have telemetry items
            if (_viewModel.TelemetryItems == null || _viewModel.TelemetryItems.Count == 0)
            {
                _logger?.LogWarning("TelemetryItems is null or empty, cannot load chart data");
                if (!isInitialLoad)
                {
                    await DisplayAlert("Error", "No telemetry items available to display.", "OK");
                }
                return;
            }

            // Set view model properties
            _viewModel.SelectedRange = selectedRange;
            _viewModel.SelectedAggregation = selectedAggregation;            // Calculate date range
            // Times are UTC and formatted with a literal Z. For example, "Last 1 hour" at 12:00:00
            // sends from 11:00:00.000Z to 12:00:00.000Z. Unrecognised labels fall back to 5
            // minutes.
            var toDate = DateTime.UtcNow;
            DateTime fromDate;

            switch (selectedRange)
            {
                case "Last 5 minutes":
                    fromDate = toDate.AddMinutes(-5);
                    break;
                case "Last 10 minutes":
                    fromDate = toDate.AddMinutes(-10);
                    break;
                case "Last 15 minutes":
                    fromDate = toDate.AddMinutes(-15);
                    break;
                case "Last 1 hour":
                    fromDate = toDate.AddHours(-1);
                    break;
                case "Last 3 hours":
                    fromDate = toDate.AddHours(-3);
                    break;
                default:
                    fromDate = toDate.AddMinutes(-5); // Default to 5 minutes
                    break;
            }

            // Create chart configuration
            var chartConfig = new
            {
                from = fromDate.ToString("yyyy-MM-ddTHH:mm:ss.fffZ"),
                to = toDate.ToString("yyyy-MM-ddTHH:mm:ss.fffZ"),
                telemetry = _viewModel.TelemetryItems.Select(item => item.Name).ToArray(),
                device = _selectedDevice?.DeviceName,
                endpoint = "",
                aggregation = selectedAggregation,
                intervalMinutes = 1
            };

            // Fetch telemetry data
            var telemetryData = await _restService.FetchTelemetryDataAsync(chartConfig);

            // The request covers every name in `TelemetryItems` at a 1-minute interval. A null
            // result leaves both the chart and the popup as they were.
            if (telemetryData != null)
            {
                // Calls the view model's `ProcessTelemetryData`, not this page's method of the
                // same name.
                _viewModel.ProcessTelemetryData(telemetryData);

                // Only close the menu if this is not the initial load
                if (!isInitialLoad)
                {
                    ChartMenuPopup.IsVisible = false;
                }
            }
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "Error loading chart data: {Message}", ex.Message);
            System.Console.WriteLine("Error loading chart data: " + ex.Message);

            // For initial loads, we don't show an alert, just log the error
            if (!isInitialLoad)
            {
                HandleError(operation_id, ex);
            }
        }
    }

    /// <summary>
    /// Turns a response into one point per timestamp for each property and sends them all to the
    /// chart. A property whose value count differs from the timestamp count is skipped entirely.
    /// </summary>
    public void ProcessTelemetryData(TelemetryResponse telemetryData)
    {
        string operation_id = Guid.NewGuid().ToString();

        try
        {
            if (telemetryData?.Result?.Properties != null && telemetryData.Result.Timestamps != null)
            {
                var allData = new ObservableCollection<TelemetryDataPoint>();

                foreach (var property in telemetryData.Result.Properties)
                {
                    var propertyData = new ObservableCollection<TelemetryDataPoint>();

                    // For example, timestamps [t1, t2] and values [3, null] give the points (t1,
                    // 3) and (t2, NaN). Timestamps [t1, t2] with a single value give no points for
                    // that property.
                    if (property.Values != null && telemetryData.Result.Timestamps.Count == property.Values.Count)
                    {
                        for (int i = 0; i < property.Values.Count; i++)
                        {
                            var timestamp = telemetryData.Result.Timestamps[i];
                            double value;
                            if (property.Values[i].HasValue && double.TryParse(property.Values[i].ToString(), out double parsedValue))
                            {
                                value = parsedValue;
                            }
                            else
                            {
                                // Null or unparsable values become NaN rather than being dropped,
                                // so each property keeps one point per timestamp.
                                value = double.NaN;
                            }

                            propertyData.Add(new TelemetryDataPoint
                            {
                                Timestamp = timestamp,
                                Value = value,
                                PropertyName = property.Name
                            });
                        }

                        // Sort this property's data and add to all data
                        foreach (var point in new ObservableCollection<TelemetryDataPoint>(
                            propertyData.OrderBy(p => p.Timestamp)))
                        {
                            // Each property is sorted by timestamp on its own and then appended.
                            // The result is grouped by property rather than sorted across all
                            // properties.
                            allData.Add(point);
                        }
                    }
                    else
                    {
                        Console.WriteLine($"   - Mismatched timestamps and values count for property {property.Name}.");
                    }
                }

                // Update the chart with filtered data
                if (allData.Count > 0)
                {
                    // The chart is updated only when there is at least one point; otherwise it
                    // keeps its previous data.
                    TelemetryChart.UpdateData(allData);
                }
                else
                {
                    Console.WriteLine("No data points found to display.");
                }
            }
            else
            {
                Console.WriteLine("No telemetry data found.");
            }
        }
        catch (Exception ex)
        {
            Console.WriteLine($"Error processing telemetry data: {ex.Message}");
            LogError(operation_id, "Failed to process telemetry data", ex);
        }
    }

    /// <summary>
    /// Loads startup data for the data service and table controls, not `TelemetryChart`. Its
    /// settings come from `ChartMenuModal`'s saved settings, not from the `Preferences` keys used
    /// above. Every failure is logged without alerting the user.
    /// </summary>
    private async Task LoadDataWithDefaultValues()
    {
        string operation_id = Guid.NewGuid().ToString();
        
        try
        {
            // Default chart settings
            string selectedRange = "Last 5 minutes";
            string selectedAggregation = "AVG";
            int intervalMinutes = 1; // Default interval
            List<string> properties;
            // Check for saved chart settings
            if (ChartMenuModal.HasSavedSettings(_selectedDevice.DeviceName))
            {
                var savedSettings = ChartMenuModal.GetSavedSettings(_selectedDevice.DeviceName);

                // Use saved settings
                selectedRange = savedSettings.Range;
                selectedAggregation = savedSettings.Aggregation;
                // Only saved settings can change the interval; without them it stays 1 minute.
                intervalMinutes = ParseInterval(savedSettings.Interval);

                // Update view model properties
                _viewModel.SelectedRange = selectedRange;
                _viewModel.SelectedAggregation = selectedAggregation;

            }
            else
            {
                // Set view model properties
                _viewModel.SelectedRange = selectedRange;
                _viewModel.SelectedAggregation = selectedAggregation;

                // Optional: Log when using defaults
                System.Console.WriteLine("Using default settings: Last 5 minutes, AVG, 1m");
            }


            // Calculate date range
            var toDate = DateTime.UtcNow;
            // The range is measured back from the same UTC instant that becomes `to`.
            var fromDate = CalculateFromDate(selectedRange, toDate);
            // The saved settings are checked again, here to pick the properties. Saved settings
            // supply their own property list.
            if (ChartMenuModal.HasSavedSettings(_selectedDevice.DeviceName))
            {
                var savedSettings = ChartMenuModal.GetSavedSettings(_selectedDevice.DeviceName);

                // Use saved settings
                properties = savedSettings.SelectedProperties;
            }
            else
            {
                // Without saved settings, the device's telemetry names are fetched from the
                // server.
                var telemetryList = await _restService.GetTelemetryDataAsync(_selectedDevice.DeviceName);
                if (telemetryList?.result?.Telemetry != null && telemetryList.result.Telemetry.Count > 0)
                {
                    // Only the first name is used. For ["Temp", "Hum"] the request asks for
                    // ["Temp"] alone.
                    properties = new List<string> { telemetryList.result.Telemetry[0] };
                }
                else
                {
                    properties = new List<string>();
                }
            }


            // Get chart data with the appropriate interval
            if (properties.Count > 0)
            {
                // Create chart configuration with interval
                var chartConfig = new
                {
                    from = fromDate.ToString("yyyy-MM-ddTHH:mm:ss.fffZ"),
                    to = toDate.ToString("yyyy-MM-ddTHH:mm:ss.fffZ"),
                    telemetry = properties,
                    device = _selectedDevice.DeviceName,
                    endpoint = "",
                    aggregation = selectedAggregation,
                    intervalMinutes = intervalMinutes
                };

                // Set loading state
                _viewModel.IsLoading = true;

                // Fetch telemetry data directly
                var telemetryData = await _restService.FetchTelemetryDataAsync(chartConfig);

                // Reset loading state
                _viewModel.IsLoading = false;

                // `IsLoading` is already reset at this point. A null result only prints to the
                // console.
                if (telemetryData != null)
                {
                    // Concrete usage
                    TelemetryDataService.UpdateData(
                        telemetryData
                    );
                    TelemetryDataTable.UpdateData(
                        telemetryData
                    );

                    System.Console.WriteLine("Successfully loaded initial chart data");
                }
                else
                {
                    System.Console.WriteLine("Failed to fetch initial telemetry data");
                    // Don't show error to user for initial load, fail silently
                }
            }
            else
            {
                System.Console.WriteLine("No properties found to display in chart");
                // Don't show error to user for initial load, fail silently
            }
        }
        catch (Exception ex)
        {
            System.Console.WriteLine("Error loading chart data with default values: " + ex.Message);
            // Don't show error to user for initial load, fail silently
            LogError(operation_id, "Failed to load chart data with default values", ex);
            // Reset here as well, so an exception thrown during the fetch does not leave the
            // loading state set.
            _viewModel.IsLoading = false;
        }
    }

    /// <summary>
    /// Maps an interval label to minutes; "1h" becomes 60. Unknown labels, and null, fall to the
    /// default of 1.
    /// </summary>
    private int ParseInterval(string interval)
    {
        switch (interval)
        {
            case "1m": return 1;
            case "2m": return 2;
            case "3m": return 3;
            case "4m": return 4;
            case "5m": return 5;
            case "10m": return 10;
            case "15m": return 15;
            case "20m": return 20;
            case "30m": return 30;
            case "1h": return 60;
            default: return 1;
        }
    }
}
