/*
 * Signature of BluetoothConnectorBase.DeviceFound, raised for advertisement packets seen while
 * scanning.
 */
namespace LibBlueJay.API
{
    public delegate void DeviceFoundHandler(object sender, DeviceFoundEventArgs args);
}
