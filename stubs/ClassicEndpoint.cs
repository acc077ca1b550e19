// Stand-in for the classic endpoint that the platform code registers with DependencyService as
// IBluetoothEndpoint<BluetoothTypes>. The connected device echoes what is written to it.
using System.Collections.Generic;
using System.Text.Json;
using System.Threading.Tasks;
using LibBlueJay.API;
using LibBlueJay.Base;

namespace Stubs
{
    public class ClassicEndpoint : BluetoothEndpointBase
    {
        private readonly ClassicBluetooth _classicBluetooth;
        private readonly ISet<ReadWriteQualityTypes> _reading = new HashSet<ReadWriteQualityTypes>();
        private BluetoothStream _fastStream;
        private BluetoothStream _reliableStream;

        public ClassicEndpoint(ClassicBluetooth classicBluetooth)
            : base(BluetoothTypes.Classic, classicBluetooth)
        {
            _classicBluetooth = classicBluetooth;
        }

        public override BluetoothStream FastStream
        {
            get { return _fastStream ?? (_fastStream = new BluetoothStream(ReadWriteQualityTypes.Fast, this)); }
        }

        public override BluetoothStream ReliableStream
        {
            get { return _reliableStream ?? (_reliableStream = new BluetoothStream(ReadWriteQualityTypes.Reliable, this)); }
        }

        public override Task<string> GetDeviceInfoAsync()
        {
            ClassicDevice device = _classicBluetooth.Connected;
            return Task.FromResult(JsonSerializer.Serialize(new { device.Name, device.Address }));
        }

        public override Task<bool> DisconnectAsync()
        {
            _classicBluetooth.Disconnect();
            InvokeDeviceDisconnected();
            return Task.FromResult(true);
        }

        /// <summary>
        /// Service endpoints are for LE only.
        /// </summary>
        public override Task<IBluetoothEndpoint<BluetoothTypes>> GetEndpointAsync(string serviceid)
        {
            return Task.FromResult<IBluetoothEndpoint<BluetoothTypes>>(null);
        }

        public override void StartReadingStream(ReadWriteQualityTypes quality)
        {
            lock (_reading)
                _reading.Add(quality);
        }

        public override void StopReadingStream(ReadWriteQualityTypes quality)
        {
            lock (_reading)
                _reading.Remove(quality);
        }

        public override Task WriteToStreamAsync(byte[] bytes, ReadWriteQualityTypes quality)
        {
            return Task.Run(() =>
            {
                bool reading;
                lock (_reading)
                    reading = _reading.Contains(quality);

                if (reading && quality == ReadWriteQualityTypes.Fast)
                    InvokeFastBytesRead(bytes);
                else if (reading)
                    InvokeReliableBytesRead(bytes);

                InvokeCharacteristicsWritten(bytes.Length);
            });
        }
    }
}
