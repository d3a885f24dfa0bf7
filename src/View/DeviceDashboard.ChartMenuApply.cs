using System;
using System.Linq;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Maui.Storage;
using Microsoft.AppCenter.Analytics;
using SolreTor.View;
using Microsoft.AspNetCore.SignalR.Client;
using CommunityToolkit.Maui.Extensions;

namespace SolreTor.View
{
    public partial class DeviceDashboard : ContentPage
    {
        /// <summary>
        /// Async void because it is a UI event handler; an exception thrown by LoadChartData is not
        /// observed by any caller. The popup stays open until the load completes, and stays visible
        /// if the load throws.
        /// </summary>
        private async void OnChartMenuApplyClicked(object sender, EventArgs e)
        {
            // Read selected settings from pickers
            // A missing picker or no selection falls back to "Last 5 minutes" and "AVG", so both
            // the save and the load always get non-null strings.
            var savedRange = RangePicker?.SelectedItem?.ToString() ?? "Last 5 minutes";
            var savedAgg = AggregationPicker?.SelectedItem?.ToString() ?? "AVG";
            // Save settings before loading new data
            SaveChartSettings(savedRange, savedAgg);
            // Load chart data immediately with selected settings
            await LoadChartData(savedRange, savedAgg, false);
            // Hide popup
            ChartMenuPopup.IsVisible = false;
        }
    }
}
