using CommunityToolkit.Mvvm.ComponentModel;

namespace SolreTor.ViewModel
{
    /// <summary>The Bluetooth device's microcontroller: its free memory and reset count.</summary>
    public partial class MCUViewModel : ObservableObject
    {
        public static MCUViewModel Instance { get; } = new MCUViewModel();

        [ObservableProperty]
        public partial int AvailableMemory { get; set; }

        [ObservableProperty]
        public partial int ResetCount { get; set; }
    }
}
