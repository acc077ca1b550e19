/*
 * Completion callback that passes a read's outcome as a BluetoothErrorCodes value.
 */
namespace LibBlueJay.API
{
    public delegate void StreamReadCompletedHandler(object sender, BluetoothErrorCodes status);
}
