/*
 * Builds one item's view: an Image whose source is the bound item itself, drawn with AspectFill
 * and a 10-unit margin. A data trigger compares that same item with the placeholder file name and,
 * on a match, shrinks the image to 50 by 50 and switches to AspectFit.
 */
namespace SolreTor.View;

public partial class DeviceDashboard : ContentPage
{
    private sealed partial class ImageItemTemplate {
        /// <summary>
        /// Each call returns a new Image, so items never share a trigger or setters.
        /// </summary>
        internal object LoadDataTemplate() {
            {
                var heightSetter = new global::Microsoft.Maui.Controls.Setter();
                var widthSetter = new global::Microsoft.Maui.Controls.Setter();
                var aspectSetter = new global::Microsoft.Maui.Controls.Setter();
                // Fires only on an exact match with this string. Any other value, including null,
                // keeps the full-size fill.
                var placeholderTrigger = new global::Microsoft.Maui.Controls.DataTrigger(typeof(global::Microsoft.Maui.Controls.Image))
                {
                    Value = "imagenotfound.jpg"
                };
                var image = new global::Microsoft.Maui.Controls.Image();
                image.SetBinding(global::Microsoft.Maui.Controls.Image.SourceProperty, new global::Microsoft.Maui.Controls.Binding("."));
                image.SetValue(global::Microsoft.Maui.Controls.Image.AspectProperty, global::Microsoft.Maui.Aspect.AspectFill);
                image.SetValue(global::Microsoft.Maui.Controls.Image.MarginProperty, new global::Microsoft.Maui.Thickness(10, 10, 10, 10));
                // The trigger watches the item, not the Source property. Example:
                // "imagenotfound.jpg" gives a 50x50 fitted image, while "a.jpg" stays filled at
                // its natural size.
                placeholderTrigger.Binding = new global::Microsoft.Maui.Controls.Binding(".");
                heightSetter.Property = global::Microsoft.Maui.Controls.Image.HeightRequestProperty;
                heightSetter.Value = 50d;
                placeholderTrigger.Setters.Add(heightSetter);
                widthSetter.Property = global::Microsoft.Maui.Controls.Image.WidthRequestProperty;
                widthSetter.Value = 50d;
                placeholderTrigger.Setters.Add(widthSetter);
                aspectSetter.Property = global::Microsoft.Maui.Controls.Image.AspectProperty;
                // Fit keeps the whole placeholder visible in the small box instead of cropping it.
                aspectSetter.Value = global::Microsoft.Maui.Aspect.AspectFit;
                placeholderTrigger.Setters.Add(aspectSetter);
                image.Triggers.Add(placeholderTrigger);
                return image;
            }
        }
    }
}
