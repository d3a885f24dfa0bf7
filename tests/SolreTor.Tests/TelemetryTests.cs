using System.Collections.ObjectModel;
using Microsoft.Maui.Storage;
using SolreTor.Host;
using SolreTor.Model;
using SolreTor.Server;
using SolreTor.Services;
using SolreTor.View.Controls;
using SolreTor.View.Models;

namespace SolreTor.Tests;

public class TelemetryTests
{
    const string DeviceName = "SLT-100001";

    static async Task<HeadlessHost> StartLoggedInAsync(BackendServer server)
    {
        Preferences.Set("ChartSettingsData", "{}"); // ChartMenuModal keeps what it last read: let it read none
        var host = await HeadlessHost.StartAsync(server.Url);
        await host.RunAsync(async () =>
        {
            await App.RestService.FindTenantAsync("Default");
            var auth = await App.RestService.LoginUser("admin", "123qwe");
            Preferences.Set("accessToken", auth.Result.AccessToken);
        });
        return host;
    }

    static async Task<T> ShowAsync<T>(HeadlessHost host, Func<T> create) where T : ContentView
    {
        var view = await host.RunAsync(create);
        await host.RunAsync(() => Application.Current.MainPage.Navigation.PushAsync(new ContentPage { Content = view }));
        return view;
    }

    /// <summary>Opens the chart menu the way a user does: the control's "Chart Menu" button.</summary>
    static async Task<ChartMenuModal> OpenMenuAsync(HeadlessHost host)
    {
        await host.TapAsync("Chart Menu");
        var menu = await host.WaitForPageAsync<ChartMenuModal>();
        await host.WaitUntilAsync(() => menu.TelemetryItems.Count > 0);
        return menu;
    }

    static DeviceListModel Device => new DeviceListModel { DeviceName = DeviceName };

    [Fact]
    public async Task ApplyWithNoPropertyTickedIsRefused()
    {
        await using var server = await BackendServer.StartAsync();
        using var host = await StartLoggedInAsync(server);
        await ShowAsync(host, () => new TelemetryChartView { Device = Device });
        await OpenMenuAsync(host);

        await host.TapAsync("Apply");

        await host.WaitUntilAsync(() => host.Alerts.Contains("Validation Error | Please fill in all required fields before submitting. | OK"));
        Assert.IsType<ChartMenuModal>(host.CurrentPage);
    }

    [Fact]
    public async Task RealTimeApplySubscribesAndPushedReadingsReachTheChartService()
    {
        await using var server = await BackendServer.StartAsync();
        using var host = await StartLoggedInAsync(server);
        await ShowAsync(host, () => new TelemetryChartView { Device = Device });
        await OpenMenuAsync(host);
        TelemetryDataService.LatestTelemetryData = null;

        await host.TapAsync("Real-Time");
        await host.TickAsync("PropertiesCollectionView", "ph");
        await host.TapAsync("Apply");

        await host.WaitUntilAsync(() => host.Alerts.Any(a => a.StartsWith("Success | Real-time connection established!")));
        await host.WaitUntilAsync(() => TelemetryDataService.LatestTelemetryData != null);
        var property = Assert.Single(TelemetryDataService.LatestTelemetryData.Result.Properties);
        Assert.Equal("ph", property.Name);
        Assert.Equal(new double?[] { 7.15, 7.08, 7.12 }, property.Values);
    }

    [Fact]
    public async Task ChartDrawsLineAreaAndBarChartsFromItsData()
    {
        using var host = await HeadlessHost.StartAsync();
        var chart = await ShowAsync(host, () => new TelemetryChartView());
        var container = chart.FindByName<Grid>("ChartContainer");
        var start = new DateTime(2026, 1, 1, 12, 0, 0);
        await host.RunAsync(() => container.Layout(new Rect(0, 0, 600, 420)));
        await host.RunAsync(() => chart.UpdateData(new ObservableCollection<TelemetryDataPoint>(
            new[] { 3.0, 9.0, 6.0 }.Select((v, i) => new TelemetryDataPoint { PropertyName = "temperature", Timestamp = start.AddMinutes(i), Value = v }))));
        int Dots() => container.Children.OfType<BoxView>().Count(b => b.WidthRequest == 6 && b.HeightRequest == 6);

        Assert.Equal(3, Dots());

        await host.TapAsync("Area Chart");
        Assert.Contains(container.Children, c => c is GraphicsView);

        await host.TapAsync("Bar Chart");
        Assert.Equal(0, Dots());
        Assert.Equal(3, container.Children.OfType<BoxView>().Count(b => b.CornerRadius == new CornerRadius(2)));
    }

    [Fact]
    public async Task LocationViewShowsTheSitesTitleAndSwitchesMapTypes()
    {
        await using var server = await BackendServer.StartAsync();
        using var host = await StartLoggedInAsync(server);
        var view = await ShowAsync(host, () => new GpsLocationView());
        var location = await App.RestService.GetLocationDataAsync(1);

        await host.RunAsync(() => view.UpdateLocationData(location.SiteLocationDetails));
        Assert.Contains("North Plant", host.Texts());
        Assert.Contains("Pump house 2", host.Texts());

        await host.TapAsync("Satellite");
        var map = view.FindByName<WebView>("LocationMap");
        Assert.Contains("updateMapType('satellite')", ((HtmlWebViewSource)map.Source).Html);
        Assert.Equal(Colors.White, view.FindByName<Button>("SatelliteButton").TextColor);
    }

    [Fact]
    public async Task ViewModelFillsReadingTilesWithTheAggregateAndTheDevicesUnits()
    {
        await using var server = await BackendServer.StartAsync();
        using var host = await StartLoggedInAsync(server);
        Preferences.Set("DeviceId", 1L);
        var vm = await host.RunAsync(() => new DeviceDashboardViewModel());
        await host.RunAsync(() => vm.LoadTelemetryData(DeviceName));
        var readings = new TelemetryResponse
        {
            Result = new TelemetryResult
            {
                Properties = new List<TelemetryProperty>
                {
                    new TelemetryProperty { Name = "temperature", Values = new List<double?> { 20.5, null, 21.5 } },
                    new TelemetryProperty { Name = "ph", Values = new List<double?> { 7.2 } }
                }
            }
        };

        foreach (var (aggregation, temperature) in new[] { ("AVG", "21.00"), ("MAX", "21.50"), ("MIN", "20.50") })
        {
            vm.SelectedAggregation = aggregation;
            await host.RunAsync(() => vm.ProcessTelemetryData(readings));
            Assert.Equal(new[] { ("temperature", temperature, "°C"), ("ph", "7.20", "pH") }, vm.TelemetryItems.Select(t => (t.Name, t.Value, t.Unit)));
        }
    }
}
