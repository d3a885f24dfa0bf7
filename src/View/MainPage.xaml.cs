/*
 * Opens each screen from the home page by pushing a new page onto the navigation stack, so Back
 * returns here; each tap builds a fresh page instance. Logout instead calls RestService, and the
 * dashboard button first checks that a device has been chosen.
 */
namespace SolreTor.View;

/// <summary>The home page: a button for each screen that nothing else opens.</summary>
public partial class MainPage : ContentPage
{
    public MainPage()
    {
        InitializeComponent();
    }

    private async void OnFirmwareInfoClicked(object sender, EventArgs e) => await Navigation.PushAsync(new FirmwareInfo());

    private async void OnBluetoothClicked(object sender, EventArgs e) => await Navigation.PushAsync(new BluetoothPage());

    private async void OnLogoutClicked(object sender, EventArgs e) => await App.RestService.Logout();

    private async void OnCopyConfigurationClicked(object sender, EventArgs e) => await Navigation.PushAsync(new NavigatePage());

    private async void OnScanQrCodeClicked(object sender, EventArgs e) => await Navigation.PushAsync(new scanPage());

    private async void OnDevicesClicked(object sender, EventArgs e) => await Navigation.PushAsync(new DeviceList());

    private async void OnDashboardClicked(object sender, EventArgs e)
    {
        // The last chosen device is read from preferences, and an empty identity means there is
        // none, so the user is alerted instead of getting a dashboard with no device.
        var deviceIdentity = Preferences.Get("DeviceIdentity", string.Empty);
        if (string.IsNullOrEmpty(deviceIdentity))
            await DisplayAlert("Dashboard", "Choose a device in the device list first.", "OK");
        else
            await Navigation.PushAsync(new DeviceDashboard(new Models.DeviceListModel { Id = Preferences.Get("DeviceId", 0L), DeviceName = deviceIdentity }));
    }

    private async void OnPortalClicked(object sender, EventArgs e) => await Navigation.PushAsync(new Dashboard());
}
