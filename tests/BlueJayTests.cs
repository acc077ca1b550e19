using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using LibBlueJay.API;
using LibBlueJay.BLE;
using LibBlueJay.ClassicBluetooth;
using Stubs;
using Xamarin.Forms;
using Xunit;

namespace Tests
{
    /// <summary>
    /// DependencyService is process-wide, so these tests never run in parallel.
    /// </summary>
    [Collection("Bluetooth")]
    public class BlueJayTests
    {
        /// <summary>
        /// _cone and _eagle advertise Primary and _otherCone advertises only Extra, yet every
        /// peripheral offers both services, so scans filter on what is advertised while endpoint
        /// loading finds either service.
        /// </summary>
        private const string Primary = "2d496983-6749-48b6-97bc-082c1948eb1c";
        private const string Extra = "0e4ba0a6-94b5-4f55-8a0f-5a3b2d1c7e60";
        /// <summary>
        /// Bounds every wait in Within and Until, so a result that never comes fails the test after
        /// ten seconds instead of blocking the run.
        /// </summary>
        private static readonly TimeSpan Limit = TimeSpan.FromSeconds(10);

        /// <summary>
        /// Registered as the power monitor in every connector a test builds; Switch on it raises
        /// PowerStateChanged.
        /// </summary>
        private readonly PowerStateMonitor _power = new PowerStateMonitor();
        private readonly SimulatedPeripheral _cone = Peripheral("Cone", "00:01", DeviceTypes.Cone, Primary);
        private readonly SimulatedPeripheral _eagle = Peripheral("Eagle", "00:02", DeviceTypes.Eagle, Primary);
        private readonly SimulatedPeripheral _otherCone = Peripheral("Other", "00:03", DeviceTypes.Cone, Extra);

        /// <summary>
        /// The 180a map holds Model and Serial, which DeviceInfoIsTheDeviceInformationServiceAsJson
        /// expects back as JSON.
        /// </summary>
        private static SimulatedPeripheral Peripheral(string name, string address, DeviceTypes type, string advertised)
        {
            return new SimulatedPeripheral(name, address, type, new[] { advertised }, new Dictionary<string, IDictionary<string, string>>
            {
                [Primary] = new Dictionary<string, string>(),
                [Extra] = new Dictionary<string, string>(),
                ["180a"] = new Dictionary<string, string> { ["Model"] = name, ["Serial"] = address }
            });
        }

        /// <summary>
        /// Each call registers the singletons again, replacing what an earlier call or test left,
        /// then runs Init and builds a connector of the given type over them.
        /// </summary>
        private IBluetoothConnector<BluetoothTypes> Create(BluetoothTypes type, BLEClient client)
        {
            Device.PlatformServices = new PlatformServices();
            DependencyService.RegisterSingleton<IPowerStateMonitor>(_power);
            DependencyService.RegisterSingleton<IBLEClient>(client);
            LibBlueJay.LibBlueJay.Init();
            return BluetoothFactory.Create(type);
        }

        /// <summary>
        /// Connects to _cone through a fresh BluetoothPeripheral that carries only a name and an
        /// address, as a scan result would; the client must hold _cone, since an unknown address
        /// makes ConnectAsync return false.
        /// </summary>
        private async Task<(IBluetoothConnector<BluetoothTypes>, BluetoothPeripheral)> Connected(BLEClient client)
        {
            var connector = Create(BluetoothTypes.BLE50, client);
            var peripheral = new BluetoothPeripheral(_cone.Name, _cone.Address);
            Assert.True(await Within(connector.ConnectAsync(peripheral, CancellationToken.None)));
            return (connector, peripheral);
        }

        /// <summary>
        /// WaitAsync throws TimeoutException once Limit passes, which fails the test; the task
        /// itself keeps running.
        /// </summary>
        private static Task<T> Within<T>(Task<T> task)
        {
            return task.WaitAsync(Limit);
        }

        /// <summary>
        /// Polls every 10 ms and fails with "timed out" after Limit. It serves data that arrives
        /// over several events, where a single awaited event is not enough.
        /// </summary>
        private static async Task Until(Func<bool> condition)
        {
            var limit = DateTime.UtcNow + Limit;
            while (!condition())
            {
                Assert.True(DateTime.UtcNow < limit, "timed out");
                await Task.Delay(10);
            }
        }

        /// <summary>
        /// Only the first value an event delivers completes the task; TrySetResult drops the later
        /// ones. RunContinuationsAsynchronously stops the awaiting test from resuming inside the
        /// handler, on the thread that raised the event.
        /// </summary>
        private static TaskCompletionSource<T> Next<T>(Action<Action<T>> subscribe)
        {
            var next = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
            subscribe(value => next.TrySetResult(value));
            return next;
        }

        [Fact]
        public void FactoryCreatesBleOrClassicConnector()
        {
            // BLE50 and Unknown both give a BLEDevice implementation.
            Assert.IsType<BLEDevice>(Create(BluetoothTypes.BLE50, new BLEClient()).Implementation);
            Assert.IsType<BLEDevice>(Create(BluetoothTypes.Unknown, new BLEClient()).Implementation);

            var classic = new ClassicBluetooth();
            DependencyService.RegisterSingleton<IClassicBluetooth>(classic);
            // Classic and BLE40 both hand back the registered classic radio itself as
            // Implementation.
            Assert.Same(classic, BluetoothFactory.Create(BluetoothTypes.Classic).Implementation);
            Assert.Same(classic, BluetoothFactory.Create(BluetoothTypes.BLE40).Implementation);
        }

        [Fact]
        public async Task ScanFindsPeripheralsOfServiceAndType()
        {
            // Only _cone matches both filters: _eagle has the service but the wrong type, and
            // _otherCone has the type but another service, so exactly one name is found.
            var connector = Create(BluetoothTypes.BLE50, new BLEClient(_cone, _eagle, _otherCone));
            var found = new ConcurrentQueue<string>();
            connector.DeviceFound += (sender, args) => found.Enqueue(args.DisplayName);
            var completed = Next<BluetoothErrorCodes>(h => connector.ScanningCompleted += (sender, e) => h(e));

            connector.StartScanning(DeviceTypes.Cone, new Guid(Primary));
            await Until(() => found.Count == 1);
            // A second StartScanning while a scan runs throws InvalidOperationException.
            Assert.Throws<InvalidOperationException>(() => connector.StartScanning());
            // StopScanning returns true when it ends a scan, which then reports ScanningCompleted
            // with Success, and false when no scan is running.
            Assert.True(connector.StopScanning());
            Assert.Equal(BluetoothErrorCodes.Success, await Within(completed.Task));
            Assert.False(connector.StopScanning());

            // Without a service the scan looks for the primary one, of any type.
            connector.StartScanning();
            // Cone and Eagle both advertise Primary, which adds two names to the earlier Cone for
            // three in all; _otherCone never shows up because it advertises only Extra.
            await Until(() => found.Count == 3);
            connector.StopScanning();
            // The pause gives any DeviceFound raised after the stop time to arrive, where a fourth
            // name would fail the comparison.
            await Task.Delay(100);
            Assert.Equal(new[] { "Cone", "Cone", "Eagle" }, found.OrderBy(name => name));
        }

        [Fact]
        public async Task ScanWhileConnectedKeepsTheConnection()
        {
            // The scan still finds both peripherals, and after it stops the state machine is still
            // in DiscoveredCharacteristics, the state the last assertion takes as connected.
            var (connector, _) = await Connected(new BLEClient(_cone, _eagle));
            var found = new ConcurrentQueue<string>();
            connector.DeviceFound += (sender, args) => found.Enqueue(args.DisplayName);
            var completed = Next<BluetoothErrorCodes>(h => connector.ScanningCompleted += (sender, e) => h(e));

            connector.StartScanning();
            await Until(() => found.Count == 2);
            Assert.True(connector.StopScanning());
            Assert.Equal(BluetoothErrorCodes.Success, await Within(completed.Task));
            Assert.True(((IBLEDevice)connector.Implementation).IsInState(BLEStates.DiscoveredCharacteristics));
        }

        [Fact]
        public async Task PowerStateBluetoothOffAndErrorsReachTheConnector()
        {
            var client = new BLEClient(_cone);
            var connector = Create(BluetoothTypes.BLE50, client);
            var power = Next<bool>(h => connector.PowerStateChanged += (sender, isOn) => h(isOn));
            var error = Next<BluetoothErrorCodes>(h => connector.ErrorOccured += (sender, e) => h(e));
            var completed = Next<BluetoothErrorCodes>(h => connector.ScanningCompleted += (sender, e) => h(e));

            // The monitor's false arrives through PowerStateChanged, but IsBluetoothEnabled
            // follows the client's flag, not the monitor: it stays true until
            // client.IsBluetoothEnabled is cleared.
            _power.Switch(false);
            Assert.False(await Within(power.Task));
            Assert.True(connector.IsBluetoothEnabled);
            client.IsBluetoothEnabled = false;
            Assert.False(connector.IsBluetoothEnabled);

            // With the client off, the stub's StartScanning returns false and raises BluetoothOff
            // on a pool thread; the connector turns this into ScanningCompleted with
            // BluetoothDevice and ErrorOccured with FailedToConnect.
            connector.StartScanning();
            Assert.Equal(BluetoothErrorCodes.BluetoothDevice, await Within(completed.Task));
            Assert.Equal(BluetoothErrorCodes.FailedToConnect, await Within(error.Task));
        }

        [Fact]
        public async Task ConnectSetsTheEndpoints()
        {
            // A connect fills PrimaryEndpoint with an LE endpoint and adds no extended endpoint
            // until AddExtendedEndpointAsync is called.
            var (_, peripheral) = await Connected(new BLEClient(_cone));

            Assert.IsType<BLEBluetoothEndpoint>(peripheral.PrimaryEndpoint);
            Assert.Empty(peripheral.ExtendedEndpoints);
        }

        [Fact]
        public async Task ConnectFailsOutOfRangeOrCancelled()
        {
            var connector = Create(BluetoothTypes.BLE50, new BLEClient(_cone));
            var error = Next<BluetoothErrorCodes>(h => connector.ErrorOccured += (sender, e) => h(e));

            // The stub finds no peripheral at 99:99 and raises FailedToConnectToDevice, which
            // reaches the connector as FailedToConnect while ConnectAsync returns false.
            Assert.False(await Within(connector.ConnectAsync(new BluetoothPeripheral("Gone", "99:99"), CancellationToken.None)));
            Assert.Equal(BluetoothErrorCodes.FailedToConnect, await Within(error.Task));

            var peripheral = new BluetoothPeripheral(_cone.Name, _cone.Address);
            // With a token that is already cancelled, the stub raises ConnectionClosed instead of
            // connecting, so ConnectAsync returns false and PrimaryEndpoint stays null.
            Assert.False(await Within(connector.ConnectAsync(peripheral, new CancellationToken(true))));
            Assert.Null(peripheral.PrimaryEndpoint);
        }

        [Fact]
        public async Task DeviceInfoIsTheDeviceInformationServiceAsJson()
        {
            var (connector, peripheral) = await Connected(new BLEClient(_cone));

            Assert.Equal("{\"Model\":\"Cone\",\"Serial\":\"00:01\"}", await Within(peripheral.PrimaryEndpoint.GetDeviceInfoAsync()));

            // A disconnect while the service loads ends the call with no information.
            ((IBLEDevice)connector.Implementation).ServiceDiscovered += (sender, id) => peripheral.PrimaryEndpoint.DisconnectAsync();
            // Only this second call runs with the handler attached, which disconnects as soon as
            // the service is discovered; the result is the empty string, not null.
            Assert.Equal("", await Within(peripheral.PrimaryEndpoint.GetDeviceInfoAsync()));
        }

        [Theory]
        [InlineData(ReadWriteQualityTypes.Fast)]
        [InlineData(ReadWriteQualityTypes.Reliable)]
        public async Task StreamWritesAreEchoedBack(ReadWriteQualityTypes quality)
        {
            var (_, peripheral) = await Connected(new BLEClient(_cone));
            var endpoint = peripheral.PrimaryEndpoint;
            var stream = quality == ReadWriteQualityTypes.Fast ? endpoint.FastStream : endpoint.ReliableStream;
            var chunks = new ConcurrentQueue<byte[]>();
            stream.BytesRead += (sender, bytes) => chunks.Enqueue(bytes);
            stream.EnableReading = true;
            // The cast wraps after 255, so the values repeat: index 256 holds 0. At 400 bytes the
            // data exceeds one fragment, so the stub echoes it in several chunks.
            byte[] data = Enumerable.Range(0, 400).Select(i => (byte)i).ToArray();

            Assert.True(await Within(stream.VerifiedWriteAsync(data, 0, data.Length, CancellationToken.None)));
            // The chunks arrive as separate BytesRead events on pool threads, so the test waits
            // for their total instead of for one event.
            await Until(() => chunks.Sum(chunk => chunk.Length) == data.Length);
            Assert.All(chunks, chunk => Assert.InRange(chunk.Length, 1, LibBlueJay.Constants.BLEConstants.DefaultMaxFragmentationLength));
            Assert.True(stream.IsDataAvailable);
            var read = new byte[500];
            // One Read drains everything buffered, 400 bytes into the 500-byte array, after which
            // IsDataAvailable is false.
            Assert.Equal(data.Length, stream.Read(read));
            Assert.Equal(data, read.Take(data.Length));
            Assert.False(stream.IsDataAvailable);

            // EnqueueWrite only queues; nothing goes out until Flush, and the echo of the two
            // 10-byte pieces can arrive over several reads.
            stream.EnqueueWrite(data, 0, 10);
            stream.EnqueueWrite(data, 10, 10);
            stream.Flush();
            var echoed = new List<byte>();
            // Each poll appends whatever Read returns, since the 20 bytes can come in more than
            // one piece.
            await Until(() => { echoed.AddRange(read.Take(stream.Read(read))); return echoed.Count >= 20; });
            await Task.Delay(100);
            // One more read after the pause picks up anything beyond 20 bytes, so a doubled or
            // extra echo would fail the comparison.
            echoed.AddRange(read.Take(stream.Read(read)));
            Assert.Equal(data.Take(20), echoed);
        }

        [Fact]
        public async Task StreamRefusedWriteAndReadArguments()
        {
            var (connector, peripheral) = await Connected(new BLEClient(_cone));
            var stream = peripheral.PrimaryEndpoint.ReliableStream;
            var read = new byte[10];

            // Read rejects a null buffer, a negative offset, a zero count, an offset plus count
            // past the end (1 + 10 > 10) and an offset equal to the length; with nothing buffered,
            // a valid Read returns 0.
            Assert.Throws<ArgumentNullException>(() => stream.Read(null));
            Assert.Throws<ArgumentException>(() => stream.Read(read, -1));
            Assert.Throws<ArgumentOutOfRangeException>(() => stream.Read(read, 0, 0));
            Assert.Throws<ArgumentOutOfRangeException>(() => stream.Read(read, 1, 10));
            Assert.Throws<ArgumentOutOfRangeException>(() => stream.Read(read, 10));
            Assert.Equal(0, stream.Read(read));

            // With RefusesWrites set, the stub raises FailedToWriteToCharacteristics and its write
            // task returns false, so VerifiedWriteAsync reports false.
            _cone.RefusesWrites = true;
            Assert.False(await Within(stream.VerifiedWriteAsync(read, 0, 1, CancellationToken.None)));

            // Connected again after the error, each echoed byte arrives once; the default size
            // reads the rest of the buffer from the offset.
            _cone.RefusesWrites = false;
            // Reset clears the endpoints so the same peripheral can connect again; the stream is
            // then taken again from the new PrimaryEndpoint.
            peripheral.Reset();
            Assert.True(await Within(connector.ConnectAsync(peripheral, CancellationToken.None)));
            stream = peripheral.PrimaryEndpoint.ReliableStream;
            stream.EnableReading = true;
            Assert.True(await Within(stream.VerifiedWriteAsync(new byte[] { 1, 2, 3 }, 0, 3, CancellationToken.None)));
            // With only an offset, Read fills from 4 to the end: 6 free bytes and 3 available, so
            // it returns 3 and sets indexes 4 to 6.
            Assert.Equal(3, stream.Read(read, 4));
            Assert.Equal(new byte[] { 1, 2, 3 }, read.Skip(4).Take(3));
        }

        [Fact]
        public async Task ExtendedEndpointsAreLoadedOncePerService()
        {
            var (_, peripheral) = await Connected(new BLEClient(_cone));
            var extra = new Guid(Extra);

            // The first call loads an LE endpoint for Extra and the second returns the same
            // instance. Guid.Empty throws ArgumentException, a peripheral that never connected
            // throws InvalidOperationException, and a service the peripheral does not offer gives
            // null.
            var endpoint = await Within(peripheral.AddExtendedEndpointAsync(extra));
            Assert.IsType<BLEBluetoothEndpoint>(endpoint);
            Assert.Same(endpoint, await Within(peripheral.AddExtendedEndpointAsync(extra)));
            await Assert.ThrowsAsync<ArgumentException>(() => peripheral.AddExtendedEndpointAsync(Guid.Empty));
            await Assert.ThrowsAsync<InvalidOperationException>(() => new BluetoothPeripheral("Eagle", "00:02").AddExtendedEndpointAsync(extra));
            Assert.Null(await Within(peripheral.AddExtendedEndpointAsync(Guid.NewGuid())));
        }

        [Fact]
        public async Task DisconnectAndReset()
        {
            var (_, peripheral) = await Connected(new BLEClient(_cone));
            var endpoint = peripheral.PrimaryEndpoint;
            await Within(peripheral.AddExtendedEndpointAsync(new Guid(Extra)));
            var disconnected = Next<bool>(h => endpoint.DeviceDisconnected += (sender, e) => h(true));

            // DisconnectAsync returns true and raises DeviceDisconnected; Reset afterwards drops
            // the primary endpoint and the extended one added above.
            Assert.True(await Within(endpoint.DisconnectAsync()));
            Assert.True(await Within(disconnected.Task));
            peripheral.Reset();
            Assert.Null(peripheral.PrimaryEndpoint);
            Assert.Empty(peripheral.ExtendedEndpoints);
        }

        [Fact]
        public async Task ClassicScanConnectAuthenticateAndStream()
        {
            // The stub raises devices in array order, so the scan lists Headset before Speaker.
            var classic = new ClassicBluetooth(new ClassicDevice("Headset", "AA:01", "1234"), new ClassicDevice("Speaker", "AA:02", "0000"));
            var endpoint = new ClassicEndpoint(classic);
            Device.PlatformServices = new PlatformServices();
            DependencyService.RegisterSingleton<IPowerStateMonitor>(_power);
            DependencyService.RegisterSingleton<IClassicBluetooth>(classic);
            // The classic connector takes its endpoint from this registration, as the Assert.Same
            // after connecting shows.
            DependencyService.RegisterSingleton<IBluetoothEndpoint<BluetoothTypes>>(endpoint);
            var connector = BluetoothFactory.Create(BluetoothTypes.Classic);
            var found = new ConcurrentQueue<BluetoothPeripheral>();
            connector.DeviceFound += (sender, args) => found.Enqueue(args.Peripheral);
            var completed = Next<BluetoothErrorCodes>(h => connector.ScanningCompleted += (sender, e) => h(e));

            // The classic stub ends the scan by itself once every device is listed, so
            // ScanningCompleted comes without StopScanning.
            connector.StartScanning();
            Assert.Equal(BluetoothErrorCodes.Success, await Within(completed.Task));
            Assert.Equal(new[] { "Headset", "Speaker" }, found.Select(p => p.DisplayName));

            var peripheral = found.First();
            Assert.True(await Within(connector.ConnectAsync(peripheral, CancellationToken.None)));
            Assert.Same(endpoint, peripheral.PrimaryEndpoint);
            // Authentication compares against the connected device's key: Headset's is 1234, so
            // 0000, which is Speaker's, fails.
            Assert.True(await Within(connector.AuthenticateAsync("1234")));
            Assert.False(await Within(connector.AuthenticateAsync("0000")));
            // An unknown address sets the stub's Connected to null, so the test connects again
            // before it streams or asks for device information.
            Assert.False(await Within(connector.ConnectAsync(new BluetoothPeripheral("Gone", "AA:99"), CancellationToken.None)));

            Assert.True(await Within(connector.ConnectAsync(peripheral, CancellationToken.None)));
            var stream = endpoint.ReliableStream;
            stream.EnableReading = true;
            // WriteFinished carries the count the endpoint passes to InvokeCharacteristicsWritten,
            // here 3.
            var written = Next<long>(h => stream.WriteFinished += (sender, count) => h(count));
            Assert.True(await Within(stream.VerifiedWriteAsync(new byte[] { 1, 2, 3 }, 0, 3, CancellationToken.None)));
            Assert.Equal(3, await Within(written.Task));
            var read = new byte[3];
            // With reading on, the stub echoes the write through InvokeReliableBytesRead before
            // reporting it written, so the 3 bytes can be read once the write completes.
            Assert.Equal(3, stream.Read(read));
            Assert.Equal(new byte[] { 1, 2, 3 }, read);

            // The information comes from the stub's Connected device, Headset again after the
            // reconnect.
            Assert.Equal("{\"Name\":\"Headset\",\"Address\":\"AA:01\"}", await Within(endpoint.GetDeviceInfoAsync()));
            var disconnected = Next<bool>(h => endpoint.DeviceDisconnected += (sender, e) => h(true));
            Assert.True(await Within(endpoint.DisconnectAsync()));
            Assert.True(await Within(disconnected.Task));
            // DisconnectAsync clears the classic radio's Connected device.
            Assert.Null(classic.Connected);
        }
    }
}
