/*
 * Names a peripheral's lifecycle steps, mostly as start and completion pairs such as Connect and
 * ConnectionCompleted, BeginWrite and WriteCompleted, or DiscoverCharacteristics and
 * CharacteristicsDiscovered.
 */
using LibBlueJay.API;
using LibBlueJay.BLE;
using LibStateless;

namespace LibBlueJay
{
    /// <summary>
    /// well-known peripheral triggers of interest
    /// </summary>
    public enum BLETriggers
    {
        StartScan,
        StopScan,
        Connect,
        ConnectionCompleted,
        StartConnectedScan,
        StopConnectedScan,
        ToIdle,
        Disconnect,
        DisconnectCompleted,
        DeviceDisconnected,
        ErrorOccured,
        DiscoverServices,
        StopDiscovery,
        DiscoverCharacteristics,
        CharacteristicsDiscovered,
        BeginRead,
        ReadCompleted,
        BeginWrite,
        WriteCompleted,
        StartNotification,
        NotificationReceived,
        StopNotification
    }
}
