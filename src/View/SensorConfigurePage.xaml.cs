/*
 * A MAUI content page whose constructor only builds the layout declared in its XAML.
 */
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Xaml;
using Microsoft.Maui.Graphics;
namespace SolreTor.View;

public partial class SensorConfigurePage : ContentPage
{
    public SensorConfigurePage ()
    {
        InitializeComponent();
    }
}
