using System;
using System.Threading.Tasks;

namespace SolreTor.View.Controls;

public partial class LoadingOverlay : ContentView
{
    public LoadingOverlay()
    {
        InitializeComponent();
        this.Opacity = 0;
    }

    /// <summary>
    /// The overlay turns on hit-testing before it fades in, so input is blocked for the whole 200
    /// ms animation.
    /// </summary>
    public async Task ShowAsync()
    {
        OverlayGrid.IsVisible = true;
        OverlayGrid.IsEnabled = true;
        this.IsEnabled = true;
        this.InputTransparent = false;

        await this.FadeTo(1, 200, Easing.Linear);
    }

    public async Task HideAsync()
    {
        // The overlay fades out before it disables itself, so the content stays covered until the
        // overlay is invisible. A Show during the fade cancels it, and the overlay stays.
        if (await this.FadeTo(0, 200, Easing.Linear))
            return;

        OverlayGrid.IsVisible = false;
        OverlayGrid.IsEnabled = false;
        this.IsEnabled = false;

        this.InputTransparent = true;
    }
}
