// Stand-in for the phone's Bluetooth power switch, which the platform code registers as
// IPowerStateMonitor.
using System;
using LibBlueJay.API;

namespace Stubs
{
    public class PowerStateMonitor : IPowerStateMonitor
    {
        public event EventHandler<bool> PowerStateChanged;

        public bool IsOn { get; private set; } = true;

        /// <summary>
        /// Flips the switch and reports the new state.
        /// </summary>
        public void Switch(bool isOn)
        {
            IsOn = isOn;
            PowerStateChanged?.Invoke(this, isOn);
        }
    }
}
