using System;
using System.Threading.Tasks;

namespace LibBlueJay.API
{
    /// <summary>
    /// BluetoothEndpoint should be returned after establishing a successfull connection
    /// </summary>
    public interface IBluetoothEndpoint<TBluetoothType> : IDisposable
    {
        /// <summary>
        /// Classic endpoints serve both streams directly. LE endpoints use GetEndpointAsync to
        /// select a service.
        /// </summary>
        TBluetoothType BluetoothType { get; }
        IBluetoothImplementation Implementation { get; }
        BluetoothStream FastStream { get; }
        BluetoothStream ReliableStream { get; }

        Task<string> GetDeviceInfoAsync();

        Task<bool> DisconnectAsync();

        /// <summary>
        /// Used for BLE protocol only where an endpoint of a service must be selected for read/write.
        /// </summary>
        Task<IBluetoothEndpoint<TBluetoothType>> GetEndpointAsync(string serviceid);

        event ErrorOccurredHandler ErrorOccured;
        /// <summary>
        /// BluetoothStream uses this to release a waiting verified write.
        /// </summary>
        event EventHandler DeviceDisconnected;

    }
}
