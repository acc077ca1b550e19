namespace LibBlueJay.API
{
    /// <summary>
    /// indicates the type of bluetooth device
    /// </summary>
    public enum BluetoothTypes
    {
        /// <summary>
        /// BLE40 is the default value. Only Classic is rejected for extended endpoints.
        /// </summary>
        BLE40,
        Classic,
        BLE50,
        Unknown
    }
}
