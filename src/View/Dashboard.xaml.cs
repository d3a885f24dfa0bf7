/*
 * Builds a MAUI content page whose layout comes from its XAML markup.
 */
using Microsoft.Maui.Platform;
using SolreTor.ViewModel;
using Plugin.BLE.Abstractions;
using Plugin.BLE.Abstractions.Exceptions;


namespace SolreTor.View;

public partial class Dashboard : ContentPage
{
    public Dashboard()
    {
        // Named XAML elements stay unset until this call creates them.
        InitializeComponent();
    }
}
