/*
 * BLE-level failure codes in stage order: general errors, then device discovery and connection,
 * then services, then characteristics.
 */
namespace LibBlueJay.BLE
{
    public enum BLEErrorCodes
    {
        None,
        UnknownError,
        BluetoothOff,
        InvalidDevice,

        FailedToCreateClient,
        FailedToDiscoverDevice,
        FailedToStopDiscoveryOfDevices,
        FailedToConnectToDevice,

        FailedToDiscoverService,
        FailedToConnectToService,
        
        FailedToDiscoverCharacteristics,
        FailedToWriteToCharacteristics,
    }
}
