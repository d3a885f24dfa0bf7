// Stand-in for Android's Java API (Android.Bluetooth), which the plain net10.0 build has not:
// only the members the app calls. The devices are Plugin.BLE stand-in's simulated peripherals.
using Plugin.BLE;

namespace Android.Bluetooth
{
    public static class BluetoothAdapter
    {
        public const string ActionRequestEnable = "android.bluetooth.adapter.action.REQUEST_ENABLE";
    }

    public class BluetoothDevice : Java.Lang.Object
    {
        public BluetoothDevice(string name, string address)
        {
            Name = name;
            Address = address;
        }

        public string Name { get; }
        public string Address { get; }

        /// <summary>The GATT clients opened on the device and not closed yet.</summary>
        public List<BluetoothGatt> Gatts { get; } = new();

        public BluetoothGatt ConnectGatt(Android.Content.Context context, bool autoConnect, BluetoothGattCallback callback)
        {
            var gatt = new BluetoothGatt(this, callback);
            lock (Gatts) Gatts.Add(gatt);
            return gatt;
        }
    }

    public class BluetoothGatt : Java.Lang.Object
    {
        /// <summary>The largest MTU Android grants.</summary>
        const int MaxMtu = 517;
        readonly BluetoothDevice device;
        readonly BluetoothGattCallback callback;

        internal BluetoothGatt(BluetoothDevice device, BluetoothGattCallback callback)
        {
            this.device = device;
            this.callback = callback;
        }

        /// <summary>Releases the client.</summary>
        public void Close()
        {
            lock (device.Gatts) device.Gatts.Remove(this);
        }

        /// <summary>Queues the request; the granted MTU arrives through the callback.</summary>
        public bool RequestMtu(int mtu)
        {
            Task.Run(() => callback.OnMtuChanged(this, Math.Min(mtu, MaxMtu), GattStatus.Success));
            return true;
        }
    }

    public abstract class BluetoothGattCallback : Java.Lang.Object
    {
        public virtual void OnMtuChanged(BluetoothGatt gatt, int mtu, GattStatus status)
        {
        }
    }

    public class BluetoothManager : Java.Lang.Object
    {
        public IList<BluetoothDevice> GetConnectedDevices(ProfileType profile) =>
            CrossBluetoothLE.Current.Adapter.ConnectedDevices.Select(d => (BluetoothDevice)d.NativeDevice).ToList();
    }

    public enum GattStatus
    {
        Success = 0,
        Failure = 257
    }

    public enum GattConnectionPriority
    {
        Balanced = 0
    }

    public enum ProfileType
    {
        Gatt = 7
    }
}
