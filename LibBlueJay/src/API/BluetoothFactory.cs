/*
 * Builds the Bluetooth connector for a requested transport type. The platform implementation is
 * resolved through Xamarin.Forms DependencyService and wrapped in the matching connector. If no
 * implementation is registered, InvalidOperationException is thrown instead of returning null.
 */
using System;
using Xamarin.Forms;
using LibBlueJay.BLE;
using LibBlueJay.ClassicBluetooth;

namespace LibBlueJay.API
{
    public static class BluetoothFactory
    {
        public static IBluetoothConnector<BluetoothTypes> Create(BluetoothTypes type, DependencyFetchTarget fetchTarget = DependencyFetchTarget.GlobalInstance)
        {
            //Is is a BLE Device, return that.
            if(type == BluetoothTypes.Unknown || type == BluetoothTypes.BLE50)
            {
                // With the default GlobalInstance target, every call shares one registered
                // IBLEDevice. NewInstance gives each connector its own device.
                var bleDevice = DependencyService.Get<IBLEDevice>(fetchTarget);
                if (bleDevice == null)
                    throw new InvalidOperationException("IBLEDevice interface is not implemented or not registered.");

                return new BLEBluetoothConnector(type, bleDevice);
            }
            else
            {
                // Every type other than Unknown and BLE50 takes this classic branch.
                var classicBluetooth = DependencyService.Get<IClassicBluetooth>(fetchTarget);
                if (classicBluetooth == null)
                    throw new InvalidOperationException("IClassicBluetooth interface is not implemented or not registered.");

                return new ClassicBluetoothConnector(classicBluetooth);
            }            
        }
    }
}
