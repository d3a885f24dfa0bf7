/*
 * Applies the chart-settings modal. It reads range, aggregation, interval and telemetry selections
 * from pickers, toggle-style buttons and checkboxes, validates them, and stores them per device.
 * It then either fetches a historical window over REST or opens a real-time subscription through
 * the telemetry SignalR service. Both paths push results into TelemetryDataService or
 * TelemetryDataTable, chosen by the page that opened the modal. The shared _isUpdatingCheckboxes
 * flag stops the select-all checkbox and the item checkboxes from re-triggering each other, and in
 * real-time mode a background watcher warns if no update arrives soon after connecting.
 */
using System.Text.Json;
using CommunityToolkit.Maui.Views;
using Microsoft.Azure.Devices;
using Microsoft.Extensions.Logging;
using SolreTor.Data;
using SolreTor.Model;
using SolreTor.Services;
using SolreTor.View.Models;

namespace SolreTor.View.Controls;

public partial class ChartMenuModal : ContentPage
{
    private void OnSelectAllCheckboxChanged(object sender, CheckedChangedEventArgs e)
    {
        // Returning while the flag is set ignores CheckedChanged events raised by
        // UpdateSelectAllCheckboxState setting IsChecked itself. Without this, a programmatic
        // uncheck of the select-all box for a mixed selection would clear every item.
        if (_isUpdatingCheckboxes) return;

        // The flag is raised before items change so that any state sync triggered by each item's
        // IsSelected change is suppressed until the loop ends.
        _isUpdatingCheckboxes = true;

        bool isChecked = e.Value;

        // Update all telemetry items
        foreach (var item in FilteredTelemetryItems)
        {
            // Only the filtered items are touched, so items hidden by the current filter keep
            // their selection.
            item.IsSelected = isChecked;
        }

        _isUpdatingCheckboxes = false;
    }
    private void UpdateSelectAllCheckboxState()
    {
        // An empty filtered list returns early, because All() would be true on an empty sequence
        // and would tick the select-all box.
        if (_isUpdatingCheckboxes || FilteredTelemetryItems.Count == 0) return;

        // Setting IsChecked below raises CheckedChanged, and this flag makes
        // OnSelectAllCheckboxChanged ignore it.
        _isUpdatingCheckboxes = true;

        if (FilteredTelemetryItems.All(item => item.IsSelected))
        {
            SelectAllCheckbox.IsChecked = true;
        }
        else if (FilteredTelemetryItems.All(item => !item.IsSelected))
        {
            SelectAllCheckbox.IsChecked = false;
        }
        else
        {
            // A mixed selection also leaves the box unchecked, so the box is ticked only when
            // every filtered item is selected.
            SelectAllCheckbox.IsChecked = false;
        }

        _isUpdatingCheckboxes = false;
    }

    /// <summary>
    /// A picker selection wins over the buttons. A button counts as chosen when its Style is the
    /// same object as the "ProcessingButtonSelected" resource, and the first match in the order
    /// AVG, MIN, MAX, SUM is returned.
    /// </summary>
    private string GetSelectedAggregation()
    {
        // First check if dropdown is being used
        if (AggregationPicker.SelectedItem != null)
            return AggregationPicker.SelectedItem.ToString();

        // Otherwise, check which button is selected
        if (AvgButton.Style == Resources["ProcessingButtonSelected"] as Style)
            return "AVG";

        if (MinButton.Style == Resources["ProcessingButtonSelected"] as Style)
            return "MIN";

        if (MaxButton.Style == Resources["ProcessingButtonSelected"] as Style)
            return "MAX";

        if (SumButton.Style == Resources["ProcessingButtonSelected"] as Style)
            return "SUM";

        // Default fallback
        return "AVG";
    }

    /// <summary>
    /// Works like GetSelectedAggregation, with the picker first and then the buttons in order. The
    /// final fallback is the first IntervalOptions entry, or "1m" when that list is empty.
    /// </summary>
    private string GetSelectedInterval()
    {
        // First check if dropdown is being used
        if (IntervalPicker.SelectedItem != null)
            return IntervalPicker.SelectedItem.ToString();

        // Otherwise, check which button is selected
        if (OneMinButton.Style == Resources["ProcessingButtonSelected"] as Style)
            return "1m";

        if (FiveMinButton.Style == Resources["ProcessingButtonSelected"] as Style)
            return "5m";

        if (FifteenMinButton.Style == Resources["ProcessingButtonSelected"] as Style)
            return "15m";

        if (OneHourButton.Style == Resources["ProcessingButtonSelected"] as Style)
            return "1h";

        if (SixHourButton.Style == Resources["ProcessingButtonSelected"] as Style)
            return "6h";

        // Default fallback - use first interval option or hardcoded default
        return IntervalOptions.Count > 0 ? IntervalOptions[0] : "1m";
    }



    /// <summary>
    /// This is an async void event handler, so the outer catch is the only place its exceptions are
    /// handled. The GUID ties every error logged for one click together through HandleError.
    /// </summary>
    private async void OnApplyClicked(object sender, EventArgs e)
    {
        var operation_id = Guid.NewGuid().ToString();

        try
        {
            _logger?.LogInformation($"Applying chart settings...");

            // Validate all fields before submission
            if (!ValidateAllFields())
            {
                await DisplayAlert("Validation Error",
                    "Please fill in all required fields before submitting.", "OK");
                return;
            }


            // Any live real-time connection is stopped before new settings are applied, so an old
            // subscription never keeps feeding the views alongside a new request.
            if (_signalRService != null && _signalRService.IsConnected)
            {
                await _signalRService.StopConnectionAsync();
            }

            // Get selected values
            string selectedRange = RangePicker.SelectedItem?.ToString() ?? "Last 5 minutes";
            string selectedAggregation = GetSelectedAggregation();
            string selectedInterval = GetSelectedInterval();
            string telemetryType = TelemetryPicker.SelectedItem?.ToString() ?? "Telemetry";

            // Get selected telemetry items
            List<string> selectedProperties = TelemetryItems
                .Where(item => item.IsSelected)
                .Select(item => item.Name)
                .ToList();

            // Save settings for this specific device
            if (_selectedDevice != null)
            {
                var settings = new ChartSettings
                {
                    Range = selectedRange,
                    Aggregation = selectedAggregation,
                    Interval = selectedInterval,
                    TelemetryType = telemetryType,
                    SelectedProperties = selectedProperties
                };

                // Settings are keyed by device name, so applying again for the same device
                // replaces its earlier entry.
                SavedChartSettings[_selectedDevice.DeviceName] = settings;

                SaveSettingsToPreferences();

                // Log saved settings
                Console.WriteLine($"Saved chart settings for device {_selectedDevice.DeviceName}");
                Console.WriteLine($"Settings: Range={selectedRange}, Agg={selectedAggregation}, Interval={selectedInterval}");
            }

            // Update ViewModel state
            if (_viewModel != null)
            {
                _viewModel.IsLoading = true;
            }

            // Show loading indicator

            await MyOverlay.ShowAsync();

            // Based on current mode, handle the request
            if (_currentMode == DashboardMode.Historical)
            {
                DateTime toDate = DateTime.UtcNow;
                // For example, a range of "Last 3 hours" with toDate at 12:00 UTC gives a fromDate
                // of 09:00 UTC.
                DateTime fromDate = CalculateFromDate(selectedRange, toDate);

                // The Z suffix in both timestamps is a literal character, and it matches here
                // because both dates come from UtcNow. The interval is sent as whole minutes, so
                // "1h" becomes 60.
                var parameters = new
                {
                    from = fromDate.ToString("yyyy-MM-ddTHH:mm:ss.fffZ"),
                    to = toDate.ToString("yyyy-MM-ddTHH:mm:ss.fffZ"),
                    properties = selectedProperties,
                    deviceId = _selectedDevice?.DeviceName,
                    nodeId = "",
                    aggregation = selectedAggregation,
                    interval = ParseInterval(selectedInterval)
                };

                _logger?.LogInformation($"Fetching historical data with parameters: {JsonSerializer.Serialize(parameters)}");

                var result = await _restService.FetchTelemetryDataAsync(parameters);

                if (result != null)
                {
                    // A source page other than the chart or the grid gets no data update, although
                    // the success alert is still shown.
                    if (_sourcePage == SourcePage.TelemetryChartView)
                    {
                        TelemetryDataService.UpdateData(result);
                    }
                    else if (_sourcePage == SourcePage.TelemetryDataGrid)
                    {
                        TelemetryDataTable.UpdateData(result);
                    }
                    
                    await MyOverlay.HideAsync();

                    await DisplayAlert("Success", "Data fetched successfully!", "OK");
                }
                else
                {
                    await DisplayAlert("Error", "Failed to retrieve telemetry data.", "OK");
                }
            }
            else // Real-time mode
            {
                // Create or reuse SignalR service
                if (_signalRService == null)
                {
                    // The service is created lazily and the event handler is attached only here.
                    // Because of that, reusing the existing service does not stack duplicate
                    // subscriptions to OnTelemetryReceived.
                    _signalRService = new TelemetrySignalRService(ServiceHelper.GetService<ILogger<TelemetrySignalRService>>());

                    // Set up event handler for telemetry
                    _signalRService.OnTelemetryReceived += OnTelemetryDataReceived;
                }

                DateTime now = DateTime.UtcNow;

                // The real-time window starts five minutes back and runs thirty minutes ahead,
                // with a fixed interval of 1 regardless of the selected interval.
                var subscriptionRequest = new TelemetrySubscriptionRequest
                {
                    FromDate = now.AddMinutes(-5),
                    ToDate = now.AddMinutes(30),
                    Properties = selectedProperties,
                    DeviceId = _selectedDevice?.DeviceName,
                    NodeId = "",
                    Aggregation = selectedAggregation,
                    Interval = 1
                };

                // Log the request being sent
                Console.WriteLine($"Starting real-time connection: {JsonSerializer.Serialize(subscriptionRequest)}");

                try
                {
                    using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(15));


                    await _signalRService.StartConnectionAsync(
                        subscriptionRequest,
                        onTelemetryReceived: (telemetryJson) =>
                        {
                            // Log telemetry received
                            Console.WriteLine($"telemetry received: {telemetryJson}");

                            try
                            {
                                // Deserialize and process telemetry
                                var telemetryData = JsonSerializer.Deserialize<TelemetryResponse>(telemetryJson);

                                // Update UI on main thread
                                MainThread.BeginInvokeOnMainThread(() =>
                                {
                                    if (_sourcePage == SourcePage.TelemetryChartView)
                                    {
                                        TelemetryDataService.UpdateData(telemetryData);
                                    }
                                    else if (_sourcePage == SourcePage.TelemetryDataGrid)
                                    {
                                        TelemetryDataTable.UpdateData(telemetryData);
                                    }
                                });
                            }
                            catch (Exception ex)
                            {
                                // Errors are caught inside the callback so that one malformed
                                // message is logged and does not end the stream of later messages.
                                _logger?.LogError(ex, "Error processing telemetry data");
                                Console.WriteLine($"Error processing telemetry: {ex.Message}");
                            }
                        }
                    );

                    // Connection succeeded
                    if (_signalRService.IsConnected)
                    {
                        await MyOverlay.HideAsync();
                        // The watcher is started without being awaited so the success alert and
                        // page pop do not wait up to ten seconds for the first data.
                        _ = Task.Run(async () =>
                        {
                            await CheckForDataReception();
                        });

                        // Confirm the connection to the user
                        await DisplayAlert("Success", $"Real-time connection established!\nConnectionId: {_signalRService.ConnectionId}", "OK");
                    }
                    else
                    {
                        // Connection failed but didn't throw exception
                        throw new Exception($"Failed to connect. Connection state: {_signalRService.ConnectionState}");
                    }
                }
                catch (Exception ex)
                {
                    // This catch handles the failure here, so execution goes on to reset IsLoading
                    // and pop the page instead of reaching the outer handler.
                    await MyOverlay.HideAsync();
                    _logger?.LogError(ex, "Failed to establish real-time connection");
                    await DisplayAlert("Error", $"Connection failed: {ex.Message}", "OK");
                }
            }

            if (_viewModel != null)
            {
                _viewModel.IsLoading = false;
            }
            // The modal closes whenever the outer try completes, including after the historical
            // error alert or a failed real-time connection.
            await Navigation.PopAsync();
        }
        catch (Exception ex)
        {
            // Update ViewModel state
            if (_viewModel != null)
            {
                _viewModel.IsLoading = false;
            }
            await MyOverlay.HideAsync();
            // HandleError only logs. The user-facing message comes from the alert on the next
            // line.
            HandleError(operation_id, ex);
            await DisplayAlert("Error", "An error occurred: " + ex.Message, "OK");
        }
    }


    /// <summary>
    /// Polls a captured flag once a second for up to timeoutSeconds; with the default of 10, the
    /// warning appears about ten seconds after connecting if no DataUpdated event fired. It runs on
    /// a thread-pool task, so the alert is marshalled to the main thread.
    /// </summary>
    private async Task CheckForDataReception(int timeoutSeconds = 10)
    {
        bool dataReceived = false;
        EventHandler handler = (s, e) => dataReceived = true;

        // Any source other than the chart is watched through TelemetryDataTable, unlike
        // the two-way checks in OnApplyClicked.
        if (_sourcePage == SourcePage.TelemetryChartView)
        {
            TelemetryDataService.DataUpdated += handler;
        }
        else
        {
            TelemetryDataTable.DataUpdated += handler;
        }

        try
        {
            // Wait for either data reception or timeout
            for (int i = 0; i < timeoutSeconds; i++)
            {
                if (dataReceived) break;
                // The flag is checked only between one-second delays, so data arriving mid-delay
                // is noticed at the next check.
                await Task.Delay(1000);
            }

            if (!dataReceived)
            {
                await MainThread.InvokeOnMainThreadAsync(async () =>
                {
                    await DisplayAlert("Warning",
                        "Connected to server but no data received yet. This could indicate a configuration issue.", "OK");
                });
            }
        }
        finally
        {
            // Clean up event handler
            if (_sourcePage == SourcePage.TelemetryChartView)
            {
                // The finally block detaches the handler on every exit so a finished watcher no
                // longer runs on each later update. The branch mirrors the subscription above on
                // the assumption that _sourcePage has not changed meanwhile.
                TelemetryDataService.DataUpdated -= handler;
            }
            else
            {
                TelemetryDataTable.DataUpdated -= handler;
            }
        }
    }

    /// <summary>
    /// GetSelectedAggregation and GetSelectedInterval fall back to defaults, so those two checks
    /// matter only when a picker item's text is itself empty. Selection is checked against all
    /// TelemetryItems, not just the filtered ones.
    /// </summary>
    private bool ValidateAllFields()
    {
        // Ensure all required fields have values
        var rangeValue = RangePicker.SelectedItem?.ToString();
        var aggregationValue = GetSelectedAggregation();
        var intervalValue = GetSelectedInterval();
        var telemetryTypeValue = TelemetryPicker.SelectedItem?.ToString();

        // Check if any required field is missing
        if (string.IsNullOrEmpty(rangeValue) ||
            string.IsNullOrEmpty(aggregationValue) ||
            string.IsNullOrEmpty(intervalValue) ||
            string.IsNullOrEmpty(telemetryTypeValue))
        {
            return false;
        }

        // Check if at least one telemetry item is selected
        if (!TelemetryItems.Any(item => item.IsSelected))
        {
            return false;
        }

        // Check if a device is selected
        if (_selectedDevice == null)
        {
            return false;
        }

        return true;
    }

    /// <summary>
    /// Matching is exact and case-sensitive, so "Last 1 Hours" maps to one hour while any label not
    /// listed, including a different casing, falls back to five minutes.
    /// </summary>
    private DateTime CalculateFromDate(string range, DateTime toDate)
    {
        return range switch
        {
            "Last 5 minutes" => toDate.AddMinutes(-5),
            "Last 10 minutes" => toDate.AddMinutes(-10),
            "Last 15 minutes" => toDate.AddMinutes(-15),
            "Last 1 Hours" => toDate.AddHours(-1),
            "Last 3 hours" => toDate.AddHours(-3),
            "Last 15 Days" => toDate.AddDays(-15),
            "Last 30 Days" => toDate.AddDays(-30),
            _ => toDate.AddMinutes(-5)  // Default
        };
    }

    /// <summary>
    /// Converts an interval label to minutes, for example "15m" to 15 and "6h" to 360. Any label
    /// not listed, such as a picker value outside this table, becomes 1.
    /// </summary>
    private int ParseInterval(string interval)
    {
        // Parse interval strings like "1m", "5m", "1h" to minutes as integers
        return interval switch
        {
            "1m" => 1,
            "2m" => 2,
            "3m" => 3,
            "4m" => 4,
            "5m" => 5,
            "10m" => 10,
            "15m" => 15,
            "20m" => 20,
            "30m" => 30,
            "1h" => 60,
            "6h" => 360,
            _ => 1  // Default to 1 minute
        };
    }

    /// <summary>
    /// Handles the service's OnTelemetryReceived event, which is attached when the service is
    /// created in OnApplyClicked. It does the same work as the inline callback but skips a null
    /// deserialization result.
    /// </summary>
    private void OnTelemetryDataReceived(string telemetryJson)
    {
        try
        {

            var telemetryData = JsonSerializer.Deserialize<TelemetryResponse>(telemetryJson);

            if (telemetryData != null)
            {
                MainThread.BeginInvokeOnMainThread(() =>
                {
                    if (_sourcePage == SourcePage.TelemetryChartView)
                    {
                        TelemetryDataService.UpdateData(telemetryData);
                    }
                    else if (_sourcePage == SourcePage.TelemetryDataGrid)
                    {
                        TelemetryDataTable.UpdateData(telemetryData);
                    }
                });
            }
        }
        catch (Exception ex)
        {
            Console.WriteLine($"Error processing telemetry data: {ex.Message}");
            _logger?.LogError(ex, "Error processing telemetry data");
        }
    }

    public void Dispose()
    {
            
    }

    protected override void OnDisappearing()
    {
        base.OnDisappearing();

    }

    // Handle error
    private void HandleError(string operationId, Exception ex)
    {
        // The operation id lets the logger entry and the console line for one apply attempt be
        // matched up.
        _logger?.LogError(ex, $"Error in operation {operationId}");
        Console.WriteLine($"Error in operation {operationId}: {ex.Message}");
    }
}
