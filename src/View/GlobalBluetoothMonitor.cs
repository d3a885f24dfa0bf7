/*
 * Keeps one process-wide BLE monitor that reports to BluetoothStatusManager whether the radio is
 * on and whether any device is connected. The first read of Instance builds it: it subscribes to
 * the adapter's connect and disconnect events, checks once, then polls every three seconds. Only
 * polling reports the radio state, while the events report connection changes as they happen.
 * Dispose stops the timer and unhooks the events.
 */
using System;
using Plugin.BLE;
using Plugin.BLE.Abstractions;
using Plugin.BLE.Abstractions.Contracts;

namespace SolreTor.View
{
    public class GlobalBluetoothMonitor : IDisposable
    {
        private static readonly object _lock = new object();
        private static GlobalBluetoothMonitor _instance;

        public static GlobalBluetoothMonitor Instance
        {
            get
            {
                // The outer test skips the lock once the monitor exists; the inner test stops two
                // threads that both saw null from each building one.
                if (_instance == null)
                {
                    lock (_lock)
                    {
                        if (_instance == null)
                        {
                            _instance = new GlobalBluetoothMonitor();
                        }
                    }
                }
                return _instance;
            }
        }

        // 实例成员
        private IBluetoothLE _ble;
        private IAdapter _adapter;
        private System.Timers.Timer _stateTimer;
        private bool _disposed = false;

        private GlobalBluetoothMonitor()
        {
            _ble = CrossBluetoothLE.Current;
            _adapter = _ble.Adapter;

            _adapter.DeviceConnected += OnDeviceConnected;
            _adapter.DeviceDisconnected += OnDeviceDisconnected;

            StartMonitoring();
        }

        private void StartMonitoring()
        {
            CheckBluetoothStatus(); // 初始检查

            // Three seconds gives 3000 ms, and AutoReset repeats the tick; Elapsed runs on a
            // thread-pool thread, so checks can overlap the event handlers.
            _stateTimer = new System.Timers.Timer(TimeSpan.FromSeconds(3).TotalMilliseconds);
            _stateTimer.Elapsed += (sender, e) => CheckBluetoothStatus();
            _stateTimer.AutoReset = true;
            _stateTimer.Start();
        }

        private void CheckBluetoothStatus()
        {
            try
            {
                // 检查BLE开启状态
                bool isBleOn = _ble.State == BluetoothState.On;

                // 检查连接状态
                bool isConnected = _adapter.ConnectedDevices.Count > 0;

                // 通知状态管理器
                BluetoothStatusManager.NotifyBluetoothStateChanged(isBleOn);
                BluetoothStatusManager.NotifyDeviceConnectionChanged(isConnected);
            }
            catch (Exception ex)
            {
                // Errors are only logged, and the timer keeps running, so the next tick retries.
                Console.WriteLine($"Error checking Bluetooth state: {ex.Message}");
            }
        }

        private void OnDeviceConnected(object sender, Plugin.BLE.Abstractions.EventArgs.DeviceEventArgs e)
        {
            BluetoothStatusManager.NotifyDeviceConnectionChanged(true);
        }

        /// <summary>
        /// Uses the remaining count rather than false, so dropping one of two devices still reports
        /// connected.
        /// </summary>
        private void OnDeviceDisconnected(object sender, Plugin.BLE.Abstractions.EventArgs.DeviceEventArgs e)
        {
            BluetoothStatusManager.NotifyDeviceConnectionChanged(_adapter.ConnectedDevices.Count > 0);
        }

        // IDisposable实现
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// With disposing false, as from the finalizer, only the flag is set; _disposed turns
        /// repeat calls into no-ops.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!_disposed)
            {
                if (disposing)
                {
                    _stateTimer?.Stop();
                    _stateTimer?.Dispose();

                    if (_adapter != null)
                    {
                        _adapter.DeviceConnected -= OnDeviceConnected;
                        _adapter.DeviceDisconnected -= OnDeviceDisconnected;
                    }
                }

                _disposed = true;
            }
        }

        ~GlobalBluetoothMonitor()
        {
            Dispose(false);
        }
    }
}
