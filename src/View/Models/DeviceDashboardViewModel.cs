/*
 * Loads a device's telemetry and site location through App.RestService and exposes them as
 * change-notifying properties for a dashboard. Loading and visibility flags, the telemetry
 * collection and the selected range and aggregation are shared state. ProcessTelemetryData reads
 * SelectedAggregation and SelectedRange when it runs, so they must be set before it is called. It
 * also fetches a name-to-unit map from the stored device before rebuilding the list. The two
 * telemetry loaders log failures through HandleError instead of rethrowing, while
 * LoadLocationAsync has no catch and lets exceptions reach its caller.
 */
using SolreTor.Model;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using Microsoft.Extensions.Logging;
using SolreTor.Services;
using static SolreTor.Model.GetDeviceById;
using static SolreTor.Model.TelemetryData;

namespace SolreTor.View.Models
{
    /// <summary>
    /// Every setter except NetStatus raises PropertyChanged even when the new value equals the old
    /// one.
    /// </summary>
    public class DeviceDashboardViewModel : INotifyPropertyChanged
    {
        private bool _isLoading;
        public bool IsLoading
        {
            get => _isLoading;
            set
            {
                _isLoading = value;
                OnPropertyChanged(nameof(IsLoading));
            }
        }

        private bool _isDataVisible;
        public bool IsDataVisible
        {
            get => _isDataVisible;
            set
            {
                _isDataVisible = value;
                OnPropertyChanged(nameof(IsDataVisible));
            }
        }

        private ObservableCollection<TelemetryItem> _telemetryItems = new ObservableCollection<TelemetryItem>();
        public ObservableCollection<TelemetryItem> TelemetryItems
        {
            get => _telemetryItems;
            set
            {
                // The CollectionChanged handler from the constructor stays on the old instance, so
                // a collection assigned here refreshes HasTelemetryItems only through the
                // notification below.
                _telemetryItems = value;
                OnPropertyChanged(nameof(TelemetryItems));
                OnPropertyChanged(nameof(HasTelemetryItems));
            }
        }
        /// <summary>
        /// A null collection makes the comparison null &gt; 0, which is false.
        /// </summary>
        public bool HasTelemetryItems => TelemetryItems?.Count > 0;

        /// <summary>
        /// Read once when the instance is created; an empty string if the key was never stored.
        /// </summary>
        string phone_uniqueId = Preferences.Get("UniqueIdKey", string.Empty);
        private string _selectedRange = string.Empty;
        public string SelectedRange
        {
            get => _selectedRange;
            set
            {
                _selectedRange = value;
                OnPropertyChanged(nameof(SelectedRange));
            }
        }

        private string _selectedAggregation = string.Empty;
        public string SelectedAggregation
        {
            get => _selectedAggregation;
            set
            {
                _selectedAggregation = value;
                OnPropertyChanged(nameof(SelectedAggregation));
            }
        }

        /// <summary>
        /// Starts at 4, which ConnectionTypeText shows as "Not Available".
        /// </summary>
        private int _netStatus = 4;
        public int NetStatus
        {
            get => _netStatus;
            set
            {
                if (_netStatus != value)
                {
                    _netStatus = value;
                    // ConnectionTypeText is read after the assignment, so the log shows the text
                    // for the new value.
                    Console.WriteLine($"NetStatus changed to: {_netStatus}, ConnectionTypeText: {ConnectionTypeText}");
                    OnPropertyChanged(nameof(NetStatus));
                    OnPropertyChanged(nameof(ConnectionTypeText));
                }
            }
        }


        public string ConnectionTypeText
        {
            get
            {
                // Any value other than 1, 2 or 3, including the starting 4, gives "Not Available".
                return NetStatus switch
                {
                    1 => "WiFi",
                    2 => "GSM",
                    3 => "LoRa",
                    _ => "Not Available"
                };
            }

        }

        /// <summary>Where the location card puts its map and what it titles it.</summary>
        public MapLocation LocationControlConfig { get; private set; } = new MapLocation();
        /// <summary>
        /// Set only by LoadLocationAsync and raises no PropertyChanged, so a binding sees it only
        /// when it reads the property again.
        /// </summary>
        public bool HasValidLocation { get; private set; }
        /// <summary>Three image URLs for the dashboard's fixed images.</summary>
        public ImageUrls ImageUrlConfig { get; set; }

        private readonly ILogger<DeviceDashboardViewModel> logger;

        public DeviceDashboardViewModel()
        {
            // The collection is assigned before the handler is attached, so the handler watches
            // this instance.
            TelemetryItems = new ObservableCollection<TelemetryItem>();

            logger = ServiceHelper.GetService<ILogger<DeviceDashboardViewModel>>();
            TelemetryItems.CollectionChanged += (sender, args) =>
            {
                Console.WriteLine($"Collection changed! New count: {TelemetryItems.Count}");
                // Runs on every Add and Clear, so HasTelemetryItems follows the count without any
                // extra call.
                OnPropertyChanged(nameof(HasTelemetryItems));
            };

            // Set default values
            SelectedRange = "Last 3 Hours";
            SelectedAggregation = "AVG";
            // The NetStatus setter skips the starting value, so this notification is what lets
            // bindings show the initial "Not Available".
            OnPropertyChanged(nameof(ConnectionTypeText));
        }

        /// <summary>
        /// Fills the list with telemetry names only, leaving Value, Unit and Range unset. If the
        /// response lacks result or Telemetry, the list and IsDataVisible keep their earlier
        /// contents.
        /// </summary>
        public async Task LoadTelemetryData(string device)
        {
            var operation_id = Guid.NewGuid().ToString();

            try
            {
                IsLoading = true;
                TelemetryData telemetryData = await App.RestService.GetTelemetryDataAsync(device);
                IsLoading = false;
                if (telemetryData?.result?.Telemetry != null)
                {
                    TelemetryItems.Clear();

                    foreach (var telemetry in telemetryData.result.Telemetry)
                    {
                        if (telemetry != null)
                        {
                            TelemetryItems.Add(new TelemetryItem
                            {
                                Name = telemetry,
                            });
                        }
                    }
                    IsDataVisible = TelemetryItems.Count > 0;
                }
            }
            catch (Exception ex)
            {
                // Also reset here so a failed request does not leave the loading state on.
                IsLoading = false;
                HandleError(operation_id, ex);
            }
        }


        /// <summary>Loads the site of the stored device (DeviceId) and keeps its title and coordinates.</summary>
        public async Task LoadLocationAsync()
        {
            // Uses device id 0 when no "DeviceId" preference is stored.
            var device = await App.RestService.GetDeviceByIdAsync(Preferences.Get("DeviceId", 0L));
            // The pattern matches only when SiteLocationId holds a value, so site stays null when
            // there is no id. The id is cast to int for the location request.
            var site = device?.result?.SiteLocationId is long siteId ? (await App.RestService.GetLocationDataAsync((int)siteId))?.SiteLocationDetails : null;
            HasValidLocation = site?.Location != null;
            // Missing coordinates become 0 and Title stays null, so HasValidLocation is what
            // separates a real 0,0 from no location.
            LocationControlConfig = new MapLocation { Title = site?.Title, Latitude = site?.Location?.Latitude ?? 0, Longitude = site?.Location?.Longitude ?? 0 };
        }

        public async Task ProcessTelemetryData(TelemetryResponse telemetryData)
        {
            var operationId = Guid.NewGuid().ToString();
            try
            {
                if (telemetryData?.Result?.Properties != null)
                {
                    // The unit map is awaited before the list is cleared. A failed lookup yields
                    // an empty map, so items are still added, just without units.
                    var unitMap = await GetTelemetryUnitsFromDeviceAsync();

                    TelemetryItems.Clear();

                    foreach (var property in telemetryData.Result.Properties)
                    {
                        // Calculate value based on selected aggregation
                        double calculatedValue = 0;

                        // Max, Min and Average skip null entries and return null when every entry
                        // is null, which becomes 0. An aggregation other than MAX, AVG or MIN also
                        // leaves 0.
                        if (property.Values != null && property.Values.Any())
                        {
                            if (SelectedAggregation == "MAX")
                            {
                                calculatedValue = property.Values.Max() ?? 0;
                            }
                            else if (SelectedAggregation == "AVG")
                            {
                                calculatedValue = property.Values.Average() ?? 0;
                            }
                            else if (SelectedAggregation == "MIN")
                            {
                                calculatedValue = property.Values.Min() ?? 0;
                            }
                        }
                        // Negative results are clamped, so a MIN of -3.5 is displayed as "0.00".
                        calculatedValue = Math.Max(calculatedValue, 0);

                        // The lookup ignores case because of the map's comparer. Names with no
                        // mapped unit get an empty string.
                        var unit = unitMap.TryGetValue(property.Name, out var result) ? result : "";
                        TelemetryItems.Add(new TelemetryItem
                        {
                            Name = property.Name,
                            Value = calculatedValue.ToString("F2"), // Format to 2 decimal places
                            Unit = unit,
                            Range = $"{SelectedAggregation} value for {SelectedRange}"
                        });

                        Console.WriteLine($"Property: {property.Name}, Type: {property.Type}, Value: {property.Values},  Avg Value: {property?.Values?.Average()}");
                    }

                    // Stays false when the response had no properties, because nothing was added.
                    IsDataVisible = TelemetryItems.Count > 0;
                }
            }
            catch (Exception ex)
            {
                HandleError(operationId, ex);
            }
        }

        /// <summary>
        /// Builds a map from telemetry name to unit using the desired properties of the device
        /// stored under "DeviceId".
        /// </summary>
        public async Task<Dictionary<string, string>> GetTelemetryUnitsFromDeviceAsync()
        {
            try
            {
                var DeviceId = Preferences.Get("DeviceId", 0L);
                var deviceResponse = await App.RestService.GetDeviceByIdAsync(DeviceId);

                if (deviceResponse?.result?.DesiredProperties == null)
                {
                    Console.WriteLine("DesiredProperties is null.");
                    return new Dictionary<string, string>();
                }

                // Case-insensitive keys let "Temperature" match a property named "temperature".
                var telemetryPropsMap = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

                // Safely access nested class - note it might be null
                if (deviceResponse.result.DesiredProperties.AdditionalProp3?.Telemetry != null)
                {
                    foreach (var prop in deviceResponse.result.DesiredProperties.AdditionalProp3.Telemetry.GetAllProps())
                    {
                        // Names are trimmed and blank ones are skipped. A later prop with the same
                        // name overwrites the earlier unit.
                        var name = prop.Value.Name?.Trim();
                        var unit = prop.Value.Units ?? "";
                        if (!string.IsNullOrWhiteSpace(name))
                        {
                            telemetryPropsMap[name] = unit;
                            Console.WriteLine($"Mapped '{name}' => '{unit}'");
                        }
                    }
                }

                return telemetryPropsMap;
            }
            catch (Exception ex)
            {
                // Any failure is swallowed and yields an empty map, so callers never see an
                // exception from this method.
                Console.WriteLine("Error getting telemetry units: " + ex.Message);
                return new Dictionary<string, string>();
            }
        }
        private void HandleError(string operationId, Exception ex)
        {
            // The per-call operation id links the structured log entry to the console line.
            logger.LogError(ex, "Error in operation {OperationId}", operationId);
            Console.WriteLine($"Error in operation {operationId}: {ex.Message}");
        }

        public event PropertyChangedEventHandler? PropertyChanged;
        /// <summary>
        /// Every caller in this class passes nameof explicitly, so CallerMemberName is never used
        /// to fill the name.
        /// </summary>
        protected void OnPropertyChanged([CallerMemberName] string? propertyName = null)
        {
            PropertyChanged?.Invoke(this, new(propertyName));
        }
    }

    /// <summary>
    /// Latitude and Longitude default to 0 and Title to null until LoadLocationAsync replaces the
    /// instance.
    /// </summary>
    public class MapLocation
    {
        public string Title { get; set; }
        public double Latitude { get; set; }
        public double Longitude { get; set; }
    }

    public class ImageUrls
    {
        public string PropertyValue1 { get; set; }
        public string PropertyValue2 { get; set; }
        public string PropertyValue3 { get; set; }
    }
}
