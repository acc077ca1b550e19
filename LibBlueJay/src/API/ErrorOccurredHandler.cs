/*
 * Error callback; BluetoothStream also ends a verified write on FailedToWrite.
 */
namespace LibBlueJay.API
{
    public delegate void ErrorOccurredHandler(object sender, BluetoothErrorCodes args);
}
