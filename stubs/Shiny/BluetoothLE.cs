// Stand-in for Shiny.BluetoothLE (not served here): the Android connection settings record the
// app creates.
namespace Shiny.BluetoothLE
{
    public record AndroidConnectionConfig(bool AutoConnect, Android.Bluetooth.GattConnectionPriority ConnectionPriority);
}
