/*
 * Event data for one discovered peripheral, handed to DeviceFound subscribers.
 */
using System;

namespace LibBlueJay.API
{
    public class DeviceFoundEventArgs : EventArgs
    {
        public DeviceFoundEventArgs(BluetoothPeripheral peripheral)
        {
            // A null peripheral is rejected here, and the property is get-only, so Address and
            // DisplayName always read through to a peripheral whose own constructor requires
            // non-empty values.
            if (peripheral == null)
            {
                throw new ArgumentNullException("peripheral");
            }

            Peripheral = peripheral;
        }
        public string Address
        {
            get
            {
                return Peripheral?.Address;
            }
        }
        public string DisplayName
        {
            get
            {
                return Peripheral?.DisplayName;
            }
        }

        public BluetoothPeripheral Peripheral { get; }
    }
}
