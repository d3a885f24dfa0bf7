/*
 * Drives the app headlessly through its main page, the firmware info page, the custom popup and
 * the portal link, and calls the broadcast receiver directly to see which intents reach its two
 * static events. Parallel test runs are switched off for the whole assembly because these tests
 * and the other test classes change process-wide state: Preferences, environment variables, static
 * events and one shared Bluetooth adapter. Run side by side, one test would see another's values.
 */
using Microsoft.Maui.Storage;
using SolreTor.Host;
using CommunityToolkit.Maui.Views;
using SolreTor.View;
using Android.Content;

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
        // Preferences outlive a test in this process, so the key is removed first to make the
        // default text show whatever an earlier test stored.
        Preferences.Remove("firmwareinfo");
        using var host = await HeadlessHost.StartAsync();
        await host.TapAsync("Firmware info");
        await host.WaitForPageAsync<FirmwareInfo>();
        Assert.Contains("No firmware info available", host.Texts());

        // The page is left and opened again after the value is set, so the second check sees the
        // text read on that new opening.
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
        // The popup's task is kept, not awaited, so the test can look at and tap the open popup;
        // awaiting it after the tap checks that OK really closes it.
        var closed = host.RunAsync(() => Application.Current.MainPage.ShowPopupAsync(new CustomPopup("Saved", false)));
        await host.WaitUntilAsync(() => host.CurrentPage is ContentPage { Content: CustomPopup });
        // Assert.Equal checks both the texts and their order, so any extra or moved label on the
        // popup fails it.
        Assert.Equal(new[] { "Info", "Saved", "OK" }, host.Texts());

        await host.TapAsync("OK");
        await closed;
        Assert.IsType<MainPage>(host.CurrentPage);
    }

    [Fact]
    public async Task PortalOpensTheDashboardPageOnThePortalAddress()
    {
        using var host = await HeadlessHost.StartAsync();
        await host.TapAsync("Portal");
        var page = await host.WaitForPageAsync<Dashboard>();
        Assert.Equal("Dashboard", page.Title);
        var source = Assert.IsType<UrlWebViewSource>(page.FindByName<WebView>("WebViewer").Source);
        Assert.Equal("https://portal.example/app/main/device", source.Url);
    }

    [Fact]
    public void ReceiverRelaysTextAndRefreshBroadcastsOnly()
    {
        // Five intents go in and three events must come out. A text intent with the extra gives
        // its text. A text intent without it still raises OnUpdateText, with null. The UI intent
        // raises OnUpdateUI. The connectivity action and the null intent raise nothing.
        var received = new List<(string, string)>();
        EventHandler<string> onText = (_, text) => received.Add(("text", text));
        EventHandler onUI = (_, _) => received.Add(("ui", null));
        // The events are static, so the handlers are removed in the finally block; otherwise they
        // would keep collecting in later tests even when an assertion here fails.
        UpdateTextReceiver.OnUpdateText += onText;
        UpdateTextReceiver.OnUpdateUI += onUI;
        try
        {
            var receiver = new UpdateTextReceiver();
            receiver.OnReceive(new Context(), new Intent(Constants.TextViewValueName).PutExtra(Constants.EventInfoName, "Sensor 1 calibrated"));
            receiver.OnReceive(new Context(), new Intent(Constants.TextViewValueName));
            receiver.OnReceive(new Context(), new Intent(Constants.UpdateUINotificationValueName));
            receiver.OnReceive(new Context(), new Intent("android.net.conn.CONNECTIVITY_CHANGE"));
            receiver.OnReceive(new Context(), null);
            Assert.Equal(new (string, string)[] { ("text", "Sensor 1 calibrated"), ("text", null), ("ui", null) }, received);
        }
        finally
        {
            UpdateTextReceiver.OnUpdateText -= onText;
            UpdateTextReceiver.OnUpdateUI -= onUI;
        }
    }
}
