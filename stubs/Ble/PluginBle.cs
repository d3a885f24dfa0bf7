// Stand-in for Plugin.BLE 3.x (not served here): the types and members the app calls, with an
// adapter that "discovers" the simulated peripherals described in Ble/devices.json (beside the
// app's assembly). A write to a characteristic sets the reply the file gives for that command
// (or, for a command the file does not list, what was written) as the value of that
// characteristic, or of the one the reply names with "on"; ReadAsync returns that value, with the
// GATT status the file gives for the reply (0, success, when it gives none).
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Plugin.BLE.Abstractions;
using Plugin.BLE.Abstractions.Contracts;
using Plugin.BLE.Abstractions.EventArgs;

namespace Plugin.BLE
{
    public static class CrossBluetoothLE
    {
        public static IBluetoothLE Current { get; } = new SimulatedBluetoothLE();
    }

    /// <summary>The phone's Bluetooth: switched on, with one adapter.</summary>
    public class SimulatedBluetoothLE : IBluetoothLE
    {
        public BluetoothState State => BluetoothState.On;

        public IAdapter Adapter { get; } = new SimulatedAdapter(Path.Combine(AppContext.BaseDirectory, "Ble", "devices.json"));
    }

    public class SimulatedAdapter : IAdapter
    {
        readonly string dataFile;
        readonly List<IDevice> connected = new();
        List<SimulatedDevice> devices;

        public SimulatedAdapter(string dataFile)
        {
            this.dataFile = dataFile;
            devices = Load();
        }

        public event EventHandler<DeviceEventArgs> DeviceDiscovered;
        public event EventHandler<DeviceEventArgs> DeviceConnected;
        public event EventHandler<DeviceEventArgs> DeviceDisconnected;

        public bool IsScanning { get; private set; }

        public IReadOnlyList<IDevice> ConnectedDevices
        {
            get { lock (connected) return connected.ToList(); }
        }

        public Task StartScanningForDevicesAsync()
        {
            IsScanning = true;
            foreach (var device in devices)
            {
                if (!IsScanning)
                    break;
                DeviceDiscovered?.Invoke(this, new DeviceEventArgs { Device = device });
            }
            IsScanning = false;
            return Task.CompletedTask;
        }

        public Task StopScanningForDevicesAsync()
        {
            IsScanning = false;
            return Task.CompletedTask;
        }

        public Task ConnectToDeviceAsync(IDevice device, ConnectParameters connectParameters = default)
        {
            var simulated = (SimulatedDevice)device;
            lock (connected)
            {
                if (!devices.Contains(simulated))
                    throw new InvalidOperationException($"Device {device.Id} is out of range.");
                simulated.State = DeviceState.Connected;
                if (!connected.Contains(device))
                    connected.Add(device);
            }
            DeviceConnected?.Invoke(this, new DeviceEventArgs { Device = device });
            return Task.CompletedTask;
        }

        public async Task<IDevice> ConnectToKnownDeviceAsync(Guid deviceGuid)
        {
            var device = devices.FirstOrDefault(d => d.Id == deviceGuid)
                ?? throw new InvalidOperationException($"Device {deviceGuid} is out of range.");
            await ConnectToDeviceAsync(device);
            return device;
        }

        public Task DisconnectDeviceAsync(IDevice device)
        {
            bool removed;
            lock (connected)
            {
                ((SimulatedDevice)device).State = DeviceState.Disconnected;
                removed = connected.Remove(device);
            }
            if (removed)
                DeviceDisconnected?.Invoke(this, new DeviceEventArgs { Device = device });
            return Task.CompletedTask;
        }

        /// <summary>Disconnects every device and reads the data file again (fresh values).</summary>
        public void Reset()
        {
            foreach (var device in ConnectedDevices)
                DisconnectDeviceAsync(device);
            IsScanning = false;
            devices = Load();
        }

        List<SimulatedDevice> Load()
        {
            var options = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
            var file = JsonSerializer.Deserialize<DeviceFile>(File.ReadAllText(dataFile), options);
            return file.Devices.Select(d => new SimulatedDevice(d)).ToList();
        }
    }

    public class SimulatedDevice : IDevice
    {
        public SimulatedDevice(DeviceFile.Device data)
        {
            Name = data.Name;
            Rssi = data.Rssi;
            var address = data.Address.Replace(":", "");
            // Android's form: the MAC address in the last 12 hex digits of an otherwise zero Guid.
            Id = Guid.Parse("00000000-0000-0000-0000-" + address);
            NativeDevice = new Android.Bluetooth.BluetoothDevice(data.Name, data.Address);
            Services = data.Services.Select(s => new SimulatedService(this, s)).ToList();
        }

        public string Name { get; }
        public Guid Id { get; }
        public int Rssi { get; }
        public DeviceState State { get; internal set; } = DeviceState.Disconnected;
        public object NativeDevice { get; }
        internal IReadOnlyList<SimulatedService> Services { get; }

        public Task<IReadOnlyList<IService>> GetServicesAsync() =>
            Task.FromResult<IReadOnlyList<IService>>(Services.ToList<IService>());

        public Task<IService> GetServiceAsync(Guid id) =>
            Task.FromResult<IService>(Services.FirstOrDefault(s => s.Id == id));

        internal SimulatedCharacteristic FindCharacteristic(Guid id) =>
            Services.SelectMany(s => s.Characteristics).First(c => c.Id == id);

        public override string ToString() => Name;
    }

    public class SimulatedService : IService
    {
        public SimulatedService(SimulatedDevice device, DeviceFile.Service data)
        {
            Id = Guid.Parse(data.Id);
            Characteristics = data.Characteristics.Select(c => new SimulatedCharacteristic(device, c)).ToList();
        }

        public Guid Id { get; }
        internal IReadOnlyList<SimulatedCharacteristic> Characteristics { get; }

        public Task<IReadOnlyList<ICharacteristic>> GetCharacteristicsAsync() =>
            Task.FromResult<IReadOnlyList<ICharacteristic>>(Characteristics.ToList<ICharacteristic>());

        public Task<ICharacteristic> GetCharacteristicAsync(Guid id) =>
            Task.FromResult<ICharacteristic>(Characteristics.FirstOrDefault(c => c.Id == id));
    }

    public class SimulatedCharacteristic : ICharacteristic
    {
        readonly SimulatedDevice device;
        readonly DeviceFile.Characteristic data;
        byte[] value = Array.Empty<byte>();
        int status;

        public SimulatedCharacteristic(SimulatedDevice device, DeviceFile.Characteristic data)
        {
            this.device = device;
            this.data = data;
            Id = Guid.Parse(data.Id);
        }

        public Guid Id { get; }
        public bool CanWrite => data.CanWrite;

        /// <summary>Every write, in order, as ASCII text.</summary>
        public List<string> Written { get; } = new();

        public Task<int> WriteAsync(byte[] data)
        {
            EnsureConnected();
            var command = Encoding.ASCII.GetString(data);
            lock (Written)
                Written.Add(command);
            var target = this;
            var reply = command;
            var status = 0;
            foreach (var rule in this.data.Replies)
            {
                var match = Regex.Match(command, "^(?:" + rule.Command + ")$", RegexOptions.Singleline);
                if (match.Success)
                {
                    reply = match.Result(rule.Reply);
                    status = rule.Status;
                    if (rule.On != null)
                        target = device.FindCharacteristic(Guid.Parse(rule.On));
                    break;
                }
            }
            target.value = Encoding.ASCII.GetBytes(reply);
            target.status = status;
            return Task.FromResult(0);
        }

        public Task<(byte[] data, int resultCode)> ReadAsync()
        {
            EnsureConnected();
            return Task.FromResult((value, status));
        }

        void EnsureConnected()
        {
            if (device.State != DeviceState.Connected)
                throw new InvalidOperationException($"{device.Name} is not connected.");
        }
    }

    /// <summary>The shape of Ble/devices.json.</summary>
    public class DeviceFile
    {
        public List<Device> Devices { get; set; }

        public class Device
        {
            public string Name { get; set; }
            /// <summary>The MAC address, e.g. "3C:71:BF:9A:12:F4"; it makes the device's Id.</summary>
            public string Address { get; set; }
            public int Rssi { get; set; }
            public List<Service> Services { get; set; }
        }

        public class Service
        {
            public string Id { get; set; }
            public List<Characteristic> Characteristics { get; set; }
        }

        public class Characteristic
        {
            public string Id { get; set; }
            public bool CanWrite { get; set; }
            public List<Rule> Replies { get; set; } = new();
        }

        /// <summary>
        /// Command: a regular expression the whole written text must match. Reply: the text the
        /// device answers ($1... refer to the command's groups). On: the characteristic whose
        /// value the reply becomes, when it is not the one written to. Status: the GATT status
        /// with which the device answers the read of the reply (0, success, when not given).
        /// </summary>
        public class Rule
        {
            public string Command { get; set; }
            public string Reply { get; set; }
            public string On { get; set; }
            public int Status { get; set; }
        }
    }
}

namespace Plugin.BLE.Abstractions
{
    public enum BluetoothState
    {
        On,
        Off
    }

    public enum DeviceState
    {
        Disconnected,
        Connected
    }

    public struct ConnectParameters
    {
        // The simulated peripherals connect the same way whatever is asked.
        public ConnectParameters(bool autoConnect = false, bool forceBleTransport = false)
        {
        }
    }
}

namespace Plugin.BLE.Abstractions.Contracts
{
    public interface IBluetoothLE
    {
        BluetoothState State { get; }
        IAdapter Adapter { get; }
    }

    public interface IAdapter
    {
        event EventHandler<DeviceEventArgs> DeviceDiscovered;
        event EventHandler<DeviceEventArgs> DeviceConnected;
        event EventHandler<DeviceEventArgs> DeviceDisconnected;
        bool IsScanning { get; }
        IReadOnlyList<IDevice> ConnectedDevices { get; }
        Task StartScanningForDevicesAsync();
        Task StopScanningForDevicesAsync();
        Task ConnectToDeviceAsync(IDevice device, ConnectParameters connectParameters = default);
        Task<IDevice> ConnectToKnownDeviceAsync(Guid deviceGuid);
        Task DisconnectDeviceAsync(IDevice device);
    }

    public interface IDevice
    {
        Guid Id { get; }
        string Name { get; }
        int Rssi { get; }
        object NativeDevice { get; }
        DeviceState State { get; }
        Task<IReadOnlyList<IService>> GetServicesAsync();
        Task<IService> GetServiceAsync(Guid id);
    }

    public interface IService
    {
        Guid Id { get; }
        Task<IReadOnlyList<ICharacteristic>> GetCharacteristicsAsync();
        Task<ICharacteristic> GetCharacteristicAsync(Guid id);
    }

    public interface ICharacteristic
    {
        Guid Id { get; }
        bool CanWrite { get; }
        Task<int> WriteAsync(byte[] data);
        Task<(byte[] data, int resultCode)> ReadAsync();
    }
}

namespace Plugin.BLE.Abstractions.EventArgs
{
    public class DeviceEventArgs : System.EventArgs
    {
        public IDevice Device { get; set; }
    }
}

namespace Plugin.BLE.Abstractions.Exceptions
{
}
