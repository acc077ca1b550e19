/*
 * Device-level BLE contract that extends IBluetoothImplementation, so BluetoothConnectorBase can
 * forward its ErrorOccurred and read IsBluetoothEnabled. It adds a BLEStates state with
 * StateChanged notifications and the last BLEErrorCodes value. Reads and writes are chosen by
 * ReadWriteQualityTypes rather than by characteristic ids.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using LibBlueJay.API;

namespace LibBlueJay.BLE
{
    public interface IBLEDevice : IBluetoothImplementation
    {
        /// <summary>
        /// The current state of the bluetooth peripheral
        /// </summary>
        BLEStates State { get; }

        /// <summary>
        /// The code that represents the last error
        /// </summary>
        BLEErrorCodes ErrorCode { get; }

        void StartScan(DeviceTypes deviceType, string serviceId);
        void StartScan(string serviceId);
        bool StopScan();
        
        Task<bool> Connect(string addr, CancellationToken cancellationToken);
        bool Disconnect();

        void LoadEndpoint(string serviceId);

        /// <summary>
        /// The quality value selects the fast or reliable path; read results come through the
        /// matching Fast or Reliable ReadCompleted event.
        /// </summary>
        void StartReadingCharacteristics(ReadWriteQualityTypes qualityType);
        void StopReadingCharacteristics(ReadWriteQualityTypes qualityType);
        
        /// <summary>
        /// This write is awaitable; besides that, only the reliable path has its own written event.
        /// </summary>
        Task StartWritingCharacteristicsAsync(ReadWriteQualityTypes qualityType, byte[] data);

        IDictionary<string, string> GetCharacteristicsNameValue(string serviceGuid);

        /// <summary>
        /// A check against a single BLEStates value, without reading State directly.
        /// </summary>
        bool IsInState(BLEStates state);

        event EquipmentDiscoveredHandler EquipmentDiscovered;
        event EventHandler Connected;
        event EventHandler Disconnected;
        event EventHandler<string> ServiceDiscovered;
        event EventHandler CharacteristicsDiscovered;
        event EventHandler ReliableCharacteristicsWritten;
        event CharacteristicsReadCompletedHandler FastCharateristicsReadCompleted;
        event CharacteristicsReadCompletedHandler ReliableCharateristicsReadCompleted;

        event StateChangeHandler StateChanged;
    }
}
