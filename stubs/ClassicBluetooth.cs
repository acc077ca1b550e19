// Stand-in for the phone's classic Bluetooth radio, which the platform code registers as
// IClassicBluetooth, and for the devices in range of it.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using LibBlueJay.API;
using LibBlueJay.ClassicBluetooth;

namespace Stubs
{
    public class ClassicDevice
    {
        public ClassicDevice(string name, string address, string pairingKey)
        {
            Name = name;
            Address = address;
            PairingKey = pairingKey;
        }

        public string Name { get; }
        public string Address { get; }
        public string PairingKey { get; }
    }

    public class ClassicBluetooth : IClassicBluetooth
    {
        private readonly IList<ClassicDevice> _inRange;
        private volatile bool _scanning;

        public ClassicBluetooth(params ClassicDevice[] inRange)
        {
            _inRange = inRange;
        }

        public bool IsBluetoothEnabled { get; set; } = true;

        public ClassicDevice Connected { get; private set; }

        public event EquipmentDiscoveredHandler EquipmentDiscovered;
        public event ScanningCompletedHandler ScanningCompleted;

        /// <summary>
        /// The classic radio stand-in reports no errors.
        /// </summary>
        public event ErrorOccurredHandler ErrorOccurred { add { } remove { } }

        public void StartScan()
        {
            _scanning = true;
            Task.Run(() =>
            {
                foreach (var device in _inRange.TakeWhile(d => _scanning))
                {
                    EquipmentDiscovered?.Invoke(this, new DeviceFoundEventArgs(new BluetoothPeripheral(device.Name, device.Address)));
                }
                _scanning = false;
                ScanningCompleted?.Invoke(this, EventArgs.Empty);
            });
        }

        public void StopScan()
        {
            _scanning = false;
        }

        public Task<bool> Connect(string addr)
        {
            Connected = _inRange.FirstOrDefault(d => d.Address == addr);
            return Task.FromResult(Connected != null);
        }

        public Task<bool> AuthenticateAsync(string authKey)
        {
            return Task.FromResult(Connected != null && Connected.PairingKey == authKey);
        }

        public void Disconnect()
        {
            Connected = null;
        }
    }
}
