/*
 * Classic scan completion callback; unlike the connector's event, it carries no error code.
 */
using System;

namespace LibBlueJay.ClassicBluetooth
{
    public delegate void ScanningCompletedHandler(object sender, EventArgs args);
}
