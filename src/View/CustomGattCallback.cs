using Android.Bluetooth;
using System.Diagnostics;
using Debug = System.Diagnostics.Debug; // Use the correct Debug reference

namespace SolreTor.View
{
    public class CustomGattCallback : BluetoothGattCallback
    {
        /// <summary>
        /// Android calls this after an MTU request completes. Both the negotiated size and the
        /// status are logged even when the request failed. The connection was opened only for
        /// this request, so it is closed here.
        /// </summary>
        public override void OnMtuChanged(BluetoothGatt gatt, int mtu, GattStatus status)
        {
            base.OnMtuChanged(gatt, mtu, status);

            Console.WriteLine($"MTU changed to {mtu}, Status: {status}");
            // Log or handle MTU changes
            if (status == GattStatus.Success)
            {
                Console.WriteLine("MTU request successful");
            }
            else
            {
                Console.WriteLine("MTU request failed");
            }
            gatt.Close();
        }
    }
}
