/*
 * Sets up what every page relies on: one shared RestService reached through App.RestService, the
 * initials converter and the modal button style as app-wide resources, and the Bluetooth monitor.
 * Each window opens on MainPage inside a NavigationPage, which the pages need in order to push
 * other pages.
 */
using SolreTor.Data;
using SolreTor.View;

namespace SolreTor;

public class App : Application
{
    public static RestService RestService { get; private set; }

    public App()
    {
        // Created before any page exists, because the pages and TelemetryDataStore call
        // App.RestService without checking it for null.
        RestService = new RestService();
        Resources["DeviceNameToInitialsConverter"] = new DeviceNameToInitialsConverter();
        Resources["ModalButton"] = new Style(typeof(Button))
        {
            Setters =
            {
                new Setter { Property = Button.TextColorProperty, Value = Colors.White },
                new Setter { Property = Button.CornerRadiusProperty, Value = 5 },
                new Setter { Property = Button.PaddingProperty, Value = new Thickness(12) }
            }
        };
        // Reads Instance and discards it, so whatever the monitor's getter sets up happens at
        // start-up rather than on first use.
        _ = GlobalBluetoothMonitor.Instance;
    }

    protected override Window CreateWindow(IActivationState activationState) =>
        new Window(new NavigationPage(new MainPage()));
}
