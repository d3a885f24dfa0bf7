/*
 * Holds the current, maximum and minimum pressure counts as observable ints on one shared
 * instance; the toolkit's generated setters notify bindings only when a different value is
 * assigned.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace SolreTor.ViewModel
{
    /// <summary>The Bluetooth device's fluid pressure counts.</summary>
    public partial class FluidPressureViewModel : ObservableObject
    {
        public static FluidPressureViewModel Instance { get; } = new FluidPressureViewModel();

        [ObservableProperty]
        public partial int PressureCounts { get; set; }

        [ObservableProperty]
        public partial int MaxPressureCounts { get; set; }

        [ObservableProperty]
        public partial int MinPressureCounts { get; set; }
    }
}
