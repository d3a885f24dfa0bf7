using SolreTor.Model;
using System;
using System.Collections.Generic;

namespace SolreTor.Services
{
    public class TelemetryDataService
    {
        // Static property to hold the latest telemetry data
        public static TelemetryResponse LatestTelemetryData { get; set; }
       /// <summary>
       /// Replaced wholesale on update, never mutated here; starts empty rather than null.
       /// </summary>
       public static List<string> SelectedProperties { get; set; } = [];
        // Event to notify when new data is available
        public static event EventHandler DataUpdated;
        public static event EventHandler SelectedPropertiesChanged;
        // Method to update the telemetry data
        public static void UpdateData(TelemetryResponse data, List<string> selectedProperties = null)
        {
           LatestTelemetryData = data;
        // A null list means "leave the selection alone"; an empty list still replaces it and
        // raises the event.
        if (selectedProperties != null)
        {
            SelectedProperties = selectedProperties;
            // Selection listeners run before DataUpdated so data handlers see the new selection.
            SelectedPropertiesChanged?.Invoke(null, EventArgs.Empty);
        }
        DataUpdated?.Invoke(null, EventArgs.Empty);
        }

        // Method to update selected properties
        public static void UpdateSelectedProperties(List<string> selectedProperties)
        {
            // Unlike TelemetryDataTable, null is stored as is, so readers may see a null list.
            SelectedProperties = selectedProperties;
            SelectedPropertiesChanged?.Invoke(null, EventArgs.Empty);
        }
    }
}
