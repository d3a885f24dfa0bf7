/*
 * UI tests that drive the app's views in a headless host, most of them against a local test
 * backend. A typical test starts the server, starts a host and logs in through StartLoggedInAsync,
 * pushes a view with ShowAsync, and then works it by tapping visible text and waiting on
 * conditions. Preferences and TelemetryDataService.LatestTelemetryData are static and outlive a
 * single test. So each test resets what it later waits on before it acts, which keeps an earlier
 * run from satisfying the check.
 */
using System.Collections.ObjectModel;
using Microsoft.Maui.Storage;
using SolreTor.Host;
using SolreTor.Model;
using SolreTor.Pages;
using SolreTor.Server;
using SolreTor.Services;
using SolreTor.View.Controls;
using SolreTor.View.Models;

namespace SolreTor.Tests;

public class TelemetryTests
{
    /// <summary>
    /// The same name labels the device handed to the views and is the key that GetSavedSettings
    /// reads back.
    /// </summary>
    const string DeviceName = "SLT-100001";

    /// <summary>
    /// Looks up the tenant, logs in and stores the returned token under "accessToken", all inside
    /// the host. Every test that reaches the backend calls this first.
    /// </summary>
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

    /// <summary>
    /// The view is built inside the host, then wrapped in a ContentPage and pushed onto the main
    /// page's navigation so that host taps and text lookups can find it. The instance is returned
    /// for direct inspection.
    /// </summary>
    static async Task<T> ShowAsync<T>(HeadlessHost host, Func<T> create) where T : ContentView
    {
        var view = await host.RunAsync(create);
        await host.RunAsync(() => Application.Current.MainPage.Navigation.PushAsync(new ContentPage { Content = view }));
        return view;
    }

    /// <summary>Opens the chart menu the way a user does: the control's "Chart Menu" button.</summary>
    static async Task<ChartMenuModal> OpenMenuAsync(HeadlessHost host)
    {
        // Ticking a property only works once the menu has loaded its telemetry items, so this
        // waits for a non-empty list before returning.
        await host.TapAsync("Chart Menu");
        var menu = await host.WaitForPageAsync<ChartMenuModal>();
        await host.WaitUntilAsync(() => menu.TelemetryItems.Count > 0);
        return menu;
    }

    /// <summary>
    /// Each read builds a new model, so no test sees another test's changes to it.
    /// </summary>
    static DeviceListModel Device => new DeviceListModel { DeviceName = DeviceName };

    [Fact]
    public async Task ApplyWithNoPropertyTickedIsRefused()
    {
        await using var server = await BackendServer.StartAsync();
        using var host = await StartLoggedInAsync(server);
        await ShowAsync(host, () => new TelemetryChartView { Device = Device });
        await OpenMenuAsync(host);

        await host.TapAsync("Apply");

        // The alert is matched as title, message and button joined by " | ". The menu staying the
        // current page shows that Apply did not close it.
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
        // Cleared so the wait below succeeds only on data that arrives after this Apply.
        TelemetryDataService.LatestTelemetryData = null;

        await host.TapAsync("Real-Time");
        await host.TickAsync("PropertiesCollectionView", "ph");
        await host.TapAsync("Apply");

        await host.WaitUntilAsync(() => host.Alerts.Any(a => a.StartsWith("Success | Real-time connection established!")));
        await host.WaitUntilAsync(() => TelemetryDataService.LatestTelemetryData != null);
        var property = Assert.Single(TelemetryDataService.LatestTelemetryData.Result.Properties);
        Assert.Equal("ph", property.Name);
        // Only "ph" was ticked, so exactly one property is expected, with the pushed values in
        // their original order.
        Assert.Equal(new double?[] { 7.15, 7.08, 7.12 }, property.Values);
    }

    [Fact]
    public async Task ChartDrawsLineAreaAndBarChartsFromItsDataEvenFlatOrAtOneTimestamp()
    {
        // No backend is started here: the chart is fed directly through UpdateData.
        using var host = await HeadlessHost.StartAsync();
        var chart = await ShowAsync(host, () => new TelemetryChartView());
        var container = chart.FindByName<Grid>("ChartContainer");
        var start = new DateTime(2026, 1, 1, 12, 0, 0);
        // The container is given an explicit 600 by 420 size so the chart has real bounds to draw
        // into.
        await host.RunAsync(() => container.Layout(new Rect(0, 0, 600, 420)));
        // Values become "temperature" points one minute apart starting at start. For example,
        // Show(3, 9, 6) gives timestamps 12:00, 12:01 and 12:02.
        Task Show(params double[] values) => host.RunAsync(() => chart.UpdateData(new ObservableCollection<TelemetryDataPoint>(
            values.Select((v, i) => new TelemetryDataPoint { PropertyName = "temperature", Timestamp = start.AddMinutes(i), Value = v }))));
        // Line-chart point markers are the 6 by 6 BoxViews.
        int Dots() => container.Children.OfType<BoxView>().Count(b => b.WidthRequest == 6 && b.HeightRequest == 6);
        // Takes the bottom edge of each BoxView plus every point held by an area drawable, so one
        // finiteness check covers all three chart types.
        IEnumerable<Point> Drawn() => container.Children.OfType<BoxView>().Select(b => new Point(b.TranslationX, b.TranslationY + b.HeightRequest))
            .Concat(container.Children.OfType<GraphicsView>().SelectMany(g => ((AreaDrawable)g.Drawable).Points));

        await Show(3.0, 9.0, 6.0);
        Assert.Equal(3, Dots());
        Assert.Equal(2, container.Children.OfType<BoxView>().Count(b => b.HeightRequest == 2 && b.AnchorX == 0)); // the last point's segment too

        await host.TapAsync("Area Chart");
        Assert.Contains(container.Children, c => c is GraphicsView);

        await host.TapAsync("Bar Chart");
        // After the switch to bars, no markers remain. The three rounded BoxViews are one bar per
        // value.
        Assert.Equal(0, Dots());
        Assert.Equal(3, container.Children.OfType<BoxView>().Count(b => b.CornerRadius == new CornerRadius(2)));

        foreach (var type in new[] { "Line Chart", "Area Chart", "Bar Chart" })
        {
            await host.TapAsync(type);
            foreach (var values in new[] { new[] { 0.0, 0.0 }, new[] { 3.0 } }) // all zero; a single timestamp
            {
                await Show(values);
                // Flat data has no spread in value and a single point has no spread in time. The
                // message names the chart type and point count so a failure shows which case
                // broke.
                Assert.All(Drawn(), p => Assert.True(double.IsFinite(p.X) && double.IsFinite(p.Y), $"{type}, {values.Length} point(s): {p}"));
            }
        }
        await host.TapAsync("Area Chart");
        await Show(0.0, 0.0);
        Assert.Contains(container.Children, c => c is GraphicsView); // two timestamps are neighbours, not a gap

        // An empty collection must leave no markers behind.
        await host.RunAsync(() => chart.UpdateData(new ObservableCollection<TelemetryDataPoint>()));
        Assert.Equal(0, Dots());
    }

    [Fact]
    public async Task OverlayShownWhileItFadesOutStaysOver()
    {
        using var host = await HeadlessHost.StartAsync();
        var overlay = await ShowAsync(host, () => new LoadingOverlay());
        // The overlay is shown first so that HideAsync has a visible overlay to fade out.
        await host.RunAsync(() => overlay.ShowAsync());

        await host.RunAsync(async () =>
        {
            // Show is called 50 ms into the fade. After the fade's task completes, the later
            // ShowAsync must still win: the grid stays visible and keeps blocking input.
            var hide = overlay.HideAsync();
            await Task.Delay(50);
            await overlay.ShowAsync();
            await hide;
        });

        Assert.True(overlay.FindByName<Grid>("OverlayGrid").IsVisible);
        Assert.False(overlay.InputTransparent);
    }

    [Fact]
    public async Task SixHourIntervalAndSumAggregationAreSentAndKeptForTheNextVisit()
    {
        await using var server = await BackendServer.StartAsync();
        using var host = await StartLoggedInAsync(server);
        await ShowAsync(host, () => new TelemetryChartView { Device = Device });
        await OpenMenuAsync(host);
        await host.TickAsync("PropertiesCollectionView", "ph");
        await host.TapAsync("6h");
        await host.TapAsync("SUM");

        // Clears the static result, applies, and waits both for fresh data and for the menu to
        // close, then checks the request shape and what was saved for the device.
        async Task ApplyAsync()
        {
            TelemetryDataService.LatestTelemetryData = null;
            await host.TapAsync("Apply");
            await host.WaitUntilAsync(() => TelemetryDataService.LatestTelemetryData != null && host.CurrentPage is not ChartMenuModal);
            Assert.Single(TelemetryDataService.LatestTelemetryData.Result.Timestamps); // one step of 360 minutes, not three of 1
            var saved = ChartMenuModal.GetSavedSettings(DeviceName);
            Assert.Equal(("6h", "SUM"), (saved.Interval, saved.Aggregation));
        }

        // The second Apply ticks nothing and picks no interval itself, so it passes only if the
        // reopened menu restored "6h" and "SUM" from the saved settings.
        await ApplyAsync();
        await OpenMenuAsync(host);
        await Task.Delay(300); // the menu puts the saved interval back 50 ms after it opens
        await ApplyAsync();
    }

    [Fact]
    public async Task LocationViewShowsTheSitesTitleAndSwitchesMapTypes()
    {
        await using var server = await BackendServer.StartAsync();
        using var host = await StartLoggedInAsync(server);
        var view = await ShowAsync(host, () => new GpsLocationView());
        // The location is fetched straight from the REST service and handed to the view, so the
        // view's drawing is tested apart from its own loading.
        var location = await App.RestService.GetLocationDataAsync(1);

        await host.RunAsync(() => view.UpdateLocationData(location.SiteLocationDetails));
        Assert.Contains("North Plant", host.Texts());
        Assert.Contains("Pump house 2", host.Texts());

        await host.TapAsync("Satellite");
        var map = view.FindByName<WebView>("LocationMap");
        // The selected map type is written into the page HTML as a script call, and the chosen
        // button's text turns white.
        Assert.Contains("updateMapType('satellite')", ((HtmlWebViewSource)map.Source).Html);
        Assert.Equal(Colors.White, view.FindByName<Button>("SatelliteButton").TextColor);

        // The subtitle contains a real newline to check how it is embedded in the generated
        // script.
        await host.RunAsync(() => view.UpdateLocationData(new LocationDetails { Title = "North Plant", SubTitle = "Pump house 2\nGate B", Location = location.SiteLocationDetails.Location }));
        Assert.Contains(@"<br>Pump house 2\nGate B')", ((HtmlWebViewSource)map.Source).Html); // the line break stays inside the script's string
    }

    [Fact]
    public async Task ViewModelFillsReadingTilesWithTheAggregateAndTheDevicesUnits()
    {
        await using var server = await BackendServer.StartAsync();
        using var host = await StartLoggedInAsync(server);
        // Stored as a long before the view model is built, since it is set ahead of the model's
        // constructor and load call.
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

        // Temperature has 20.5, null and 21.5. AVG over the two numbers is 21.00, which shows the
        // null is skipped, MAX is 21.50 and MIN is 20.50. The single ph reading stays 7.20 under
        // every aggregation. Values are formatted to two decimals and units come from the device.
        foreach (var (aggregation, temperature) in new[] { ("AVG", "21.00"), ("MAX", "21.50"), ("MIN", "20.50") })
        {
            vm.SelectedAggregation = aggregation;
            await host.RunAsync(() => vm.ProcessTelemetryData(readings));
            Assert.Equal(new[] { ("temperature", temperature, "°C"), ("ph", "7.20", "pH") }, vm.TelemetryItems.Select(t => (t.Name, t.Value, t.Unit)));
        }
    }
}
