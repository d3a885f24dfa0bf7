/*
 * Tests log-in and log-out on LoginPage against a locally started backend through the headless
 * host, checking the pages reached and the values kept in preferences. LogInAsync fills the
 * tenancy, user name and password entries and taps Log in; DeviceDashboardTests and
 * DeviceSetupTests reuse it. The wrong-password test also shows that a retry after the error popup
 * still logs in.
 */
using Microsoft.Maui.Storage;
using SolreTor.Host;
using SolreTor.Server;
using SolreTor.View;

namespace SolreTor.Tests;

public class LoginTests
{
    /// <summary>
    /// Pushes LoginPage on the UI thread, because the host starts on a page of its own.
    /// </summary>
    private static async Task<HeadlessHost> OpenLoginPageAsync(BackendServer server)
    {
        var host = await HeadlessHost.StartAsync(server.Url);
        await host.RunAsync(() => host.CurrentPage.Navigation.PushAsync(new LoginPage()));
        await host.WaitForPageAsync<LoginPage>();
        return host;
    }

    internal static async Task LogInAsync(HeadlessHost host, string password)
    {
        await host.TypeAsync("TenancyName", "Default");
        await host.TypeAsync("UserName", "admin");
        await host.TypeAsync("Password", password);
        await host.TapAsync("Log in");
    }

    [Fact]
    public async Task LogInStoresTheTokenAndOpensMainPage()
    {
        Preferences.Clear();
        await using var server = await BackendServer.StartAsync();
        using var host = await OpenLoginPageAsync(server);

        await LogInAsync(host, "123qwe");

        await host.WaitForPageAsync<MainPage>();
        // Log-in stores the token, the user id, the tenant name and the backend URL given to the
        // host.
        Assert.NotEmpty(Preferences.Get("accessToken", string.Empty));
        Assert.Equal(2L, Preferences.Get("userId", 0L));
        Assert.Equal("Default", Preferences.Get("tenant_name", string.Empty));
        Assert.Equal(server.Url, Preferences.Get("api", string.Empty));
    }

    [Fact]
    public async Task WrongPasswordKeepsTheUserOnLoginPageWithThePopupAndARetryLogsIn()
    {
        Preferences.Clear();
        await using var server = await BackendServer.StartAsync();
        using var host = await OpenLoginPageAsync(server);

        await LogInAsync(host, "wrong");

        // The error popup is a ContentPage whose Content is a CustomPopup, and its texts are
        // exactly the title, the message and the button.
        await host.WaitUntilAsync(() => host.CurrentPage is ContentPage { Content: CustomPopup });
        Assert.Equal(new[] { "Error", "Invalid username or password. Please try again.", "OK" }, host.Texts());
        await host.TapAsync("OK");
        await host.WaitForPageAsync<LoginPage>();
        // A failed log-in stores no token.
        Assert.Empty(Preferences.Get("accessToken", string.Empty));

        await LogInAsync(host, "123qwe"); // the tenant header goes out once, not once a try
        await host.WaitForPageAsync<MainPage>();
    }

    [Fact]
    public async Task LogOutRemovesTheTokenAndOpensLoginPage()
    {
        await using var server = await BackendServer.StartAsync();
        using var host = await HeadlessHost.StartAsync(server.Url);
        // The token is set after the host starts, so log-out has something to remove.
        Preferences.Set("accessToken", "token");

        await host.TapAsync("Log out");

        await host.WaitForPageAsync<LoginPage>();
        Assert.Empty(Preferences.Get("accessToken", string.Empty));
    }
}
