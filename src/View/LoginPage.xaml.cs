using CommunityToolkit.Maui.Views;
using SolreTor.Model;

namespace SolreTor.View;

/// <summary>Logs in and stores what the other pages read: the token, the user id, the base URL and the tenancy name.</summary>
public partial class LoginPage : ContentPage
{
    public LoginPage()
    {
        InitializeComponent();
    }

    private async void OnLoginClicked(object sender, EventArgs e)
    {
        if (string.IsNullOrWhiteSpace(TenancyName.Text) || string.IsNullOrWhiteSpace(UserName.Text) || string.IsNullOrEmpty(Password.Text))
        {
            _ = this.ShowPopupAsync(new CustomPopup("Please enter tenancy name, user name and password.", true));
            return;
        }

        var tenant = await App.RestService.FindTenantAsync(TenancyName.Text);
        if (tenant?.result?.TenantId == null)
        {
            _ = this.ShowPopupAsync(new CustomPopup("Tenant not found.", true));
            return;
        }

        // LoginUser shows its own popup when the login is refused.
        var auth = await App.RestService.LoginUser(UserName.Text, Password.Text);
        if (auth?.Result == null)
            return;

        Preferences.Set("accessToken", auth.Result.AccessToken);
        Preferences.Set("userId", auth.Result.UserId);
        Preferences.Set("api", ApiLinks.Api);
        Preferences.Set("tenant_name", TenancyName.Text);
        await Navigation.PushAsync(new MainPage());
    }
}
