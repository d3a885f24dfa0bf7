using System.Reflection;
using Microsoft.Maui.Storage;
using SolreTor.Host;
using SolreTor.Server;
using SolreTor.View;
using SolreTor.View.Controls;

namespace SolreTor.Tests;

public class DeviceDashboardTests
{
    private const string TemperatureTile = "21.13 °C temperature"; // AVG of the last 5 minutes

    /// <summary>Logs in, chooses the device in DeviceList and opens its dashboard from MainPage.</summary>
    private static async Task<HeadlessHost> LogInAndOpenDashboardAsync(BackendServer server, string savedChartSettings = null)
    {
        Preferences.Clear();
        if (savedChartSettings != null)
            Preferences.Set("ChartSettingsData", savedChartSettings);
        var host = await HeadlessHost.StartAsync(server.Url);
        await host.RunAsync(() => host.CurrentPage.Navigation.PushAsync(new LoginPage()));
        await host.WaitForPageAsync<LoginPage>();
        await LoginTests.LogInAsync(host, "123qwe");
        await host.WaitForPageAsync<MainPage>();
        await host.TapAsync("Devices");
        await host.WaitForPageAsync<DeviceList>();
        await host.WaitUntilAsync(() => host.Texts().Contains("(1/2)"));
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
        await host.WaitUntilAsync(() => host.Texts().Contains("WiFi") && host.Texts().Contains("North Plant")
            && Field<CarouselView>(page, "ImageCarousel").ItemsSource.Cast<object>().Any() && Field<LoadingOverlay>(page, "MyOverlay").InputTransparent);
    }

    private static T Field<T>(Page page, string name) =>
        (T)typeof(DeviceDashboard).GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(page);

    private static Task TapArrowAsync(HeadlessHost host, string image) => host.RunAsync(() =>
        ((IButtonController)host.CurrentPage.GetVisualTreeDescendants().OfType<ImageButton>()
            .First(b => ((FileImageSource)b.Source).File == image)).SendClicked());

    [Fact]
    public async Task ShowsTheDeviceNameReadingTilesAndConnectionType()
    {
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

        for (var i = 0; i < 3; i++)
            await TapArrowAsync(host, "arrow_next.png");
        Assert.Equal(2, carousel.Position);
        await TapArrowAsync(host, "arrow_back.png");
        Assert.Equal(1, carousel.Position);
    }

    [Fact]
    public async Task ChartMenuAppliesRangeAndAggregationAndKeepsThemForTheNextVisit()
    {
        await using var server = await BackendServer.StartAsync();
        using var host = await LogInAndOpenDashboardAsync(server);

        await host.TapAsync("Chart Menu");
        await host.PickAsync("RangePicker", "Last 1 hour");
        await host.PickAsync("AggregationPicker", "MIN");
        await host.TapAsync("Apply");
        await host.WaitUntilAsync(() => host.Texts().Contains("19.60 °C temperature"));

        await host.BackAsync();
        await OpenDashboardAsync(host);
        Assert.Contains("19.60 °C temperature", host.Texts());
        await host.TapAsync("Chart Menu");
        Assert.Contains("Last 1 hour", host.Texts());
        Assert.Contains("MIN", host.Texts());
    }

    [Fact]
    public async Task ChartAndGridShowTheHistoryForTheSavedChartMenuSettings()
    {
        await using var server = await BackendServer.StartAsync();
        using var host = await LogInAndOpenDashboardAsync(server,
            """{"SLT-100001":{"Range":"Last 1 Hours","Aggregation":"AVG","Interval":"1m","TelemetryType":"Telemetry","SelectedProperties":["ph"]}}""");
        var chart = Field<TelemetryChartView>(host.CurrentPage, "TelemetryChart");
        var grid = Field<TelemetryDataGrid>(host.CurrentPage, "TelemetryGrid");

        await host.WaitUntilAsync(() => chart.TelemetryData.Count == 5 && grid.TelemetryGridData.Count == 5);
        Assert.All(chart.TelemetryData, p => Assert.Equal("ph", p.PropertyName));
        Assert.Equal(new[] { "ph" }, grid.DynamicHeaders);
        Preferences.Set("ChartSettingsData", "{}"); // ChartMenuModal keeps what it last read; let it read none
        ChartMenuModal.HasSavedSettings("SLT-100001");
    }

    [Fact]
    public async Task ImageCarouselShowsTheDeviceImageFile()
    {
        await using var server = await BackendServer.StartAsync();
        using var host = await LogInAndOpenDashboardAsync(server);
        var carousel = Field<CarouselView>(host.CurrentPage, "ImageCarousel");

        var image = await host.RunAsync(() =>
        {
            var view = (Image)carousel.ItemTemplate.CreateContent();
            view.BindingContext = carousel.ItemsSource.Cast<object>().Single();
            return view;
        });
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
        Preferences.Clear();
        using var host = await HeadlessHost.StartAsync();

        await host.TapAsync("Dashboard");
        await host.WaitUntilAsync(() => host.Alerts.Contains("Dashboard | Choose a device in the device list first. | OK"));
        Assert.True(host.CurrentPage is MainPage, host.Describe(host.CurrentPage));
    }
}
