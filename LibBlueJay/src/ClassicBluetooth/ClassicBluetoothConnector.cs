/*
 * Adapts a classic Bluetooth implementation, cast to IClassicBluetooth, to the connector base.
 * During a scan, each discovered device is passed to RaiseDeviceFound, and completion is reported
 * through RaiseScanningCompleted. Connecting delegates to the implementation and, on success,
 * takes the peripheral's endpoint from DependencyService. Authentication is passed straight
 * through.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

using LibBlueJay.API;

using Xamarin.Forms;

namespace LibBlueJay.ClassicBluetooth
{
  /// <summary>
  /// Proof of concept!
  /// </summary>
  class ClassicBluetoothConnector : BluetoothConnectorBase
  {
    public ClassicBluetoothConnector(IBluetoothImplementation implementation)
      : base(BluetoothTypes.Classic, implementation)
    { }

    public override void StartScanning(DeviceTypes deviceType, Guid? serviceGuid = null)
    {
      // Handlers are attached per scan and removed when the scan completes or is stopped, so a
      // repeated scan does not raise DeviceFound twice. A scan started while one still runs
      // removes them first.
      ClassicBluetooth.EquipmentDiscovered -= ClassicBluetooth_EquipmentDiscovered;
      ClassicBluetooth.ScanningCompleted -= ClassicBluetooth_ScanningCompleted;
      ClassicBluetooth.EquipmentDiscovered += ClassicBluetooth_EquipmentDiscovered;
      ClassicBluetooth.ScanningCompleted += ClassicBluetooth_ScanningCompleted;
      // deviceType and serviceGuid are not passed on, so every scan is started the same way.
      ClassicBluetooth.StartScan();
    }

    public override void StartScanning(Guid? serviceGuid = null)
    {
      StartScanning(DeviceTypes.Any, serviceGuid);
    }

    public override bool StopScanning()
    {
      // Handlers are detached before stopping, so a completion the implementation raises for this
      // stopped scan is not relayed.
      ClassicBluetooth.EquipmentDiscovered -= ClassicBluetooth_EquipmentDiscovered;
      ClassicBluetooth.ScanningCompleted -= ClassicBluetooth_ScanningCompleted;
      ClassicBluetooth.StopScan();
      return true;
    }

    public override async Task<bool> ConnectAsync(BluetoothPeripheral peripheral, CancellationToken token)
    {
      // The token is not passed to Connect, so cancellation has no effect here.
      bool success = await ClassicBluetooth.Connect(peripheral.Address);
      if (success) peripheral.PrimaryEndpoint = DependencyService.Get<IBluetoothEndpoint<BluetoothTypes>>();
      return success;
    }

    public override Task<bool> AuthenticateAsync(string authKey)
    {
      return ClassicBluetooth.AuthenticateAsync(authKey);
    }

    private void ClassicBluetooth_EquipmentDiscovered(object sender, DeviceFoundEventArgs args)
    {
      RaiseDeviceFound(this, args);
    }

    private void ClassicBluetooth_ScanningCompleted(object sender, EventArgs args)
    {
      ClassicBluetooth.EquipmentDiscovered -= ClassicBluetooth_EquipmentDiscovered;
      ClassicBluetooth.ScanningCompleted -= ClassicBluetooth_ScanningCompleted;
      // Completion is always reported as Success, since the implementation's event carries no
      // error.
      RaiseScanningCompleted(BluetoothErrorCodes.Success);
    }

    private IClassicBluetooth ClassicBluetooth
    {
      get { return (IClassicBluetooth)Implementation; }
    }
  }
}
