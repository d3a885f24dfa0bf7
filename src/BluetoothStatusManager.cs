namespace SolreTor;

/// <summary>Keeps the last Bluetooth state and device connection state the monitors report.</summary>
public static class BluetoothStatusManager
{
    public static bool IsBluetoothOn { get; private set; }

    public static bool IsDeviceConnected { get; private set; }

    public static void NotifyBluetoothStateChanged(bool isOn) => IsBluetoothOn = isOn;

    /// <summary>Also keeps BluetoothManager's IsBTconnected, which the dashboard reads.</summary>
    public static void NotifyDeviceConnectionChanged(bool isConnected) =>
        IsDeviceConnected = BluetoothManager.GetInstance().IsBTconnected = isConnected;
}
