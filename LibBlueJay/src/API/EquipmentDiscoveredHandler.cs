/*
 * Same shape as DeviceFoundHandler; IBLEClient, IBLEDevice and IClassicBluetooth use it for
 * discovery.
 */
namespace LibBlueJay.API
{
    public delegate void EquipmentDiscoveredHandler(object sender, DeviceFoundEventArgs args);
}
