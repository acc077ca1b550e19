namespace LibBlueJay.API
{
    public enum BluetoothErrorCodes
    {
        /// <summary>
        /// Success comes first, so it is the default value of this enum.
        /// </summary>
        Success,
        UnknownError,
        NotAuthenticated,
        FailedToStartScan,
        FailedToConnect,
        FailedToRead,
        FailedToWrite,
        /// <summary>
        /// The scan ended because the Bluetooth device went to its Error state.
        /// </summary>
        BluetoothDevice
    }
}
