namespace LibBlueJay.BLE
{
    /// <summary>
    /// Defines the valid responder (peripheral) states of a BLE device.
    /// </summary>
    public enum BLEStates
    {
        /// <summary>
        /// Disconnected is 0 and therefore the default state.
        /// </summary>
        Disconnected,
        Disconnecting,

        Scanning,

        Connecting,
        Connected,
        ConnectedScanning,

        Idle,
        DiscoveringServices,
        DiscoveredServices,
        DiscoveredCharacteristics,
        DiscoveringCharacteristics,

        Reading,
        Writing,
        NotificationStarted,

        Error,
    }
}
