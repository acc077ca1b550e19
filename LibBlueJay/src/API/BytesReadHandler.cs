/*
 * Signature for raw received bytes; BluetoothStream queues them, then re-raises them.
 */
using LibBlueJay.BLE;

namespace LibBlueJay.API
{
    public delegate void BytesReadHandler(object sender, byte[] bytes);
}
