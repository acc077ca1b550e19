/*
 * Completion callback that passes a write's outcome as a BluetoothErrorCodes value.
 */
namespace LibBlueJay.API
{
    public delegate void StreamWriteCompletedHandler(object sender, BluetoothErrorCodes status);
}
