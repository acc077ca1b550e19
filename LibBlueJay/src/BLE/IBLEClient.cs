/*
 * Lower-level BLE client contract that works with string addresses and service or characteristic
 * ids. Its calls return a bool or Task<bool>, and results are reported through events such as
 * ConnectionEstablished, DiscoveredService, DiscoveredCharacteristics and CharacteristicsUpdated.
 * Failures arrive as BLEErrorCodes, not as the BluetoothErrorCodes used by the public API.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using LibBlueJay.API;

namespace LibBlueJay.BLE
{
    public interface IBLEClient
    {
        bool IsBluetoothEnabled { get; }
        bool IsInitialized { get; }
        DeviceTypes DeviceType { get; set; }

        bool StartScanning(string serviceId);
        /// <summary>
        /// The closeExisting flag is passed through to the implementation, which decides what it
        /// closes.
        /// </summary>
        void StopScanning(bool closeExisting);

        bool StartConnecting(string addr, CancellationToken cancellationToken);
        bool DiscoverService(string serviceGuid);
        /// <summary>
        /// Here the service is a string, while the characteristics to look for are Guid values.
        /// </summary>
        bool DiscoverCharacteristics(string serviceGuid, Guid[] characteristics);
        bool EnableNotification(string guidChar);
        bool DisableNotification(string guidChar);

        /// <summary>
        /// The confirmWrite flag sets whether a confirmed write is requested; the Task&lt;bool&gt;
        /// reports the outcome.
        /// </summary>
        Task<bool> StartWritingCharacteristics(string guidChar, byte[] data, bool confirmWrite);
        IDictionary<string, string> GetCharacteristicsNameValue(string serviceGuid);

        void Disconnect();
        void Disconnect(string addr);

        /// <param name="bleType">The type of BLE</param>
        void SetFragmentationLength(BluetoothTypes bleType);

        event EquipmentDiscoveredHandler EquipmentDiscovered;
        event EventHandler ConnectionEstablished;
        event EventHandler ConnectionClosed;
        event EventHandler<string> DiscoveredService;
        event EventHandler<Guid> DiscoveredCharacteristics;
        /// <summary>
        /// This is a plain Action, so handlers get the characteristic Guid and bytes but no sender.
        /// </summary>
        event Action<Guid, byte[]> CharacteristicsUpdated;
        event EventHandler CharacteristicsWritten;

        event EventHandler<BLEErrorCodes> ErrorOccured;
    }
}
