namespace LibBlueJay.API
{
    /// <summary>
    /// Fast -- for write with response.
    /// Reliable -- for write with response with retries
    /// </summary>
    public enum ReadWriteQualityTypes
    {
        /// <summary>
        /// Reliable is 0 and the default. BluetoothStream treats everything that is not Fast as
        /// Reliable.
        /// </summary>
        Reliable,
        Fast
    }
}
