using System.Collections.ObjectModel;
using SolreTor.Model;
using SolreTor.View;
using SolreTor.View.Controls;
using SolreTor.View.Models;

namespace SolreTor.Services
{
    /// <summary>
    /// What the Bluetooth dashboard reads: the device chosen, its latest Bluetooth readings (the
    /// Bluetooth part of the app writes them) and the charts of its cloud telemetry.
    /// </summary>
    public static class TelemetryDataStore
    {
        // The dashboard's range picker items in order ("Last 5 minutes" ... "Last 3 hours") and its
        // aggregation picker items.
        private static readonly int[] RangeMinutes = { 5, 10, 15, 60, 180 };
        private static readonly string[] Aggregations = { "AVG", "MAX", "MIN" };

        public static DeviceListModel SelectedDevice { get; set; }
        public static GetDeviceById ApiDeviceResponse { get; set; }
        public static MainPage.BLEPresentStatus BLEStatus { get; set; }
        public static string State { get; set; }

        public static double? GpsLocationLatitude { get; set; }
        public static double? GpsLocationLongitude { get; set; }
        public static IEnumerable<string> CellVoltages { get; set; } = new List<string>();
        public static bool BatteryPresent { get; set; }
        public static double ExternalTemperature { get; set; }
        public static double InternalTemperature { get; set; }
        public static double HeaterTemperature1 { get; set; }
        public static double HeaterTemperature2 { get; set; }
        public static int FluidPressureCount { get; set; }
        public static int FluidMaxPressureCount { get; set; }
        public static int FluidMinPressureCount { get; set; }
        public static bool IsPressureLow { get; set; }
        public static bool IsPressureHigh { get; set; }
        public static double DriverCharge { get; set; }
        public static double DriverEnergy { get; set; }
        public static double DriverCurrent { get; set; }
        public static int McuAvailableMemory { get; set; }
        public static int McuResetCount { get; set; }

        /// <summary>The LED settings read from a lollipop or a gumdrop device, by parameter name.</summary>
        public static Dictionary<string, string> LollipopParameters { get; set; } = new Dictionary<string, string>();
        public static Dictionary<string, string> GumdropParameters { get; set; } = new Dictionary<string, string>();

        public static int SelectedRangeIndex { get; set; }
        public static int SelectedAggregationIndex { get; set; }
        public static string SelectedTelemetryItem { get; set; }
        public static TelemetryCharts TelemetryCharts { get; set; } = new TelemetryCharts();

        public static List<string> PrepareLollipopParametersForDisplay() => LollipopParameters.Select(p => $"{p.Key}: {p.Value}").ToList();

        public static List<string> PrepareGumdropParametersForDisplay() => GumdropParameters.Select(p => $"{p.Key}: {p.Value}").ToList();

        /// <summary>Charts every telemetry property of the selected device.</summary>
        public static async Task GetMultipleTelemetryValues()
        {
            var names = (await App.RestService.GetTelemetryDataAsync(SelectedDevice?.DeviceName))?.result?.Telemetry;
            await LoadCharts(names ?? new List<string>());
        }

        /// <summary>Charts the selected property again; without force only when it has no chart yet.</summary>
        public static Task UpdateSelectedChart(bool force) =>
            force || !TelemetryCharts.ContainsKey(SelectedTelemetryItem) ? LoadCharts(new List<string> { SelectedTelemetryItem }) : Task.CompletedTask;

        private static async Task LoadCharts(List<string> names)
        {
            var to = DateTime.UtcNow;
            var response = await App.RestService.FetchTelemetryDataAsync(new
            {
                from = to.AddMinutes(-RangeMinutes[SelectedRangeIndex]).ToString("yyyy-MM-ddTHH:mm:ss.fffZ"),
                to = to.ToString("yyyy-MM-ddTHH:mm:ss.fffZ"),
                telemetry = names,
                device = SelectedDevice?.DeviceName,
                aggregation = Aggregations[SelectedAggregationIndex],
                intervalMinutes = 1
            });
            foreach (var property in response?.Result?.Properties ?? new List<TelemetryProperty>())
            {
                TelemetryCharts[property.Name] = new ObservableCollection<TelemetryDataPoint>(property.Values.Select((value, i) =>
                    new TelemetryDataPoint { Timestamp = response.Result.Timestamps[i], Value = value ?? double.NaN, PropertyName = property.Name }));
            }
        }
    }

    /// <summary>Chart points by telemetry property, in the order charted; reached by name or by carousel position.</summary>
    public class TelemetryCharts : Dictionary<string, ObservableCollection<TelemetryDataPoint>>
    {
        public ObservableCollection<TelemetryDataPoint> this[int position] => this.ElementAt(position).Value;
    }
}
