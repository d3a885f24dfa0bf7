/*
 * Drives the device dashboard through a headless app host against a locally started backend, and
 * checks visible texts, alerts and private view fields. Each test logs in, picks SLT-100001 in the
 * device list and opens its dashboard through LogInAndOpenDashboardAsync, which clears preferences
 * first so nothing from an earlier test carries over. OpenDashboardAsync returns only after the
 * page's loads have finished, so assertions never meet a half-filled page. Field reads
 * DeviceDashboard's non-public instance fields by reflection to reach the carousels, the chart and
 * the grid. The chart menu tests depend on per-device settings kept in preferences, which must
 * survive going back and opening the dashboard again.
 */
using System.Reflection;
using Microsoft.Maui.Storage;
using SolreTor.Host;
using SolreTor.Server;
using SolreTor.Services;
using SolreTor.View;
using SolreTor.View.Controls;

namespace SolreTor.Tests;

public class DeviceDashboardTests
{
    /// <summary>
    /// The text the temperature tile shows with no chart settings saved; applying MIN over the last
    /// hour changes it to 19.60 °C.
    /// </summary>
    private const string TemperatureTile = "21.13 °C temperature"; // AVG of the last 5 minutes

    /// <summary>Logs in, chooses the device in DeviceList and opens its dashboard from MainPage.</summary>
    private static async Task<HeadlessHost> LogInAndOpenDashboardAsync(BackendServer server)
    {
        // Removes any token, chosen device and saved chart settings left behind by earlier tests.
        Preferences.Clear();
        Preferences.Set("ChartSettingsData", "{}"); // ChartMenuModal keeps what it last read: let it read none
        var host = await HeadlessHost.StartAsync(server.Url);
        // The host starts on a page of its own, so LoginPage is pushed explicitly, on the UI
        // thread through RunAsync.
        await host.RunAsync(() => host.CurrentPage.Navigation.PushAsync(new LoginPage()));
        await host.WaitForPageAsync<LoginPage>();
        await LoginTests.LogInAsync(host, "123qwe");
        await host.WaitForPageAsync<MainPage>();
        await host.TapAsync("Devices");
        await host.WaitForPageAsync<DeviceList>();
        // The "(1/2)" text shows that the list has loaded, and only then can SLT-100001 be picked
        // from the "lv" control.
        await host.WaitUntilAsync(() => host.Texts().Contains("(1/2)"));
        // Picking the device returns to MainPage; without a chosen device the Dashboard button
        // only shows an alert, as the last test checks.
        await host.PickAsync("lv", "SLT-100001");
        await host.WaitForPageAsync<MainPage>();
        await OpenDashboardAsync(host);
        return host;
    }

    /// <summary>Taps Dashboard and waits until the page's loads are done, so none runs on into the next test.</summary>
    private static async Task OpenDashboardAsync(HeadlessHost host)
    {
        await host.TapAsync("Dashboard");
        var page = await host.WaitForPageAsync<DeviceDashboard>();
        // Each condition comes from a separate load: the connection type, the location card, the
        // image list and the loading overlay, which becomes input-transparent once loading ends.
        await host.WaitUntilAsync(() => host.Texts().Contains("WiFi") && host.Texts().Contains("North Plant")
            && Field<CarouselView>(page, "ImageCarousel").ItemsSource.Cast<object>().Any() && Field<LoadingOverlay>(page, "MyOverlay").InputTransparent);
    }

    /// <summary>
    /// Looks the field up by name, so renaming it makes GetField return null and the GetValue call
    /// then throws a NullReferenceException.
    /// </summary>
    private static T Field<T>(Page page, string name) =>
        (T)typeof(DeviceDashboard).GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(page);

    /// <summary>Taps a "Chart Menu" button of the chart or the grid and waits for the menu's properties.</summary>
    private static async Task<ChartMenuModal> OpenChartMenuAsync(HeadlessHost host, string button)
    {
        await host.TapAsync(button);
        var menu = await host.WaitForPageAsync<ChartMenuModal>();
        // The menu's TelemetryItems fill after the modal appears, so ticking or asserting any
        // earlier would see an empty list.
        await host.WaitUntilAsync(() => menu.TelemetryItems.Count > 0);
        return menu;
    }

    [Fact]
    public async Task ShowsTheDeviceNameReadingTilesAndConnectionType()
    {
        // Every test starts its own backend and host, and the using declarations dispose the host
        // first and then the server.
        await using var server = await BackendServer.StartAsync();
        using var host = await LogInAndOpenDashboardAsync(server);

        Assert.Contains("SLT-100001", host.Texts());
        Assert.Contains(TemperatureTile, host.Texts());
        Assert.Contains("WiFi", host.Texts());
    }

    [Fact]
    public async Task ArrowsMoveThroughTheTilesAndStopAtTheEnds()
    {
        await using var server = await BackendServer.StartAsync();
        using var host = await LogInAndOpenDashboardAsync(server);
        var carousel = Field<CarouselView>(host.CurrentPage, "TelemetryCarousel");

        // From position 0 the taps reach 1 and then 2, and the third leaves the carousel at 2, so
        // the next arrow stops at the last of the three tiles.
        for (var i = 0; i < 3; i++)
            await host.TapAsync("arrow_next.png");
        Assert.Equal(2, carousel.Position);
        // A single back tap from the end moves to position 1, so the back arrow is not blocked
        // there.
        await host.TapAsync("arrow_back.png");
        Assert.Equal(1, carousel.Position);
    }

    [Fact]
    public async Task ChartMenuAppliesRangeAndAggregationAndKeepsThemForTheNextVisit()
    {
        await using var server = await BackendServer.StartAsync();
        using var host = await LogInAndOpenDashboardAsync(server);

        // The plain "Chart Menu" button; after Apply, MIN over the last hour turns the temperature
        // tile into 19.60 °C.
        await host.TapAsync("Chart Menu");
        await host.PickAsync("RangePicker", "Last 1 hour");
        await host.PickAsync("AggregationPicker", "MIN");
        await host.TapAsync("Apply");
        await host.WaitUntilAsync(() => host.Texts().Contains("19.60 °C temperature"));

        // Going back and reopening builds a new page, which must read the choice from preferences:
        // the tile keeps the MIN value and the menu's pickers show the saved range and
        // aggregation.
        await host.BackAsync();
        await OpenDashboardAsync(host);
        Assert.Contains("19.60 °C temperature", host.Texts());
        await host.TapAsync("Chart Menu");
        Assert.Contains("Last 1 hour", host.Texts());
        Assert.Contains("MIN", host.Texts());
    }

    [Fact]
    public async Task ChartMenusOfTheChartAndTheGridApplyTheTickedPropertiesAndTheNextVisitKeepsThem()
    {
        await using var server = await BackendServer.StartAsync();
        using var host = await LogInAndOpenDashboardAsync(server);
        // The chart is read from this page instance; after the revisit it is read again from the
        // new page.
        var chart = Field<TelemetryChartView>(host.CurrentPage, "TelemetryChart");

        // "#2" is treated as the chart's menu button and "#3" as the grid's, because the checks
        // that follow look first at the chart and then at the grid.
        var menu = await OpenChartMenuAsync(host, "Chart Menu #2");
        Assert.Equal(new[] { "temperature", "ph", "tank_level" }, menu.TelemetryItems.Select(i => i.Name));
        // This picker's item reads "Last 1 Hours", unlike the first menu's "Last 1 hour"; the text
        // must match the item exactly.
        await host.PickAsync("RangePicker", "Last 1 Hours");
        await host.TapAsync("MAX");
        await host.TickAsync("PropertiesCollectionView", "ph");
        await host.TapAsync("Apply");
        // The chart may keep its earlier temperature points until the fetch ends, so the wait also
        // requires every point to be ph.
        await host.WaitUntilAsync(() => host.Alerts.Contains("Success | Data fetched successfully! | OK") && chart.TelemetryData.Count > 0 && chart.TelemetryData.All(p => p.PropertyName == "ph"));
        Assert.Equal(new[] { 7.31, 7.2, 7.15 }, chart.TelemetryData.Select(p => p.Value));
        var saved = ChartMenuModal.GetSavedSettings("SLT-100001");
        // The test chooses no interval, so "10m" is the value the menu stores along with this
        // range and aggregation.
        Assert.Equal(("Last 1 Hours", "MAX", "10m"), (saved.Range, saved.Aggregation, saved.Interval));
        Assert.Equal(new[] { "ph" }, saved.SelectedProperties);

        await host.BackAsync();
        await OpenDashboardAsync(host);
        chart = Field<TelemetryChartView>(host.CurrentPage, "TelemetryChart");
        var grid = Field<TelemetryDataGrid>(host.CurrentPage, "TelemetryGrid");
        // On the new page both the chart and the grid fill asynchronously from the saved settings.
        await host.WaitUntilAsync(() => chart.TelemetryData.Count > 0 && grid.TelemetryGridData.Count > 0);
        Assert.All(chart.TelemetryData, p => Assert.Equal("ph", p.PropertyName));
        Assert.Equal(new[] { "ph" }, grid.DynamicHeaders);

        menu = await OpenChartMenuAsync(host, "Chart Menu #3");
        // The grid's menu opens with only ph ticked, so it reads the same saved selection that the
        // chart's menu wrote.
        Assert.Equal(new[] { "ph" }, menu.TelemetryItems.Where(i => i.IsSelected).Select(i => i.Name));
        await host.PickAsync("RangePicker", "Last 10 minutes");
        await host.TickAsync("PropertiesCollectionView", "temperature");
        await host.TapAsync("Apply");
        await host.WaitUntilAsync(() => grid.DynamicHeaders.Count == 2);
        // Temperature was ticked last but comes first, so the header order follows the property
        // list and not the order of ticking.
        Assert.Equal(new[] { "temperature", "ph" }, grid.DynamicHeaders);
        // The first row's cells, in the same order as the headers.
        Assert.Equal(new[] { "20.9", "7.15" }, grid.TelemetryGridData[0].DynamicPropertyList.Select(c => c.Value));
    }

    [Fact]
    public async Task LeftDashboardTakesNoMoreTelemetryUpdates()
    {
        await using var server = await BackendServer.StartAsync();
        using var host = await LogInAndOpenDashboardAsync(server);
        var chart = Field<TelemetryChartView>(host.CurrentPage, "TelemetryChart");
        await host.BackAsync();
        await host.WaitForPageAsync<MainPage>();
        // The reference is kept so that Assert.Same can later show the chart's collection was
        // never replaced.
        var shown = chart.TelemetryData;

        // Pushes the latest telemetry through the service again, on the UI thread; a page that
        // still listened would swap in new data.
        await host.RunAsync(() => TelemetryDataService.UpdateData(TelemetryDataService.LatestTelemetryData));

        Assert.Same(shown, chart.TelemetryData);
    }

    [Fact]
    public async Task ImageCarouselShowsTheDeviceImageFile()
    {
        await using var server = await BackendServer.StartAsync();
        using var host = await LogInAndOpenDashboardAsync(server);
        var carousel = Field<CarouselView>(host.CurrentPage, "ImageCarousel");

        var image = await host.RunAsync(() =>
        {
            // Builds one item view from the carousel's template, bound to its single image item,
            // as the carousel itself would.
            var view = (Image)carousel.ItemTemplate.CreateContent();
            view.BindingContext = carousel.ItemsSource.Cast<object>().Single();
            return view;
        });
        // The image source is built from a stream.
        Assert.IsType<StreamImageSource>(image.Source);
    }

    [Fact]
    public async Task LocationCardShowsTheSiteTitle()
    {
        await using var server = await BackendServer.StartAsync();
        using var host = await LogInAndOpenDashboardAsync(server);

        Assert.Contains("North Plant", host.Texts());
    }

    [Fact]
    public async Task BluetoothActionCardOpensBleTurnOnActionForTheDevice()
    {
        await using var server = await BackendServer.StartAsync();
        using var host = await LogInAndOpenDashboardAsync(server);

        await host.TapAsync("Bluetooth Action");
        await host.WaitForPageAsync<BleTurnOnAction>();
        Assert.Contains("SLT-100001", host.Texts());
    }

    [Fact]
    public async Task DashboardButtonAsksToChooseADeviceWhenNoneIsStored()
    {
        // With preferences cleared no device is stored, and the host starts without a backend URL.
        Preferences.Clear();
        using var host = await HeadlessHost.StartAsync();

        await host.TapAsync("Dashboard");
        await host.WaitUntilAsync(() => host.Alerts.Contains("Dashboard | Choose a device in the device list first. | OK"));
        // Describe supplies the failure message, naming whichever page is shown instead.
        Assert.True(host.CurrentPage is MainPage, host.Describe(host.CurrentPage));
    }
}
