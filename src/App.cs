using SolreTor.Data;
using SolreTor.View;

namespace SolreTor;

public class App : Application
{
    public static RestService RestService { get; private set; }

    public App()
    {
        RestService = new RestService();
        _ = GlobalBluetoothMonitor.Instance;
    }

    protected override Window CreateWindow(IActivationState activationState) =>
        new Window(new NavigationPage(new MainPage()));
}
