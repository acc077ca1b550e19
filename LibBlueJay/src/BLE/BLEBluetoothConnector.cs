using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;

using LibBlueJay.API;

using Xamarin.Forms;

namespace LibBlueJay.BLE
{
  /// <summary>
  /// Proof of concept!
  /// </summary>
  class BLEBluetoothConnector : BluetoothConnectorBase
  {
    /// <summary>
    /// Service id opened as the primary endpoint after every successful connection.
    /// </summary>
    private readonly Guid PrimaryGuid = new Guid("2d496983-6749-48b6-97bc-082c1948eb1c");

    private BLEStates _previousState;

    public BLEBluetoothConnector(BluetoothTypes type, IBluetoothImplementation implementation)
      : base(type, implementation)
    {
      // Subscribed for the connector's lifetime; the discovery handler is attached and detached
      // from these state changes.
      BLEDevice.StateChanged += BLEDevice_StateChanged;
    }

    public override void StartScanning(DeviceTypes deviceType, Guid? serviceGuid = null)
    {
      try
      {
        // A null service filter is passed through as null rather than as the text of an empty
        // Guid.
        BLEDevice.StartScan(deviceType, serviceGuid != null ? serviceGuid.ToString() : null);
      }
      catch (InvalidOperationException)
      {
        Trace.TraceInformation("LibBlueJay:StartScanning InvalidOperationException");
        throw;
      }
    }

    public override void StartScanning(Guid? serviceGuid = null)
    {
      StartScanning(DeviceTypes.Any, serviceGuid);
    }

    public override bool StopScanning()
    {
      return BLEDevice.StopScan();
    }

    public override async Task<bool> ConnectAsync(BluetoothPeripheral peripheral, CancellationToken token)
    {
      if (peripheral == null) throw new ArgumentNullException("peripheral");

      // If we don't stop, things will fail.
      try
      {
        // Scanning is stopped first because connecting while a scan is running fails.
        StopScanning();

        // If we are currently connected, we should disconnect
        if (BLEDevice.IsInState(BLEStates.Connected) && !(await Disconnect())) return false;
      }
      // Occurs if we fail to disconnect from a previous device
      catch (InvalidOperationException) { return false; }

      // Cancellation is checked only after the link is up, so a cancelled connect still
      // disconnects instead of leaving the device connected.
      bool established = await EstablishConnection(peripheral, token);
      Trace.TraceInformation($"LibBlueJay:ConnectAsync:EstablishConnection returned {established}");
      if (established)
      {
        if (!token.IsCancellationRequested)
        {
          bool loadPrimary = await LoadPrimaryEndpoint(token);
          Trace.TraceInformation($"LibBlueJay:ConnectAsync:LoadPrimaryEndpoint returned {loadPrimary}");
          // Without the primary service the connection is dropped, so a true result always means
          // the endpoint is usable.
          if (loadPrimary)
          {
            peripheral.PrimaryEndpoint = new BLEBluetoothEndpoint(Implementation);
            peripheral.ExtendedEndpoints = new Dictionary<Guid, IBluetoothEndpoint<BluetoothTypes>>();
          }
          else if (BLEDevice != null)
          {
            Trace.TraceInformation("LibBlueJay:ConnectAsync:Attempting to disconnect BLEDevice.");
            await Disconnect();
          }
          return loadPrimary;
        }

        Trace.TraceInformation("LibBlueJay:ConnectAsync:Canceled at LoadPrimaryEndpoint");
        await Disconnect();
      }
      return false;
    }

    public override Task<bool> AuthenticateAsync(string authKey)
    {
      throw new NotImplementedException();
    }

    private void BLEDevice_EquipmentDiscovered(object sender, DeviceFoundEventArgs args)
    {
      Trace.TraceInformation("LibBlueJay:BLEDevice_EquipmentDiscovered " + args.DisplayName + " " + args.Address);
      RaiseDeviceFound(this, args);
    }

    /// <summary>
    /// Completes with true on Connected and false on Disconnected or ErrorOccurred; whichever comes
    /// first wins, because tearDown detaches all three handlers and TrySetResult ignores later
    /// calls.
    /// </summary>
    private async Task<bool> EstablishConnection(BluetoothPeripheral peripheral, CancellationToken cancellationToken)
    {
      Trace.TraceInformation("LibBlueJay:EstablishConnection:Enter");
      // Make tcs outside so it can be referecnced by the event handlers
      TaskCompletionSource<bool> tcs = new TaskCompletionSource<bool>();

      // Hook up the event handlers
      BLEDevice.Connected += onConnected;
      // Handlers are attached before Connect is called so an event raised during the call is not
      // missed.
      BLEDevice.ErrorOccurred += onError;
      BLEDevice.Disconnected += onDisconnected;

      // Kick off the connection procedure
      await BLEDevice.Connect(peripheral.Address, cancellationToken);
      // This waits only for the events; the token is not registered here, so cancellation depends
      // on Connect itself raising one of them.
      return await tcs.Task;

      void onConnected(object sender, EventArgs e)
      {
        Trace.TraceInformation("LibBlueJay:EstablishConnection:Connected");
        tearDown(true);
      }

      void onDisconnected(object sender, EventArgs e)
      {
        Trace.TraceInformation("LibBlueJay:EstablishConnection:Disconnected");
        tearDown(false);
      }

      void onError(object sender, BluetoothErrorCodes args)
      {
        Trace.TraceInformation("LibBlueJay:EstablishConnection:Error");
        tearDown(false);
      }

      void tearDown(bool isSuccess)
      {
        BLEDevice.Connected -= onConnected;
        BLEDevice.Disconnected -= onDisconnected;
        BLEDevice.ErrorOccurred -= onError;
        tcs.TrySetResult(isSuccess);
      }
    }

    /// <summary>
    /// Same one-shot pattern as EstablishConnection, with cancellation added so an endpoint that
    /// never reports can still be abandoned.
    /// </summary>
    private Task<bool> LoadPrimaryEndpoint(CancellationToken token)
    {
      Trace.TraceInformation($"LibBlueJay:LoadPrimaryEndpoint:Enter State = {BLEDevice.State}");
      // Make tcs outside so it can be referecnced by the event handlers
      TaskCompletionSource<bool> tcs = new TaskCompletionSource<bool>();
      CancellationTokenRegistration register = default(CancellationTokenRegistration);

      // Hook up the event handlers
      BLEDevice.CharacteristicsDiscovered += onCharacteristicsDiscovered;
      BLEDevice.ErrorOccurred += onError;
      BLEDevice.Disconnected += onDisconnected;

      // Registered after the handlers so a token already cancelled tears everything down at once
      // and yields false.
      register = token.Register(() => cancelDeviceLoad());

      // Kick off the connection procedure
      BLEDevice.LoadEndpoint(PrimaryGuid.ToString());
      return tcs.Task;

      void onCharacteristicsDiscovered(object sender, EventArgs e)
      {
        Trace.TraceInformation("LibBlueJay:LoadPrimaryEndpoint:CharDiscovered");
        tearDown(true);
      }

      void onError(object sender, BluetoothErrorCodes args)
      {
        Trace.TraceInformation("LibBlueJay:LoadPrimaryEndpoint:Error");
        tearDown(false);
      }

      void onDisconnected(object sender, EventArgs e)
      {
        Trace.TraceInformation("LibBlueJay:LoadPrimaryEndpoint:Disconnected");
        tearDown(false);
      }

      void cancelDeviceLoad()
      {
        Trace.TraceInformation("LibBlueJay:LoadPrimaryEndpoint:Cancelled");
        tearDown(false);
      }

      void tearDown(bool isSuccess)
      {
        // Disposing the registration stops a later cancel from running tearDown again after the
        // task has finished.
        register.Dispose();
        BLEDevice.CharacteristicsDiscovered -= onCharacteristicsDiscovered;
        BLEDevice.ErrorOccurred -= onError;
        BLEDevice.Disconnected -= onDisconnected;

        // Finish everything off.
        tcs.TrySetResult(isSuccess);
      }
    }

    /// <summary>
    /// Completes with true when the device reports Disconnected, false on error, on a refused
    /// disconnect, or when no device is present.
    /// </summary>
    private Task<bool> Disconnect()
    {
      Trace.TraceInformation("LibBlueJay:Disconnect:Enter");
      // Make tcs outside so it can be referecnced by the event handlers
      TaskCompletionSource<bool> tcs = new TaskCompletionSource<bool>();

      if (BLEDevice != null)
      {
        Trace.TraceInformation("LibBlueJay:Disconnect:Start");
        // Hook up the event handlers
        BLEDevice.Disconnected += onDisconnected;
        BLEDevice.ErrorOccurred += onError;

        // If the device refuses, no Disconnected event will come, so the task is finished here
        // instead of waiting forever.
        if (!BLEDevice.Disconnect())
        {
          Trace.TraceInformation("LibBlueJay:Disconnect returned false");
          tearDown(false);
        }
      }
      else tcs.SetResult(false);

      return tcs.Task;

      void onDisconnected(object sender, EventArgs e)
      {
        Trace.TraceInformation("LibBlueJay:Disconnect:Disconnected");
        tearDown(true);
      }

      void onError(object sender, BluetoothErrorCodes args)
      {
        Trace.TraceInformation("LibBlueJay:Disconnect:Error");
        tearDown(false);
      }

      void tearDown(bool isSuccess)
      {
        BLEDevice.Disconnected -= onDisconnected;
        BLEDevice.ErrorOccurred -= onError;

        tcs.TrySetResult(isSuccess);
      }
    }

    /// <summary>
    /// Attaches the discovery handler on entering a scanning state and detaches it on leaving one;
    /// both Scanning and ConnectedScanning count as scanning.
    /// </summary>
    private void BLEDevice_StateChanged(object sender, StateEventArgs args)
    {
      // Events are messy, but this should be relatively clean
      BLEStates currentState = args.State;

      // Our previous state was something we care about
      if (_previousState == BLEStates.Scanning || _previousState == BLEStates.ConnectedScanning)
      {
        // Check our new state.  If we are still one of those states, no change is needed.
        if (!(currentState == BLEStates.Scanning || currentState == BLEStates.ConnectedScanning))
        {
          // We are no longer scanning, so no need for this event anymore
          BLEDevice.EquipmentDiscovered -= BLEDevice_EquipmentDiscovered;
          // We are no longer scanning, tell the connector to throw it's own event
          RaiseScanningCompleted(currentState == BLEStates.Error ? BluetoothErrorCodes.BluetoothDevice : BluetoothErrorCodes.Success);
        }
      }

      // If we just switched to one of the states we care about, hook up an event to catch 'DeviceDiscovered'.
      // Coming from one of them, it is attached already.
      if ((currentState == BLEStates.Scanning || currentState == BLEStates.ConnectedScanning)
        && !(_previousState == BLEStates.Scanning || _previousState == BLEStates.ConnectedScanning))
        BLEDevice.EquipmentDiscovered += BLEDevice_EquipmentDiscovered;

      // Remembered so the next change can tell whether a scan just ended.
      _previousState = currentState;
    }

    private IBLEDevice BLEDevice
    {
      get { return (IBLEDevice)Implementation; }
    }
  }
}
