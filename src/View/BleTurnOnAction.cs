namespace SolreTor.View;

/// <summary>The Bluetooth action for the chosen device: names the device whose Bluetooth is to be turned on.</summary>
public class BleTurnOnAction : ContentPage
{
    public BleTurnOnAction(string deviceIdentity)
    {
        Title = "Bluetooth Action";
        Content = new VerticalStackLayout
        {
            Padding = 20,
            Spacing = 10,
            Children =
            {
                new Label { Text = "Turn on Bluetooth", FontSize = 18, FontAttributes = FontAttributes.Bold },
                new Label { Text = deviceIdentity }
            }
        };
    }
}
