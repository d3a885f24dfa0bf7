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
}
