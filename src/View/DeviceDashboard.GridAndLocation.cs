/*
 * Loads chart telemetry for a chosen time range, turns table telemetry into grid rows, centres the
 * location map and prepares three image sources from configured URLs for the DeviceDashboard page.
 * LoadChart sends its results into TelemetryDataService and TelemetryDataTable instead of drawing
 * them itself. The page picks results up through their DataUpdated events, which OnAppearing
 * subscribes to and OnDisappearing removes, and ProcessTelemetryGrid rebuilds the grid from the
 * table's latest data. Each operation makes a fresh GUID operation id and tags its log lines with
 * it through LogInfo, LogWarning and LogError, which write both to the optional logger and to the
 * console.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using SolreTor.Data;
using System.Net.Http;
using SolreTor.Model;
using SolreTor.View.Models;
using SolreTor.View.Controls;
using System.Collections.ObjectModel;
using SolreTor.Services;
using SkiaSharp;
using Microsoft.Extensions.Logging;
using System.Threading.Tasks;
using CommunityToolkit.Maui.Views;
using Plugin.BLE.Abstractions.Contracts;
using Microsoft.AppCenter.Analytics;
using Newtonsoft.Json;
using System.Net.Http.Json;
using Microsoft.Maui.Storage;


namespace SolreTor.View {
    public partial class DeviceDashboard : ContentPage {
        /// <summary>
        /// Gets the start of the chart window by subtracting the labelled span from toDate, so with
        /// toDate at 12:00 "Last 3 hours" gives 09:00. Matching is exact and case-sensitive, so any
        /// label not listed falls to the five-minute default.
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
                _ => toDate.AddMinutes(-5), // Default case
            };
        }

        /// <summary>
        /// Builds a telemetry query from saved chart settings, or from the device's first telemetry
        /// property, and fetches it. The response is handed to TelemetryDataService and
        /// TelemetryDataTable, whose DataUpdated listeners refresh the chart and grid. Failures are
        /// logged, never thrown, and any loading flag this call set is cleared.
        /// </summary>
        private async Task LoadChart(string range, string aggregation, bool showLoadingIndicator = true)
        {
            var operation_id = Guid.NewGuid().ToString();
            try
            {
                // Used only when no settings are saved for this device. Saved settings are keyed
                // by device name.
                string searchParams = "1m"; // Default interval

                if (ChartMenuModal.HasSavedSettings(_selectedDevice.DeviceName))
                {
                    searchParams = ChartMenuModal.GetSavedSettings(_selectedDevice.DeviceName).Interval;
                }

                int intervalMinutes = ParseInterval(searchParams);
                // Both ends of the window are taken in UTC, which is why the format strings below
                // can add a literal Z.
                DateTime toDate = DateTime.UtcNow;
                DateTime fromDate = CalculateFromDate(range, toDate);

                // Get selected properties or defaults
                List<string> selectedProperties;
                if (ChartMenuModal.HasSavedSettings(_selectedDevice.DeviceName))
                {
                    selectedProperties = ChartMenuModal.GetSavedSettings(_selectedDevice.DeviceName).SelectedProperties;
                }
                else
                {
                    // Get default property
                    var telemetryData = await _restService.GetTelemetryDataAsync(_selectedDevice.DeviceName);
                    // A null anywhere in the chain makes the comparison false, so a missing or
                    // empty telemetry list gives an empty selection. With a non-empty list, only
                    // the first property name is charted by default.
                    selectedProperties = telemetryData?.result?.Telemetry?.Count > 0
                        ? new List<string> { telemetryData.result.Telemetry[0] }
                        : new List<string>();
                }

                // With nothing to chart, no request is sent and the loading flag is never touched.
                if (selectedProperties.Count > 0)
                {
                    // Times are sent in ISO-8601 form with milliseconds. The interval goes out as
                    // whole minutes from ParseInterval.
                    var fastApiPayload = new
                    {
                        from = fromDate.ToString("yyyy-MM-ddTHH:mm:ss.fffZ"),
                        to = toDate.ToString("yyyy-MM-ddTHH:mm:ss.fffZ"),
                        selectedProperties = selectedProperties,
                        deviceName = _selectedDevice.DeviceName,
                        deviceType = "",
                        aggregation = aggregation,
                        intervalMinutes = intervalMinutes
                    };
                    
                    // When showLoadingIndicator is false, the fetch runs without changing
                    // IsLoading, so a background reload does not flash the spinner.
                    if (showLoadingIndicator)
                    {
                        _viewModel.IsLoading = true;
                    }
                    
                    var response = await _restService.FetchTelemetryDataAsync(fastApiPayload);
                    
                    // This reset is skipped if the fetch throws, so the catch block clears the
                    // flag as well.
                    if (showLoadingIndicator)
                    {
                        _viewModel.IsLoading = false;
                    }
                    
                    if (response != null)
                    {
                        // Update both the data service and table
                        TelemetryDataService.UpdateData(response);
                        // Both stores get the same response. The table store's update reaches
                        // ProcessTelemetryGrid through OnTelemetryTableUpdated.
                        TelemetryDataTable.UpdateData(response);
                        
                        
                        // State updates will be handled by ProcessTelemetryData
                    }
                    else
                    {
                        Console.WriteLine("Failed to fetch telemetry data");
                        
                    }
                }
                else
                {
                    Console.WriteLine("No properties found to display in chart");
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error loading chart data: {ex.Message}");
                LogError(operation_id, "Failed to load chart data", ex);
                if (showLoadingIndicator)
                {
                    _viewModel.IsLoading = false;
                }
            }
        }

        /// <summary>
        /// Builds one grid row per timestamp, reading each property's value at the same index i.
        /// Properties must therefore have Values aligned with Timestamps. A shorter Values list
        /// makes the index throw, the catch logs it, and the grid keeps its previous rows. When
        /// Properties or Timestamps is null, nothing changes.
        /// </summary>
        public void ProcessTelemetryGrid(TelemetryResponse telemetryData)
        {
            var operation_id = Guid.NewGuid().ToString();
            try
            {
                // Validate that properties and timestamps exist
                if (telemetryData?.Result?.Properties != null &&
                    telemetryData.Result.Timestamps != null)
                {
                    var gridData = new ObservableCollection<TelemetryGridData>();

                    // The distinct names only set the column order of the console dump. If two
                    // properties share a name, the later one overwrites the earlier in
                    // DynamicProperties.
                    var propertyNames = telemetryData.Result.Properties.Select(p => p.Name).Distinct().ToList();

                    // Print header
                    string header = $"{"Date",-12} {"Time",-12} {string.Join("\t", propertyNames)}";
                    Console.WriteLine(header);
                    Console.WriteLine(new string('-', header.Length));

                    // Create rows with date and time components
                    for (int i = 0; i < telemetryData.Result.Timestamps.Count; i++)
                    {
                        var timestamp = telemetryData.Result.Timestamps[i];
                        var gridItem = new TelemetryGridData { Timestamp = timestamp };

                        foreach (var property in telemetryData.Result.Properties)
                        {
                            var rawValue = property.Values?[i];
                            // A present value is parsed from its text form, so 21.5 stays 21.5,
                            // while a null or unparsable value becomes null in the cell.
                            var cellValue = rawValue.HasValue
                                ? double.TryParse(property.Values[i]?.ToString(), out double value) ? (double?)value : null
                                : null;
                            gridItem.DynamicProperties[property.Name] = cellValue;
                        }

                        gridData.Add(gridItem);

                        // Print formatted row
                        var row = $"{gridItem.Timestamp:dd/MM/yyyy} {gridItem.Timestamp:hh:mm:ss tt}";
                        
                        foreach (var property in propertyNames)
                        {
                            // A name with no entry and an entry holding null both print as "null".
                            var value = gridItem.DynamicProperties.ContainsKey(property) ? 
                                gridItem.DynamicProperties[property]?.ToString() ?? "null" : "null";
                            row += "\t" + value;
                        }
                        Console.WriteLine(row);
                    }

                    // The page property, the grid control and the change notification are all
                    // updated only after every row is built, so a failure partway leaves the
                    // displayed grid untouched.
                    TelemetryGridData = gridData;
                    TelemetryGrid.UpdateTelemetryGridData(gridData);
                    OnPropertyChanged(nameof(TelemetryGridData));
                    Console.WriteLine("Telemetry Data Processed Successfully.");
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error processing telemetry data: {ex.Message}");
                LogError(operation_id, "Failed to process telemetry data", ex);
            }
        }

        /// <summary>
        /// Uses async void, so every exception has to be caught here rather than by a caller. The
        /// map is centred on whatever coordinates the view model holds once LoadLocationAsync
        /// finishes.
        /// </summary>
        private async void LoadLocationDataAsync()
        {
            string operation_id = Guid.NewGuid().ToString();
            try {
                LogInfo(operation_id, "Starting to load location data for map via IotHub");
                await _viewModel.LoadLocationAsync();
                LogInfo(operation_id, $"Location data loaded. Has valid location: {_viewModel.HasValidLocation}");
                LogInfo(operation_id, $"Location: {_viewModel.LocationControlConfig.Latitude}, {_viewModel.LocationControlConfig.Longitude}");
                
                // Update the map location if we have valid coordinates
                UpdateMapLocation(_viewModel.LocationControlConfig.Latitude, _viewModel.LocationControlConfig.Longitude);
                
            } catch (Exception ex) {
                LogError(operation_id, "Error loading location data", ex);
            }
        }

        /// <summary>
        /// Plain auto-properties set by DownloadConfiguredImages. Nothing in this file raises a
        /// change notification for them.
        /// </summary>
        public ImageSource Image1Source { get; set; }
        public ImageSource Image2Source { get; set; }
        public ImageSource Image3Source { get; set; }

        /// <summary>Centres the location card's map on the site and marks it with the site's title.</summary>
        private void UpdateMapLocation(double latitude, double longitude)
        {
            GpsLocationView.SetMapLocation(latitude, longitude);
            GpsLocationView.AddLocationMarker(latitude, longitude, _viewModel.LocationControlConfig.Title);
        }

        /// <summary>
        /// Reads up to three URLs from the image config and wraps each in a stream source.
        /// ImageSource.FromStream only stores the delegate, so each fetch happens when an image
        /// control loads the source, not here. The success log therefore means the sources were
        /// created, and a fetch failure surfaces later, outside this try block.
        /// </summary>
        public async void DownloadConfiguredImages()
        {
            string operation_id = Guid.NewGuid().ToString();
            try {
                LogInfo(operation_id, $"Starting DownloadImages");
                var imageUrlConfig = _viewModel.ImageUrlConfig;
                string urlImage1 = imageUrlConfig.PropertyValue1;
                string urlImage2 = imageUrlConfig.PropertyValue2;
                string urlImage3 = imageUrlConfig.PropertyValue3;

                LogInfo(operation_id, $"Downloading image 1 from {urlImage1}");
                LogInfo(operation_id, $"Downloading image 2 from {urlImage2}");
                LogInfo(operation_id, $"Downloading image 3 from {urlImage3}");

                var httpClient = new HttpClient();
                
                LogInfo(operation_id, $"Downloading image 1 from {urlImage1}");
                Image1Source = ImageSource.FromStream(() => httpClient.GetStreamAsync(urlImage1).Result);
                
                LogInfo(operation_id, $"Downloading image 2 from {urlImage2}");
                Image2Source = ImageSource.FromStream(() => httpClient.GetStreamAsync(urlImage2).Result);
                
                LogInfo(operation_id, $"Downloading image 3 from {urlImage3}");
                Image3Source = ImageSource.FromStream(() => httpClient.GetStreamAsync(urlImage3).Result);
                
                LogInfo(operation_id, $"âœ… Image downloads completed successfully");
            } catch (Exception ex) {
                LogError(operation_id, "Error while downloading images", ex);
            }
        }

        /// <summary>
        /// Opens the BLE turn-on page for the identity stored under "DeviceIdentity". A missing or
        /// empty preference does nothing, and any error is shown to the user as an alert.
        /// </summary>
        private async void onBleTurnOnClicked(object sender, EventArgs e)
        {
            try
            {
                var deviceIdentity = Preferences.Get("DeviceIdentity", string.Empty);
                if (!string.IsNullOrEmpty(deviceIdentity))
                {
                    var navigationPage = new BleTurnOnAction(deviceIdentity);
                    await Navigation.PushAsync(navigationPage);
                }
            }
            catch (Exception ex)
            {
                await DisplayAlert("Error", ex.Message, "OK");
            }
        }

        /// <summary>
        /// Reloads with the view model's current range and aggregation, passing false so no loading
        /// indicator is shown.
        /// </summary>
        private Task ReloadChartWithSavedSettings() => LoadChartData(_viewModel.SelectedRange, _viewModel.SelectedAggregation, false);

        /// <summary>
        /// Reloads the chart only after initial loading has finished and once a range and
        /// aggregation are chosen. It then subscribes to both data stores and replays their latest
        /// data, so updates made while the page was hidden are shown.
        /// </summary>
        protected override void OnAppearing() {
            base.OnAppearing();
            
            if (!_isInitialLoading && !string.IsNullOrEmpty(_viewModel.SelectedRange) && 
                !string.IsNullOrEmpty(_viewModel.SelectedAggregation))
            {
                SafeDispatch(async () => {
                    await ReloadChartWithSavedSettings();
                }, nameof(ReloadChartWithSavedSettings));

            }
            
            // Subscribe to telemetry data updates
            TelemetryDataService.DataUpdated += OnTelemetryDataUpdated;
            
            // If data already exists, process it
            if (TelemetryDataService.LatestTelemetryData != null)
            {
                // Subscribing before reading the latest data means an update arriving in between
                // is still delivered, at worst processed twice.
                ProcessTelemetryData(TelemetryDataService.LatestTelemetryData);
            }
            
            TelemetryDataTable.DataUpdated += OnTelemetryTableUpdated;


            if (TelemetryDataTable.LatestTelemetryData != null)
            {
                ProcessTelemetryGrid(TelemetryDataTable.LatestTelemetryData);
            }
            
        }

        protected override void OnDisappearing() {
            // Stops the periodic refresh while the page is hidden, and the updates, which
            // OnAppearing subscribes to again and catches up on.
            _refreshTimer?.Dispose();
            TelemetryDataService.DataUpdated -= OnTelemetryDataUpdated;
            TelemetryDataTable.DataUpdated -= OnTelemetryTableUpdated;
            base.OnDisappearing();
        }

        /// <summary>
        /// Ignores notifications that arrive while the store has no data yet.
        /// </summary>
        private void OnTelemetryDataUpdated(object sender, EventArgs args)
        {
            if (TelemetryDataService.LatestTelemetryData != null)
            {
                ProcessTelemetryData(TelemetryDataService.LatestTelemetryData);
            }
        }

        /// <summary>
        /// Same null guard as OnTelemetryDataUpdated, routed to the grid instead.
        /// </summary>
        private void OnTelemetryTableUpdated(object sender, EventArgs args)
        {
            if (TelemetryDataTable.LatestTelemetryData != null)
            {
                ProcessTelemetryGrid(TelemetryDataTable.LatestTelemetryData);
            }
        }

        /// <summary>
        /// Logs the exception with its operation id and shows an error popup carrying the same id,
        /// so users can quote it. The popup is not awaited, and with no current application or main
        /// page no popup appears.
        /// </summary>
        private void HandleError(string operationId, Exception ex)
        {
            _logger?.LogError(ex, "Operation ID: {OperationId}, Error: {Message}", operationId, ex.Message);
            var popup = new CustomPopup($"Error: {ex.Message}\nOperation ID: {operationId}", isError: true);
            Application.Current?.MainPage?.ShowPopupAsync(popup);
        }

        private void LogInfo(string operationId, string message)
        {
            // The structured message keeps the operation id as a field, while the console line
            // shows only the message.
            _logger?.LogInformation("[{OperationId}] {Message}", operationId, message);
            Console.WriteLine($"INFO: {message}");
        }

        private void LogWarning(string operationId, string message)
        {
            _logger?.LogWarning("[{OperationId}] {Message}", operationId, message);
            Console.WriteLine($"WARNING: {message}");
        }

        /// <summary>
        /// The exception is optional. Without one, only the message is logged, both to the logger
        /// and to the console.
        /// </summary>
        private void LogError(string operationId, string message, Exception ex = null)
        {
            if (ex != null)
            {
                _logger?.LogError(ex, "[{OperationId}] {Message}", operationId, message);
                Console.WriteLine($"ERROR: {message}. Exception: {ex.Message}");
            }
            else
            {
                _logger?.LogError("[{OperationId}] {Message}", operationId, message);
                Console.WriteLine($"ERROR: {message}");
            }
        }
    }
}
