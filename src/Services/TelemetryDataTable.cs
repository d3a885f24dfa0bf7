/*
 * Keeps the latest telemetry response and the selected property names in static state shared
 * across the app, and tells subscribers through static events when either changes. UpdateData
 * stores the data and can also replace the selection. When it does, it raises
 * SelectedPropertiesChanged before DataUpdated, so DataUpdated handlers already find the new
 * selection in place.
 */
using SolreTor.Model;
using System;
using System.Collections.Generic;

namespace SolreTor.Services
{
    public class TelemetryDataTable
    {
       // Static property to hold the latest telemetry data
       public static TelemetryResponse LatestTelemetryData { get; set; }
       public static List<string> SelectedProperties { get; set; } = [];
       /// <summary>
       /// Counts UpdateData calls only to number the console log lines, and is never reset.
       /// </summary>
       private static int _updateCount = 0;
       
       // Event to notify when new data is available
       public static event EventHandler DataUpdated;
       public static event EventHandler SelectedPropertiesChanged;
       
       // Method to update the telemetry data
       public static void UpdateData(TelemetryResponse data, List<string> selectedProperties = null)
       {
           // Any exception, including one thrown by an event handler, is logged and swallowed.
           // Callers never see it, and handlers after the failing one in that event are skipped.
           try
           {
               _updateCount++;
               Console.WriteLine($"=== TelemetryDataTable Update #{_updateCount} ===");
               Console.WriteLine($"Data: {data?.Result?.Properties?.Count} properties");
               
               LatestTelemetryData = data;
               if (selectedProperties != null)
               {
                   Console.WriteLine($"Selected Properties: {string.Join(", ", selectedProperties)}");
                   SelectedProperties = selectedProperties;
                   SelectedPropertiesChanged?.Invoke(null, EventArgs.Empty);
               }
               
               Console.WriteLine($"Invoking DataUpdated with {DataUpdated?.GetInvocationList()?.Length ?? 0} subscribers");
               DataUpdated?.Invoke(null, EventArgs.Empty);
           }
           catch (Exception ex)
           {
               Console.WriteLine($"Error in TelemetryDataTable.UpdateData: {ex}");
           }
       }

       // Method to update selected properties
       public static void UpdateSelectedProperties(List<string> selectedProperties)
       {
           try
           {
               // A null list is stored as empty here, unlike UpdateData, where null keeps the
               // current selection.
               SelectedProperties = selectedProperties ?? [];
               Console.WriteLine($"Updated Selected Properties: {string.Join(", ", SelectedProperties)}");
               SelectedPropertiesChanged?.Invoke(null, EventArgs.Empty);
           }
           catch (Exception ex)
           {
               Console.WriteLine($"Error in TelemetryDataTable.UpdateSelectedProperties: {ex}");
           }
       }
    }
}
