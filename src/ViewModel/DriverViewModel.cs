/*
 * Holds the driver's charge, energy and current as observable doubles on one shared instance, so
 * bound views refresh whenever a setter assigns a different value.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace SolreTor.ViewModel
{
    /// <summary>The Bluetooth device's driver readings.</summary>
    public partial class DriverViewModel : ObservableObject
    {
        public static DriverViewModel Instance { get; } = new DriverViewModel();

        [ObservableProperty]
        public partial double DriverCharge { get; set; }

        [ObservableProperty]
        public partial double DriverEnergy { get; set; }

        [ObservableProperty]
        public partial double DriverCurrent { get; set; }
    }
}
