/*
 * Builds a popup in code that lists the given LED settings, one label each under a bold title, and
 * closes when its OK button is tapped.
 */
using CommunityToolkit.Maui.Views;

namespace SolreTor.ViewModel.Settings
{
    /// <summary>Shows the LED settings read from the device, one "name: value" line each, until OK.</summary>
    public class ReadSettingsPopup : Popup
    {
        public ReadSettingsPopup(List<string> parameters)
        {
            var lines = new VerticalStackLayout { Padding = 20, Spacing = 8, BackgroundColor = Colors.White };
            lines.Add(new Label { Text = "LED settings", FontSize = 18, FontAttributes = FontAttributes.Bold });
            // parameters must not be null, since foreach over null throws; an empty list still
            // shows the title and OK.
            foreach (var parameter in parameters)
                lines.Add(new Label { Text = parameter, TextColor = Colors.Black });
            var ok = new Button { Text = "OK" };
            ok.Clicked += (sender, e) => Close();
            lines.Add(ok);
            Content = lines;
        }
    }
}
