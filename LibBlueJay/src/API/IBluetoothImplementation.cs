/*
 * Platform back end; BluetoothConnectorBase forwards ErrorOccurred and reads IsBluetoothEnabled.
 */
namespace LibBlueJay.API
{
    public interface IBluetoothImplementation
    {
        event ErrorOccurredHandler ErrorOccurred;

        bool IsBluetoothEnabled { get; }
    }
}
