using CommunityToolkit.Mvvm.ComponentModel;

namespace SolreTor.ViewModel
{
    /// <summary>The Bluetooth device's mode, shown on the dashboard's device card.</summary>
    public partial class DeviceInfoViewModel : ObservableObject
    {
        public static DeviceInfoViewModel Instance { get; } = new DeviceInfoViewModel();

        [ObservableProperty]
        public partial string DataMode { get; set; }
    }
}
