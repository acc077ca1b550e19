// What a phone app's code does with LibBlueJay and Ox, on the Bluetooth stand-ins from stubs/.
using LibBlueJay.API;
using LibBlueJay.BLE;
using Ox;
using Stubs;
using Xamarin.Forms;

// The service that LibBlueJay scans for by default and opens as the primary endpoint.
const string PrimaryService = "2d496983-6749-48b6-97bc-082c1948eb1c";

// 1. The platform set-up, then the library's.
var cone = new SimulatedPeripheral("Cone 7", "C0:4E:00:00:00:07", DeviceTypes.Cone, new[] { PrimaryService },
    new Dictionary<string, IDictionary<string, string>>
    {
        [PrimaryService] = new Dictionary<string, string>(),
        ["180a"] = new Dictionary<string, string> { ["Model"] = "Cone", ["Serial"] = "0007", ["Firmware"] = "1.4.2" }
    });
Device.PlatformServices = new PlatformServices();
DependencyService.RegisterSingleton<IPowerStateMonitor>(new PowerStateMonitor());
DependencyService.RegisterSingleton<IBLEClient>(new BLEClient(cone));
LibBlueJay.LibBlueJay.Init();
var connector = BluetoothFactory.Create(BluetoothTypes.BLE50);

// 2. Scan until a peripheral turns up.
var found = new TaskCompletionSource<BluetoothPeripheral>();
connector.DeviceFound += (sender, args) =>
{
    Console.WriteLine($"Found {args.DisplayName} at {args.Address}");
    found.TrySetResult(args.Peripheral);
};
connector.StartScanning();
var peripheral = await found.Task;
connector.StopScanning();

// 3. Connect and ask for the device information.
await connector.ConnectAsync(peripheral, CancellationToken.None);
var endpoint = peripheral.PrimaryEndpoint;
Console.WriteLine($"Device information: {await endpoint.GetDeviceInfoAsync()}");

// 4. Send a packet over the reliable stream; the peripheral echoes it back.
var packet = new ApplicationPacket { ID = 0x0102 };
packet.Add((ushort)512);
packet.Add(3.75f);
packet.Add(true);
byte[] bytes = packet.Serialize().ToArray();
var stream = endpoint.ReliableStream;
stream.EnableReading = true;
await stream.VerifiedWriteAsync(bytes, 0, bytes.Length, CancellationToken.None);

var echoed = new byte[bytes.Length];
int length = stream.Read(echoed);
var deserializer = new Deserializer(256);
deserializer.Accumulate(echoed, length);
var received = deserializer.Process<ApplicationPacket>();
ushort count = 0;
float level = 0;
bool active = false;
received.Get(ref count);
received.Get(ref level);
received.Get(ref active);
Console.WriteLine($"Received packet ID 0x{received.ID:X4}, version {received.Version}: {count}, {level}, {active}");

// 5. Disconnect.
Console.WriteLine($"Disconnected: {await endpoint.DisconnectAsync()}");
