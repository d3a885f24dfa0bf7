using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;

namespace SolreTor.ViewModel
{
    /// <summary>The Bluetooth device's battery: its cell voltages and whether one is present.</summary>
    public partial class BatteryViewModel : ObservableObject
    {
        public static BatteryViewModel Instance { get; } = new BatteryViewModel();

        [ObservableProperty]
        public partial ObservableCollection<string> CellVoltages { get; set; }

        [ObservableProperty]
        public partial bool BatteryPresent { get; set; }
    }
}
