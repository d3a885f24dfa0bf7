/*
 * Shows telemetry as a table of rows, one per timestamp. Whenever TelemetryDataTable reports new
 * data or a new property selection, its latest response is converted into rows holding the values
 * of the selected properties. The row collection and the column-header collection that the XAML
 * binds to are then rebuilt. Both event handlers hand this work to the main thread, so the bound
 * collections are changed on the UI thread.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Collections;
using System.Collections.ObjectModel;
using Microsoft.Maui.Controls;
using SolreTor.Model;
using SolreTor.View.Models;
using SolreTor.Services;

namespace SolreTor.View.Controls;

public partial class TelemetryDataGrid : ContentView, INotifyPropertyChanged
{
    /// <summary>
    /// Rows bound by the view; UpdateTelemetryGridData clears and refills this collection on each
    /// update.
    /// </summary>
    public ObservableCollection<TelemetryGridData> TelemetryGridData { get; set; } = new();
    /// <summary>
    /// Computed from the row count, so it raises no notification itself; UpdateTelemetryGridData
    /// raises one for it explicitly.
    /// </summary>
    public bool HasData => TelemetryGridData.Count > 0; // Track if data exists
    /// <summary>
    /// Column names, in the order each name first appears across the rows.
    /// </summary>
    public ObservableCollection<string> DynamicHeaders { get; set; } = new(); 
    /// <summary>
    /// Passed to the chart menu when it is opened; whoever creates this control sets it.
    /// </summary>
    public DeviceListModel Device { get; set; }

    public TelemetryDataGrid()
    {
        InitializeComponent();
        // Makes the control its own binding source, so the XAML binds directly to the properties
        // above.
        BindingContext = this;
        TelemetryDataTable.DataUpdated += OnTelemetryDataUpdated;
        TelemetryDataTable.SelectedPropertiesChanged += OnSelectedPropertiesChanged;
    }

    ~TelemetryDataGrid()
    {
        TelemetryDataTable.DataUpdated -= OnTelemetryDataUpdated;
        TelemetryDataTable.SelectedPropertiesChanged -= OnSelectedPropertiesChanged;
    }

    private void OnSelectedPropertiesChanged(object sender, EventArgs e)
    {
        // Redraws from the data already held instead of waiting for the next update, so a filter
        // change shows at once.
        MainThread.BeginInvokeOnMainThread(() => {
            try
            {
                Console.WriteLine("Selected properties changed");
                // Refresh the display with current data but with updated property filter
                if (TelemetryDataTable.LatestTelemetryData != null)
                {
                    var gridData = ConvertToGridData(TelemetryDataTable.LatestTelemetryData);
                    UpdateTelemetryGridData(gridData);
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error updating selected properties: {ex}");
            }
        });
    }
    
    private void OnTelemetryDataUpdated(object sender, EventArgs e)
    {
        // Marshals to the UI thread before changing the bound collections.
        MainThread.BeginInvokeOnMainThread(() => {
            try
            {
                Console.WriteLine("TelemetryDataGrid received data update");
                if (TelemetryDataTable.LatestTelemetryData != null)
                {
                    var gridData = ConvertToGridData(TelemetryDataTable.LatestTelemetryData);
                    UpdateTelemetryGridData(gridData);
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error updating telemetry grid: {ex}");
            }
        });
    }
    
    /// <summary>
    /// Builds one row per timestamp. For example, timestamps [t0, t1] and property A with values
    /// [5] give rows t0 {A:5} and t1 {}. Returns an empty list when the properties or the
    /// timestamps are null.
    /// </summary>
    private List<TelemetryGridData> ConvertToGridData(TelemetryResponse response)
    {
        var gridData = new List<TelemetryGridData>();
        
        if (response?.Result?.Properties == null || response.Result.Timestamps == null)
        {
            return gridData;
        }
        
        // Filter properties based on selection if needed
        var properties = TelemetryDataTable.SelectedProperties.Any() 
            ? response.Result.Properties.Where(p => TelemetryDataTable.SelectedProperties.Contains(p.Name))
            : response.Result.Properties;
        
        for (int i = 0; i < response.Result.Timestamps.Count; i++)
        {
            var dynamicProps = new Dictionary<string, object>();
            
            foreach (var prop in properties)
            {
                // A values list shorter than the timestamps list leaves later rows without that
                // key rather than holding a placeholder.
                if (prop.Values != null && i < prop.Values.Count)
                {
                    dynamicProps[prop.Name] = prop.Values[i];
                }
            }
            
            gridData.Add(new TelemetryGridData
            {
                Timestamp = response.Result.Timestamps[i],
                DynamicProperties = dynamicProps
            });
        }
        
        return gridData;
    }
    
    /// <summary>
    /// Replaces all rows and headers with the new data.
    /// </summary>
    public void UpdateTelemetryGridData(IEnumerable<TelemetryGridData> newData)
    {
        TelemetryGridData.Clear();
        DynamicHeaders.Clear(); // Clear headers before repopulating

        // Headers are the union of keys across all rows. For rows {A:1} and {B:2}, the headers are
        // [A, B].
        var headers = newData.SelectMany(item => item.DynamicProperties.Keys).Distinct().ToList();
        foreach (var header in headers)
        {
            DynamicHeaders.Add(header);
        }

        // Create a new list with properly constructed DynamicPropertyList
        foreach (var item in newData)
        {
            // Each row gets a value for every header, so all rows share the same columns. A
            // missing key or a null value shows " - ", which makes the first row above read A="1",
            // B=" - ".
            var convertedItem = new TelemetryGridData
            {
                Timestamp = item.Timestamp,
                DynamicProperties = item.DynamicProperties,
                // Generate a list of DynamicProperty instances based on available headers
                DynamicPropertyList = headers.Select(key => new DynamicProperty
                {
                    Key = key,
                    Value = item.DynamicProperties.ContainsKey(key) 
                            ? item.DynamicProperties[key]?.ToString() ?? " - "
                            : " - "
                }).ToList()
            };
            
            Console.WriteLine($"convertedItem={convertedItem.Timestamp}, {convertedItem.DynamicPropertyList}");
            TelemetryGridData.Add(convertedItem);
        }
        
        // The collections already raised their own change events; these notifications also cover
        // HasData, which changes only through this call.
        OnPropertyChanged(nameof(TelemetryGridData));
        OnPropertyChanged(nameof(DynamicHeaders)); // Notify UI of new headers
        OnPropertyChanged(nameof(HasData)); // Notify UI when data state changes
    }


    private void OnChartMenuClicked(object sender, EventArgs e)
    {
        // Opens the chart menu for the same device and tells it which page it came from.
        Navigation.PushAsync(new ChartMenuModal(Device, SourcePage.TelemetryDataGrid));
    }
    
    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// Raises this class's own PropertyChanged event, which the bindings set up above listen to.
    /// </summary>
    protected virtual void OnPropertyChanged(string propertyName)
    {
        Console.WriteLine("PropertyChanged: " + propertyName);
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
