using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Maui.Controls;
using SolreTor.View.Models;
using Microsoft.Extensions.Logging;
using Microsoft.Maui.Storage;
using System.Text.Json;
using SolreTor.Services;
using SolreTor.Data;

namespace SolreTor.View.Controls;

public partial class ChartMenuModal : ContentPage
{
    public event ChartSettingsAppliedCallback OnChartSettingsApplied;

    private bool _isLoading;
    public bool IsLoading
    {
        get { return _isLoading; }
        set
        {
            _isLoading = value;
            OnPropertyChanged(nameof(IsLoading));
        }
    }
    private bool _isDataVisible;

    public bool IsDataVisible
    {
        get { return _isDataVisible; }
        set
        {
            _isDataVisible = value;
            OnPropertyChanged(nameof(IsDataVisible));
        }
    }
    private DashboardMode _currentMode;
    private TelemetrySignalRService _signalRService;
    private bool _isDisposed;
    private readonly ILogger<ChartMenuModal> _logger;
    private readonly RestService _restService;
    private DeviceListModel _selectedDevice;
    public ObservableCollection<string> RangeOptions { get; set; }
    public ObservableCollection<string> AggregationOptions { get; set; }
    public ObservableCollection<string> IntervalOptions { get; set; }
    public ObservableCollection<string> TelemetryOptions { get; set; }
    /// <summary>
    /// One preference entry holds the settings for all devices as a single JSON dictionary keyed by
    /// device name.
    /// </summary>
    private const string PREFERENCES_KEY = "ChartSettingsData";
    private DeviceDashboardViewModel _viewModel;
    private SourcePage _sourcePage;
    private bool _isUpdatingCheckboxes;

    private string _searchText = string.Empty;
    public ObservableCollection<TelemetryItemModel> TelemetryItems { get; set; } = new ObservableCollection<TelemetryItemModel>();
    public ObservableCollection<TelemetryItemModel> FilteredTelemetryItems { get; set; } = new ObservableCollection<TelemetryItemModel>();
    public ChartMenuModal(DeviceListModel device, SourcePage sourcePage)
    {
        InitializeComponent();

        _viewModel = new DeviceDashboardViewModel();

        _selectedDevice = device ?? throw new ArgumentNullException(nameof(device));
        _sourcePage = sourcePage;
        // Initialize services
        _restService = App.RestService;

        try
        {
            // Get logger and SignalR service
            _logger = ServiceHelper.GetService<ILogger<ChartMenuModal>>();
            _signalRService = new TelemetrySignalRService(ServiceHelper.GetService<ILogger<TelemetrySignalRService>>());

            // Subscribe to telemetry updates
            _signalRService.OnTelemetryReceived += OnTelemetryDataReceived;
        }
        catch (Exception ex)
        {
            Console.WriteLine($"Failed to get logger service: {ex.Message}");
        }
        RangeOptions = new ObservableCollection<string>();

        IntervalOptions = new ObservableCollection<string>();

        RangePicker.ItemsSource = RangeOptions;
        IntervalPicker.ItemsSource = IntervalOptions;

        RangePicker.SelectedIndexChanged += RangePicker_SelectedIndexChanged;



        // Load settings from preferences
        LoadSettingsFromPreferences();

        // SetupOptions replaces the option collections and picker sources that were created above,
        // and it sets the default selections. LoadSavedSettings runs after it so that saved values
        // override those defaults.
        SetupOptions();

        Console.WriteLine("ifff1");
        if (_selectedDevice != null)
        {
            // This call is not awaited, so the constructor continues and LoadSavedSettings runs
            // while the telemetry fetch may still be pending.
            LoadTelemetryData(_selectedDevice.DeviceName);
            LoadSavedSettings();
        }

        BindingContext = this;
    }



    private void SetupOptions()
    {
        RangeOptions = new ObservableCollection<string>();

        AggregationOptions = new ObservableCollection<string>
        {
            "AVG",
            "MAX",
            "MIN",
            "SUM"
        };

        IntervalOptions = new ObservableCollection<string>();

        TelemetryOptions = new ObservableCollection<string>
        {
            "Telemetry",
            "Device Health"
        };

        RangePicker.ItemsSource = RangeOptions;
        AggregationPicker.ItemsSource = AggregationOptions;
        IntervalPicker.ItemsSource = IntervalOptions;
        TelemetryPicker.ItemsSource = TelemetryOptions;

        UpdateRangeOptions();

        // AVG and Telemetry are the defaults before any saved settings are applied.
        AggregationPicker.SelectedIndex = 0;
        TelemetryPicker.SelectedIndex = 0;

        // Set initial aggregation selection
        SetDefaultAggregationSelection();
    }
    private void SetDefaultAggregationSelection()
    {
        AvgButton.Style = Resources["ProcessingButtonSelected"] as Style;
        MinButton.Style = Resources["ProcessingButtonUnselected"] as Style;
        MaxButton.Style = Resources["ProcessingButtonUnselected"] as Style;
        SumButton.Style = Resources["ProcessingButtonUnselected"] as Style;

        // Keep AVG as the selected value in the picker
        AggregationPicker.SelectedItem = "AVG";
    }
    private void LoadSavedSettings()
    {
        // Without a device there is no key to look up, so the pickers keep their defaults.
        if (_selectedDevice == null) return;

        // Check if we have saved settings for this device
        if (SavedChartSettings.TryGetValue(_selectedDevice.DeviceName, out ChartSettings settings))
        {
            Console.WriteLine($"Found saved settings for device {_selectedDevice.DeviceName}");

            // Real-time mode only when the saved range is the single real-time option
            _currentMode = settings.Range == "Last 5 minutes" && RangeOptions.Count == 1
                ? DashboardMode.RealTime
                : DashboardMode.Historical;

            HistoricalRadio.IsChecked = _currentMode == DashboardMode.Historical;
            RealTimeRadio.IsChecked = _currentMode == DashboardMode.RealTime;

            // Make sure range options match the mode
            UpdateRangeOptions();

            // Now find and select the saved range
            int rangeIndex = RangeOptions.IndexOf(settings.Range);
            if (rangeIndex >= 0)
            {
                RangePicker.SelectedIndex = rangeIndex;
            }

            // Set aggregation
            SetAggregationFromSettings(settings.Aggregation);

            // Set telemetry type
            int telemetryIndex = TelemetryOptions.IndexOf(settings.TelemetryType);
            if (telemetryIndex >= 0)
            {
                TelemetryPicker.SelectedIndex = telemetryIndex;
            }

            // Force a delay to ensure all controls are fully initialized
            Device.BeginInvokeOnMainThread(async () =>
            {
                await Task.Delay(50);
                // Apply the interval selection to ensure buttons match picker
                SetIntervalFromSettings(settings.Interval);
            });
        }
        else
        {
            // Set default aggregation
            SetDefaultAggregationSelection();
        }
    }
    private void SetAggregationFromSettings(string aggregation)
    {
        // Set picker value
        int aggregationIndex = AggregationOptions.IndexOf(aggregation);
        if (aggregationIndex >= 0)
        {
            AggregationPicker.SelectedIndex = aggregationIndex;
        }

        // Update button styles
        AvgButton.Style = Resources["ProcessingButtonUnselected"] as Style;
        MinButton.Style = Resources["ProcessingButtonUnselected"] as Style;
        MaxButton.Style = Resources["ProcessingButtonUnselected"] as Style;
        SumButton.Style = Resources["ProcessingButtonUnselected"] as Style;

        switch (aggregation)
        {
            case "AVG":
                AvgButton.Style = Resources["ProcessingButtonSelected"] as Style;
                break;
            case "MIN":
                MinButton.Style = Resources["ProcessingButtonSelected"] as Style;
                break;
            case "MAX":
                MaxButton.Style = Resources["ProcessingButtonSelected"] as Style;
                break;
            case "SUM":
                SumButton.Style = Resources["ProcessingButtonSelected"] as Style;
                break;
        }
    }

    private void SetIntervalFromSettings(string interval)
    {
        // Set picker value; one not in the list (a button's, such as "6h") gives -1 and clears the
        // picker, so the button chosen below counts, as when it is tapped
        IntervalPicker.SelectedIndex = IntervalOptions.IndexOf(interval);

        // Update button styles
        OneMinButton.Style = Resources["ProcessingButtonUnselected"] as Style;
        FiveMinButton.Style = Resources["ProcessingButtonUnselected"] as Style;
        FifteenMinButton.Style = Resources["ProcessingButtonUnselected"] as Style;
        OneHourButton.Style = Resources["ProcessingButtonUnselected"] as Style;
        SixHourButton.Style = Resources["ProcessingButtonUnselected"] as Style;

        // A saved interval with no matching button, such as "2m" or "10m", leaves every interval
        // button unselected. The picker is still set whenever the value is in the current list.
        switch (interval)
        {
            case "1m":
                OneMinButton.Style = Resources["ProcessingButtonSelected"] as Style;
                break;
            case "5m":
                FiveMinButton.Style = Resources["ProcessingButtonSelected"] as Style;
                break;
            case "15m":
                FifteenMinButton.Style = Resources["ProcessingButtonSelected"] as Style;
                break;
            case "1h":
                OneHourButton.Style = Resources["ProcessingButtonSelected"] as Style;
                break;
            case "6h":
                SixHourButton.Style = Resources["ProcessingButtonSelected"] as Style;
                break;
        }
    }



    private void OnHistoricalButtonClicked(object sender, EventArgs e)
    {
        // Visually select Historical button
        HistoricalButton.Style = Resources["ToggleButtonSelected"] as Style;
        RealTimeButton.Style = Resources["ToggleButtonUnselected"] as Style;

        // Also update the radio button for compatibility
        HistoricalRadio.IsChecked = true;
    }

    private void OnRealTimeButtonClicked(object sender, EventArgs e)
    {
        // Visually select Real-Time button
        RealTimeButton.Style = Resources["ToggleButtonSelected"] as Style;
        HistoricalButton.Style = Resources["ToggleButtonUnselected"] as Style;

        // Also update the radio button for compatibility
        RealTimeRadio.IsChecked = true;
    }

    private void OnAggregationButtonClicked(object sender, EventArgs e)
    {
        // Unselect all aggregation buttons first
        AvgButton.Style = Resources["ProcessingButtonUnselected"] as Style;
        MinButton.Style = Resources["ProcessingButtonUnselected"] as Style;
        MaxButton.Style = Resources["ProcessingButtonUnselected"] as Style;
        SumButton.Style = Resources["ProcessingButtonUnselected"] as Style;

        // Get the clicked button
        Button clickedButton = sender as Button;
        if (clickedButton != null)
        {
            // Set the style of the clicked button
            clickedButton.Style = Resources["ProcessingButtonSelected"] as Style;

            // Update the aggregation picker to match
            AggregationPicker.SelectedItem = clickedButton.Text;
        }
    }

    private void OnIntervalButtonClicked(object sender, EventArgs e)
    {
        // Unselect all interval buttons first
        OneMinButton.Style = Resources["ProcessingButtonUnselected"] as Style;
        FiveMinButton.Style = Resources["ProcessingButtonUnselected"] as Style;
        FifteenMinButton.Style = Resources["ProcessingButtonUnselected"] as Style;
        OneHourButton.Style = Resources["ProcessingButtonUnselected"] as Style;
        SixHourButton.Style = Resources["ProcessingButtonUnselected"] as Style;

        // Get the clicked button
        Button clickedButton = sender as Button;
        if (clickedButton != null)
        {
            // Set the style of the clicked button
            clickedButton.Style = Resources["ProcessingButtonSelected"] as Style;

            // For interval buttons, we need to map the button text to match the options in IntervalPicker
            string buttonText = clickedButton.Text;

            // Update the interval picker (handling special cases like "6h")
            string pickerValue = MapButtonTextToInterval(buttonText);
            // Setting SelectedItem to a value that is not in the current IntervalOptions list
            // clears the picker, and GetSelectedInterval then takes this button.
            IntervalPicker.SelectedItem = pickerValue;
        }
    }
    // Helper method to map button text to picker values
    private string MapButtonTextToInterval(string buttonText)
    {
        switch (buttonText)
        {
            case "1m":
                return "1m";
            case "5m":
                return "5m";
            case "15m":
                return "15m";
            case "1h":
                return "1h";
            case "6h":
                return "6h";
            default:
                return buttonText;
        }
    }

    private void OnTelemetryButtonClicked(object sender, EventArgs e)
    {
        // Visually select Telemetry button
        TelemetryButton.Style = Resources["ToggleButtonSelected"] as Style;
        DeviceHealthButton.Style = Resources["ToggleButtonUnselected"] as Style;

        // Set the picker value
        TelemetryPicker.SelectedIndex = 0; // Telemetry is first in the picker
    }

    private void OnDeviceHealthButtonClicked(object sender, EventArgs e)
    {
        // Visually select Device Health button
        DeviceHealthButton.Style = Resources["ToggleButtonSelected"] as Style;
        TelemetryButton.Style = Resources["ToggleButtonUnselected"] as Style;

        // Set the picker value
        TelemetryPicker.SelectedIndex = 1; // Device Health is second in the picker
    }
    /// <summary>
    /// The settings dictionary is static, so every instance of this page shares it. A missing or
    /// empty preference leaves the current dictionary as it is. JSON that fails to parse replaces
    /// it with an empty one, and every device loses its saved settings.
    /// </summary>
    private static void LoadSettingsFromPreferences()
    {
        try
        {
            string jsonSettings = Preferences.Get(PREFERENCES_KEY, null);
            if (!string.IsNullOrEmpty(jsonSettings))
            {
                var settings = System.Text.Json.JsonSerializer.Deserialize<Dictionary<string, ChartSettings>>(jsonSettings);
                if (settings != null)
                {
                    SavedChartSettings = settings;
                }
            }
        }
        catch (Exception)
        {
            SavedChartSettings = new Dictionary<string, ChartSettings>();
        }
    }
    private void OnDashboardModeChanged(object sender, CheckedChangedEventArgs e)
    {
        var radioButton = sender as RadioButton;
        // CheckedChanged also fires for the radio button that becomes unchecked. Only the newly
        // checked one is handled, so the mode is not switched twice.
        if (radioButton == null || !radioButton.IsChecked)
        {
            return;
        }

        // The mode is taken from the radio button's Content text. Anything other than "Historical"
        // counts as real-time.
        string selectedMode = radioButton.Content.ToString();
        System.Console.WriteLine("Dashboard Mode Selected: " + selectedMode);
        _currentMode = selectedMode == "Historical" ? DashboardMode.Historical : DashboardMode.RealTime;

        // Update range options based on mode
        UpdateRangeOptions();

        // Set the DataProcessingFrame visibility based on mode
        DataProcessingFrame.IsVisible = _currentMode == DashboardMode.Historical;
    }
    private static void SaveSettingsToPreferences()
    {
        try
        {
            string jsonSettings = JsonSerializer.Serialize(SavedChartSettings);
            Preferences.Set(PREFERENCES_KEY, jsonSettings);
        }
        catch (Exception ex)
        {
            Console.WriteLine($"Error saving settings to preferences: {ex.Message}");
        }
    }
    public static bool HasSavedSettings(string deviceName)
    {
        // This reloads from preferences on every call, so a value written by
        // SaveSettingsToPreferences is seen right away.
        LoadSettingsFromPreferences();

        return !string.IsNullOrEmpty(deviceName) && SavedChartSettings.ContainsKey(deviceName);
    }

    public static ChartSettings GetSavedSettings(string deviceName)
    {
        LoadSettingsFromPreferences();

        // HasSavedSettings reloads preferences again, so this path reads storage twice.
        if (HasSavedSettings(deviceName))
        {
            return SavedChartSettings[deviceName];
        }

        // A device with no saved entry gets these defaults: Last 5 minutes, AVG, 1m, Telemetry,
        // and no properties selected. The result is not stored in the dictionary.
        return new ChartSettings
        {
            Range = "Last 5 minutes",
            Aggregation = "AVG",
            Interval = "1m",
            TelemetryType = "Telemetry",
            SelectedProperties = new List<string>()
        };
    }

    private void UpdateRangeOptions()
    {
        // Clear existing options
        RangeOptions.Clear();
        // Add appropriate options based on mode
        if (_currentMode == DashboardMode.Historical)
        {
            RangeOptions.Add("Last 5 minutes");
            RangeOptions.Add("Last 10 minutes");
            RangeOptions.Add("Last 15 minutes");
            RangeOptions.Add("Last 1 Hours");
            RangeOptions.Add("Last 3 hours");
        }
        else // Real-time
        {
            RangeOptions.Add("Last 5 minutes");
        }

        RangePicker.SelectedIndex = 0;
        // IntervalOptions is changed in place, so this notification is for bindings that read the
        // property again.
        OnPropertyChanged(nameof(IntervalOptions));

        // Update interval options based on the first range option
        UpdateIntervalOptions();
    }



    private void RangePicker_SelectedIndexChanged(object sender, EventArgs e)
    {
        UpdateIntervalOptions();
    }

    private void UpdateIntervalOptions()
    {
        // RangeOptions.Clear() in UpdateRangeOptions can leave the picker with no selection and
        // raise SelectedIndexChanged. This guard stops the interval list from being rebuilt
        // against a null range.
        if (RangePicker.SelectedItem == null) return;

        string selectedRange = RangePicker.SelectedItem.ToString();

        // Clear existing options
        IntervalOptions.Clear();

        // Based on selected time range, add appropriate interval options
        switch (selectedRange)
        {
            case "Last 5 minutes":
                IntervalOptions.Add("1m");
                IntervalOptions.Add("2m");
                break;

            case "Last 10 minutes":
                IntervalOptions.Add("1m");
                IntervalOptions.Add("2m");
                IntervalOptions.Add("3m");
                IntervalOptions.Add("4m");
                break;

            case "Last 15 minutes":
                IntervalOptions.Add("2m");
                IntervalOptions.Add("4m");
                IntervalOptions.Add("5m");
                break;

            case "Last 1 Hours":
                IntervalOptions.Add("10m");
                IntervalOptions.Add("15m");
                IntervalOptions.Add("20m");
                break;

            case "Last 3 hours":
                IntervalOptions.Add("10m");
                IntervalOptions.Add("15m");
                IntervalOptions.Add("20m");
                IntervalOptions.Add("30m");
                break;

            default:
                // Default options (fallback)
                IntervalOptions.Add("1m");
                IntervalOptions.Add("2m");
                break;
        }

        if (IntervalOptions.Count > 0)
        {
            IntervalPicker.SelectedIndex = 0;

            // Select the first interval button
            SetDefaultIntervalSelection();
        }

        // Finally, notify that IntervalOptions has changed
        OnPropertyChanged(nameof(IntervalOptions));
    }
    // Method to set default interval selection based on available options
    private void SetDefaultIntervalSelection()
    {
        if (IntervalOptions.Count == 0) return;

        // Get the first available interval option
        string firstOption = IntervalOptions[0];

        // Reset all button styles
        OneMinButton.Style = Resources["ProcessingButtonUnselected"] as Style;
        FiveMinButton.Style = Resources["ProcessingButtonUnselected"] as Style;
        FifteenMinButton.Style = Resources["ProcessingButtonUnselected"] as Style;
        OneHourButton.Style = Resources["ProcessingButtonUnselected"] as Style;
        SixHourButton.Style = Resources["ProcessingButtonUnselected"] as Style;

        // Select the appropriate button based on the first option
        switch (firstOption)
        {
            case "1m":
                OneMinButton.Style = Resources["ProcessingButtonSelected"] as Style;
                break;
            // No button exists for 2m. The 1m button is highlighted only when 1m is also in the
            // list. For "Last 15 minutes" the list starts at 2m and has no 1m, so no interval
            // button ends up selected.
            case "2m":
                // For 2m option, select 1m button if it's available
                if (IntervalOptions.Contains("1m"))
                    OneMinButton.Style = Resources["ProcessingButtonSelected"] as Style;
                break;
            case "5m":
                FiveMinButton.Style = Resources["ProcessingButtonSelected"] as Style;
                break;
            case "15m":
                FifteenMinButton.Style = Resources["ProcessingButtonSelected"] as Style;
                break;
            case "1h":
                OneHourButton.Style = Resources["ProcessingButtonSelected"] as Style;
                break;
        }

        // Make sure the picker value is set to match
        IntervalPicker.SelectedItem = firstOption;
    }

    private void OnCloseChartMenuClicked(object sender, EventArgs e)
    {
        Navigation.PopAsync();
    }

    private void OnResetClicked(object sender, EventArgs e)
    {
        // Setting the range index fires SelectedIndexChanged, which rebuilds the interval list.
        // The interval index set below therefore applies to the rebuilt list. Reset does not
        // change the dashboard mode.
        RangePicker.SelectedIndex = 0;
        AggregationPicker.SelectedIndex = 0;
        IntervalPicker.SelectedIndex = 0;
        TelemetryPicker.SelectedIndex = 0;

        SetDefaultAggregationSelection();
        UpdateIntervalOptions();

        // Reset all property checkboxes
        _isUpdatingCheckboxes = true;
        foreach (var item in TelemetryItems)
        {
            item.IsSelected = false;
        }
        SelectAllCheckbox.IsChecked = false;
        _isUpdatingCheckboxes = false;

        // This rebuilds the visible list and recalculates the Select All state from the cleared
        // items.
        UpdateFilteredList();
    }

    public async Task LoadTelemetryData(string device)
    {
        string operation_id = Guid.NewGuid().ToString();

        try
        {
            // Show overlay when data fetch starts
            await MyOverlay.ShowAsync();
            var telemetryData = await App.RestService.GetTelemetryDataAsync(device);

            // Hide overlay when data fetch completes
            await MyOverlay.HideAsync();

            if (telemetryData?.result?.Telemetry != null)
            {
                // Clearing the list first keeps a repeated load from duplicating entries.
                TelemetryItems.Clear();

                // Get previously selected properties from settings
                List<string> previouslySelectedProperties = null;
                // Saved properties are restored by exact name match. A saved name that is not in
                // the newly fetched list is simply not shown.
                if (_selectedDevice != null && SavedChartSettings.TryGetValue(_selectedDevice.DeviceName, out ChartSettings savedSettings))
                {
                    previouslySelectedProperties = savedSettings.SelectedProperties;
                }

                foreach (var telemetryString in telemetryData.result.Telemetry)
                {
                    // Check if this property was previously selected
                    bool isSelected = previouslySelectedProperties != null &&
                                     previouslySelectedProperties.Contains(telemetryString);

                    TelemetryItems.Add(new TelemetryItemModel
                    {
                        Name = telemetryString,
                        IsSelected = isSelected // Set based on saved settings
                    });
                }

                UpdateFilteredList();

                // Update the Select All checkbox state based on loaded properties
                UpdateSelectAllCheckboxState();

                // Show the data container after telemetry data is loaded
                IsDataVisible = TelemetryItems.Count > 0;

            }
        }
        catch (Exception ex)
        {
            HandleError(operation_id, ex);
        }
    }
    private void OnSearchTextChanged(object sender, TextChangedEventArgs e)
    {
        // The search text is stored in lower case and compared with lower-cased names, so matching
        // ignores case. A null value is treated as an empty search.
        _searchText = e.NewTextValue?.ToLower() ?? string.Empty;
        UpdateFilteredList();
    }

    private void UpdateFilteredList()
    {
        FilteredTelemetryItems.Clear();

        // A blank or whitespace-only search shows every item.
        var filteredItems = string.IsNullOrWhiteSpace(_searchText)
            ? TelemetryItems.ToList()
            : TelemetryItems.Where(item => item.Name.ToLower().Contains(_searchText)).ToList();

        foreach (var item in filteredItems)
        {
            FilteredTelemetryItems.Add(item);
        }

        // FilteredTelemetryItems is cleared and refilled in place, so bound views keep the same
        // collection instance.
        OnPropertyChanged(nameof(FilteredTelemetryItems));

        // Update the Select All checkbox state
        UpdateSelectAllCheckboxState();
    }
    private void OnPropertyItemTapped(object sender, EventArgs e)
    {
        if (sender is Element element &&
            element.BindingContext is TelemetryItemModel item)
        {
            // Toggle the selection state
            item.IsSelected = !item.IsSelected;

            // Update the Select All checkbox state
            UpdateSelectAllCheckboxState();
        }
    }
    private void OnPropertyCheckboxChanged(object sender, CheckedChangedEventArgs e)
    {
        // Checkbox changes made in bulk during reset are ignored here, and Select All is set once
        // afterwards.
        if (!_isUpdatingCheckboxes)
        {
            UpdateSelectAllCheckboxState();
        }
    }
}
