// Stand-in for the phone's BLE radio, which the platform code registers as IBLEClient, and for the
// peripherals in range of it. Events come from a pool thread, as a radio's do, never from inside
// the call that causes them.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using LibBlueJay.API;
using LibBlueJay.BLE;
using FragmentationLengths = LibBlueJay.Constants.BLEConstants;

namespace Stubs
{
    public class BLEClient : IBLEClient
    {
        /// <summary>
        /// A peripheral echoes each write characteristic's data back on the matching read one.
        /// </summary>
        private static readonly IDictionary<string, string> EchoCharacteristics = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            [BLEConstants.FastWriteChar] = BLEConstants.FastReadChar,
            [BLEConstants.ReliableWriteChar] = BLEConstants.ReliableReadChar
        };

        private readonly IList<SimulatedPeripheral> _inRange;
        private readonly ISet<string> _notifying = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private volatile bool _scanning;
        private volatile SimulatedPeripheral _connected;

        public BLEClient(params SimulatedPeripheral[] inRange)
        {
            _inRange = inRange;
        }

        public bool IsBluetoothEnabled { get; set; } = true;
        public bool IsInitialized => true;
        public DeviceTypes DeviceType { get; set; }
        public int FragmentationLength { get; private set; } = FragmentationLengths.DefaultMaxFragmentationLength;

        public event EquipmentDiscoveredHandler EquipmentDiscovered;
        public event EventHandler ConnectionEstablished;
        public event EventHandler ConnectionClosed;
        public event EventHandler<string> DiscoveredService;
        public event EventHandler<Guid> DiscoveredCharacteristics;
        public event Action<Guid, byte[]> CharacteristicsUpdated;
        public event EventHandler CharacteristicsWritten;
        public event EventHandler<BLEErrorCodes> ErrorOccured;

        public bool StartScanning(string serviceId)
        {
            if (!IsBluetoothEnabled)
                return BluetoothOff();

            _scanning = true;
            DeviceTypes deviceType = DeviceType;
            Task.Run(() =>
            {
                foreach (var peripheral in _inRange.Where(p => p.AdvertisedServices.Contains(serviceId)
                    && (deviceType == DeviceTypes.Any || p.Type == deviceType)))
                {
                    if (!_scanning)
                        break;
                    EquipmentDiscovered?.Invoke(this, new DeviceFoundEventArgs(new BluetoothPeripheral(peripheral.Name, peripheral.Address)));
                }
            });
            return true;
        }

        public void StopScanning(bool closeExisting)
        {
            _scanning = false;
        }

        public bool StartConnecting(string addr, CancellationToken cancellationToken)
        {
            if (!IsBluetoothEnabled)
                return BluetoothOff();

            var peripheral = _inRange.FirstOrDefault(p => p.Address == addr);
            Task.Run(() =>
            {
                if (cancellationToken.IsCancellationRequested)
                {
                    ConnectionClosed?.Invoke(this, EventArgs.Empty);
                }
                else if (peripheral == null)
                {
                    ErrorOccured?.Invoke(this, BLEErrorCodes.FailedToConnectToDevice);
                }
                else
                {
                    _connected = peripheral;
                    ConnectionEstablished?.Invoke(this, EventArgs.Empty);
                }
            });
            return true;
        }

        public bool DiscoverService(string serviceGuid)
        {
            bool offered = _connected?.Services.ContainsKey(serviceGuid) == true;
            Task.Run(() =>
            {
                if (offered)
                    DiscoveredService?.Invoke(this, serviceGuid);
                else
                    ErrorOccured?.Invoke(this, BLEErrorCodes.FailedToDiscoverService);
            });
            return true;
        }

        public bool DiscoverCharacteristics(string serviceGuid, Guid[] characteristics)
        {
            Guid.TryParse(serviceGuid, out Guid service);
            Task.Run(() => DiscoveredCharacteristics?.Invoke(this, service));
            return true;
        }

        public bool EnableNotification(string guidChar)
        {
            lock (_notifying)
                return _notifying.Add(guidChar);
        }

        public bool DisableNotification(string guidChar)
        {
            lock (_notifying)
                return _notifying.Remove(guidChar);
        }

        /// <summary>
        /// The peripheral echoes the data, in chunks of at most FragmentationLength, while the
        /// notification of the matching read characteristic is on; then the write is reported.
        /// </summary>
        public Task<bool> StartWritingCharacteristics(string guidChar, byte[] data, bool confirmWrite)
        {
            var peripheral = _connected;
            int chunkSize = FragmentationLength;
            return Task.Run(() =>
            {
                if (peripheral == null || peripheral.RefusesWrites || !EchoCharacteristics.TryGetValue(guidChar, out string readChar))
                {
                    ErrorOccured?.Invoke(this, BLEErrorCodes.FailedToWriteToCharacteristics);
                    return false;
                }

                bool notifying;
                lock (_notifying)
                    notifying = _notifying.Contains(readChar);

                for (int start = 0; notifying && start < data.Length; start += chunkSize)
                {
                    CharacteristicsUpdated?.Invoke(new Guid(readChar), data.Skip(start).Take(chunkSize).ToArray());
                }

                CharacteristicsWritten?.Invoke(this, EventArgs.Empty);
                return true;
            });
        }

        public IDictionary<string, string> GetCharacteristicsNameValue(string serviceGuid)
        {
            return _connected.Services[serviceGuid];
        }

        public void Disconnect()
        {
            _connected = null;
            lock (_notifying)
                _notifying.Clear();
            Task.Run(() => ConnectionClosed?.Invoke(this, EventArgs.Empty));
        }

        public void Disconnect(string addr)
        {
            if (_connected?.Address == addr)
                Disconnect();
        }

        public void SetFragmentationLength(BluetoothTypes bleType)
        {
            FragmentationLength = bleType == BluetoothTypes.BLE50
                ? FragmentationLengths.HigherMaxFragmentationLength
                : FragmentationLengths.DefaultMaxFragmentationLength;
        }

        private bool BluetoothOff()
        {
            Task.Run(() => ErrorOccured?.Invoke(this, BLEErrorCodes.BluetoothOff));
            return false;
        }
    }
}
