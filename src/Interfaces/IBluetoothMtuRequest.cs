/*
 * Defines an async contract for requesting an MTU size from a Plugin.BLE device.
 */
using Plugin.BLE.Abstractions.Contracts;
using System.Threading.Tasks;

namespace SolreTor.Interfaces
{
    public interface IBluetoothMtuRequest
    {
        Task<int> RequestMtuAsync(IDevice device, int mtuSize);
    }
}
