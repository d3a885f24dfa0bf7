/*
 * Holds the data types behind the chart menu modal. ChartSettings is a plain record whose defaults
 * describe a five-minute average view, SavedChartSettings keeps settings by string key, and
 * TelemetryItemModel notifies bound views when its name or selection changes.
 */
using System;
using System.Collections.Generic;

using Newtonsoft.Json;
using System.Net.Http;
using System.Numerics;
using static System.Collections.Specialized.BitVector32;
using System.Reflection.Emit;
using System.Runtime.Intrinsics.Arm;
using System.Reflection.Metadata;

using Microsoft.AspNetCore.SignalR.Client;

namespace SolreTor.View.Controls;

public partial class ChartMenuModal : ContentPage
{
    public class ChartSettings
    {
        public string Range { get; set; } = "Last 5 minutes";
        public string Aggregation { get; set; } = "AVG";
        public string Interval { get; set; } = "1m";
        public string TelemetryType { get; set; } = "Telemetry";

        /// <summary>
        /// Starts as an empty list, so callers can add property names without a null check.
        /// </summary>
        public List<string> SelectedProperties { get; set; } = new List<string>();
    }

    /// <summary>
    /// Static, so every ChartMenuModal instance shares one dictionary for the life of the process.
    /// </summary>
    private static Dictionary<string, ChartSettings> SavedChartSettings = new Dictionary<string, ChartSettings>();

    public class TelemetryItemModel : BindableObject
    {
        private string _name;
        private bool _isSelected;

        public string Name
        {
            get => _name;
            set
            {
                _name = value;
                OnPropertyChanged(nameof(Name));
            }
        }

        public bool IsSelected
        {
            get => _isSelected;
            set
            {
                // The change notice fires on every set, even when the value is unchanged.
                _isSelected = value;
                OnPropertyChanged(nameof(IsSelected));
            }
        }
    }
}
