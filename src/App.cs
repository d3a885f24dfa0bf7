using SolreTor.Data;
using SolreTor.View;

namespace SolreTor;

public class App : Application
{
    public static RestService RestService { get; private set; }

    public App()
    {
        RestService = new RestService();
    }

    protected override Window CreateWindow(IActivationState activationState) =>
        new Window(new NavigationPage(new MainPage()));
}
