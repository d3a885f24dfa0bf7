namespace SolreTor.View;

public partial class DeviceDashboard : ContentPage
{
    private sealed partial class fo {
        internal object LoadDataTemplate() {
            {
                var setter_25 = new global::Microsoft.Maui.Controls.Setter();
                var setter_26 = new global::Microsoft.Maui.Controls.Setter();
                var setter_27 = new global::Microsoft.Maui.Controls.Setter();
                // The setters apply only while the bound item equals "imagenotfound.jpg"; for any
                // other item, Aspect stays AspectFill and no size is requested.
                var dataTrigger_2 = new global::Microsoft.Maui.Controls.DataTrigger(typeof(global::Microsoft.Maui.Controls.Image))
                {
                    Value = "imagenotfound.jpg"
                };
                var image_2 = new global::Microsoft.Maui.Controls.Image();
                // Binding "." uses the list item itself as the source, so each item must be an
                // image name or path.
                image_2.SetBinding(global::Microsoft.Maui.Controls.Image.SourceProperty, new global::Microsoft.Maui.Controls.Binding("."));
                // AspectFill crops real pictures to fill the slot.
                image_2.SetValue(global::Microsoft.Maui.Controls.Image.AspectProperty, global::Microsoft.Maui.Aspect.AspectFill);
                image_2.SetValue(global::Microsoft.Maui.Controls.Image.MarginProperty, new global::Microsoft.Maui.Thickness(10, 10, 10, 10));
                dataTrigger_2.Binding = new global::Microsoft.Maui.Controls.Binding(".");
                // A fixed 50×50 with AspectFit shows the placeholder whole rather than cropped.
                setter_25.Property = global::Microsoft.Maui.Controls.Image.HeightRequestProperty;
                setter_25.Value = 50d;
                dataTrigger_2.Setters.Add(setter_25);
                setter_26.Property = global::Microsoft.Maui.Controls.Image.WidthRequestProperty;
                setter_26.Value = 50d;
                dataTrigger_2.Setters.Add(setter_26);
                setter_27.Property = global::Microsoft.Maui.Controls.Image.AspectProperty;
                setter_27.Value = global::Microsoft.Maui.Aspect.AspectFit;
                dataTrigger_2.Setters.Add(setter_27);
                image_2.Triggers.Add(dataTrigger_2);
                return image_2;
            }
        }
    }
}
