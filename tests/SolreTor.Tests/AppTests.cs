using Microsoft.Maui.Storage;
using SolreTor.Host;
using CommunityToolkit.Maui.Views;
using SolreTor.View;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SolreTor.Tests;

public class AppTests
{
    [Fact]
    public async Task StartsOnMainPage()
    {
        using var host = await HeadlessHost.StartAsync();
        Assert.IsType<MainPage>(host.CurrentPage);
        Assert.Contains("Firmware info", host.Texts());
    }

    [Fact]
    public async Task FirmwareInfoShowsTheStoredTextOrItsDefault()
    {
        Preferences.Remove("firmwareinfo");
        using var host = await HeadlessHost.StartAsync();
        await host.TapAsync("Firmware info");
        await host.WaitForPageAsync<FirmwareInfo>();
        Assert.Contains("No firmware info available", host.Texts());

        await host.BackAsync();
        Preferences.Set("firmwareinfo", "PCB2V6 v1.4.2");
        await host.TapAsync("Firmware info");
        await host.WaitForPageAsync<FirmwareInfo>();
        Assert.Contains("PCB2V6 v1.4.2", host.Texts());
    }

    [Fact]
    public async Task CustomPopupShowsTitleAndMessageAndClosesOnOk()
    {
        using var host = await HeadlessHost.StartAsync();
        var closed = host.RunAsync(() => Application.Current.MainPage.ShowPopupAsync(new CustomPopup("Saved", false)));
        await host.WaitUntilAsync(() => host.CurrentPage is ContentPage { Content: CustomPopup });
        Assert.Equal(new[] { "Info", "Saved", "OK" }, host.Texts());

        await host.TapAsync("OK");
        await closed;
        Assert.IsType<MainPage>(host.CurrentPage);
    }
}
