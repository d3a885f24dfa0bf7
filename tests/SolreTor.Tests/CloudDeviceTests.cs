using Microsoft.Maui.Storage;
using SolreTor.Host;
using SolreTor.Server;
using SolreTor.View;

namespace SolreTor.Tests;

public class CloudDeviceTests
{
    static async Task<HeadlessHost> LoggedInAsync(BackendServer server)
    {
        Preferences.Clear();
        var host = await HeadlessHost.StartAsync(server.Url);
        await host.RunAsync(() => Application.Current.MainPage.Navigation.PushAsync(new LoginPage()));
        await host.TypeAsync("TenancyName", "Default");
        await host.TypeAsync("UserName", "admin");
        await host.TypeAsync("Password", "123qwe");
        await host.TapAsync("Log in");
        await host.WaitUntilAsync(() => Preferences.ContainsKey("accessToken") && host.CurrentPage is MainPage);
        return host;
    }

    [Fact]
    public async Task DeviceListPagesThroughTheBackendsDevices()
    {
        await using var server = await BackendServer.StartAsync();
        using var host = await LoggedInAsync(server);
        await host.TapAsync("Devices");
        await host.WaitForPageAsync<DeviceList>();
        await host.WaitUntilAsync(() => host.Texts().Contains("(1/2)"));
        Assert.Contains(host.Texts(), t => t.Contains("SLT-100001"));
        Assert.DoesNotContain(host.Texts(), t => t.Contains("SLT-300009"));

        await host.TapAsync("next.png");
        await host.WaitUntilAsync(() => host.Texts().Contains("(2/2)"));
        Assert.Contains(host.Texts(), t => t.Contains("SLT-300009"));
        Assert.DoesNotContain(host.Texts(), t => t.Contains("SLT-100001"));

        await host.TapAsync("next.png");
        await host.WaitUntilAsync(() => host.Alerts.Contains("Pagination Error | No more items | Ok"));
        Assert.Contains("(2/2)", host.Texts());

        await host.TapAsync("back.png");
        await host.WaitUntilAsync(() => host.Texts().Contains("(1/2)"));
        Assert.Contains(host.Texts(), t => t.Contains("SLT-100001"));
    }

    [Fact]
    public async Task ChoosingADeviceStoresItsIdentityAndKeyAndOpensMainPage()
    {
        await using var server = await BackendServer.StartAsync();
        using var host = await LoggedInAsync(server);
        await host.TapAsync("Devices");
        await host.WaitForPageAsync<DeviceList>();
        await host.WaitUntilAsync(() => host.Texts().Contains("(1/2)"));

        await host.PickAsync("lv", "SLT-100002");
        await host.WaitForPageAsync<MainPage>();
        Assert.Contains("Info | Primary key of SLT-100002  copied | OK", host.Alerts);
        Assert.Equal(2L, Preferences.Get("DeviceId", 0L));
        Assert.Equal("SLT-100002", Preferences.Get("DeviceIdentity", null));
        Assert.Equal("SLT-100002", Preferences.Get("Device", null));
        Assert.Equal("qJSOOyaYw5fd7AS0s+DVvhB3Lop/aXFn742kKUcmEcw=", Preferences.Get("primaryKey", null));
    }

    [Fact]
    public async Task DeviceListWithoutALoginSendsTheUserToLoginPage()
    {
        await using var server = await BackendServer.StartAsync();
        Preferences.Clear();
        using var host = await HeadlessHost.StartAsync(server.Url);
        await host.TapAsync("Devices");
        await host.WaitForPageAsync<LoginPage>();
        Assert.Contains("warning | Please login again. | OK", host.Alerts);
    }
}
