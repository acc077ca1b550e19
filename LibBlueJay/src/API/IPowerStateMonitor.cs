/*
 * BluetoothConnectorBase gets this from DependencyService and re-raises the bool unchanged.
 */
using System;

namespace LibBlueJay.API
{
    public interface IPowerStateMonitor
    {
        event EventHandler<bool> PowerStateChanged;
    }
}
