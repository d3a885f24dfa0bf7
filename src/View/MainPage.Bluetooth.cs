global using BluetoothManager = SolreTor.View.MainPage.BluetoothManager;

namespace SolreTor.View;

public partial class MainPage
{
    /// <summary>Where the phone's Bluetooth check stands.</summary>
    public enum BLEPresentStatus
    {
        Unknown,
        CheckingForBLEStatus
    }

    /// <summary>
    /// The one Bluetooth connection state the dashboard reads (also reached as BluetoothManager):
    /// BluetoothStatusManager keeps it with what the monitor and BluetoothPage report.
    /// </summary>
    public class BluetoothManager
    {
        private static readonly BluetoothManager instance = new BluetoothManager();

        public static BluetoothManager GetInstance() => instance;

        public bool IsBTconnected { get; set; }

        public bool UseCellularNetwork { get; set; }

        /// <summary>True for an Obmedor device, whose name starts with that device type.</summary>
        public bool IsObmedor(string deviceName) =>
            deviceName?.StartsWith(AppConstants.Devices.Obmedor, StringComparison.OrdinalIgnoreCase) == true;
    }
}
