using System;
using System.Threading;
using System.Threading.Tasks;

namespace LibBlueJay.API
{
    /// <summary>
    /// abstraction of a bluetooth connector/client
    /// </summary>
    public interface IBluetoothConnector<TBluetoothType>
    {
        /// <summary>
        /// indicates the type of bluetooth provided by this implementation
        /// </summary>
        TBluetoothType BluetoothType { get; }
        IBluetoothImplementation Implementation { get; }
        bool IsBluetoothEnabled { get; }

        /// <summary>
        /// starts an asynchronous scan for ble devices/smart objects
        /// Each discovered object will be send through the 'DeviceFound' event
        /// </summary>
        /// <param name="deviceType">Type of device to scan for</param>
        /// <param name="serviceGuid">optional service guid to refine results</param>
        void StartScanning(DeviceTypes deviceType, Guid? serviceGuid = default(Guid?));
        /// <summary>
        /// Scans for all device types, optionally limited to one service.
        /// </summary>
        void StartScanning(Guid? serviceGuid = default(Guid?));

        /// <summary>
        /// Stops the search for bluetooth devices/smart objects.
        /// Asynchronously posts the Scanning Completed Event back to the main thread
        /// </summary>
        bool StopScanning();

        /// <summary>
        /// Connects to the remote peripheral
        /// </summary>
        Task<bool> ConnectAsync(BluetoothPeripheral peripheral, CancellationToken token);

        /// <summary>
        /// Sends an authentication key after connecting, and returns true on success.
        /// </summary>
        Task<bool> AuthenticateAsync(string authKey);

        /// <summary>
        /// Occurs when an adv packet is received while scanning
        /// </summary>
        event DeviceFoundHandler DeviceFound;
        /// <summary>
        /// BluetoothConnectorBase forwards its implementation's errors through this event.
        /// </summary>
        event ErrorOccurredHandler ErrorOccured;
        event EventHandler<BluetoothErrorCodes> ScanningCompleted;

        /// <summary>
        /// The value is true when power is on.
        /// </summary>
        event EventHandler<bool> PowerStateChanged;
    }
}
