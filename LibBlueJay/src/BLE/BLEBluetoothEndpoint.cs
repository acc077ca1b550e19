/*
 * Wraps a connected BLE device, the shared Implementation cast to IBLEDevice, as an endpoint for
 * reading, writing, loading services and disconnecting. Device read and write events are relayed
 * to the base class through its Invoke methods, and writes are forwarded straight to the device.
 * One-shot device operations are turned into tasks with a TaskCompletionSource: handlers are
 * attached before the operation starts and detached by whichever event arrives first. The
 * constructor's handlers stay attached until Dispose(true) runs; the Disconnected handler also
 * removes itself on the first disconnect.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading.Tasks;

using LibBlueJay.API;
using LibBlueJay.Base;

namespace LibBlueJay.BLE
{
  /// <summary>
  /// Proof of concept!
  /// </summary>
  public class BLEBluetoothEndpoint : BluetoothEndpointBase
  {
    /// <summary>
    /// Set once cleanup has run, so later Dispose calls skip disposing the streams and detaching
    /// handlers again; base.Dispose is still called every time.
    /// </summary>
    private bool _disposed;
    private BluetoothStream _fastStream;
    private BluetoothStream _reliableStream;
    /// <summary>
    /// Service id used by GetDeviceInfoAsync both to load the service and to read its
    /// characteristic names and values.
    /// </summary>
    private const string DeviceInfoServiceId = "180a";

    public BLEBluetoothEndpoint(IBluetoothImplementation impl)
      : base(BluetoothTypes.BLE40, impl)
    {
      // These subscriptions are made on every new instance, including those created by
      // GetEndpointAsync, and are removed in Dispose(true).
      BLEDevice.Disconnected += BLEDevice_Disconnected;
      BLEDevice.ReliableCharacteristicsWritten += BLEDevice_ReliableCharacteristicsWritten;
    }

    /// <summary>
    /// Passes false so the finalizer leaves the streams and device events alone; only _disposed is
    /// set and the base is called.
    /// </summary>
    ~BLEBluetoothEndpoint()
    {
      Dispose(false);
    }

    protected override void Dispose(bool disposing)
    {
      System.Diagnostics.Trace.WriteLine("BLEBluetoothEndpoint::Disposing");
      if (!_disposed)
      {
        if (disposing)
        {
          _fastStream?.Dispose();
          _reliableStream?.Dispose();

          BLEDevice.Disconnected -= BLEDevice_Disconnected;
          BLEDevice.ReliableCharacteristicsWritten -= BLEDevice_ReliableCharacteristicsWritten;
        }
        _disposed = true;
      }
      base.Dispose(disposing);
    }

    #region Events

    /// <summary>
    /// Created on first access and reused afterwards; Dispose(true) disposes this same instance if
    /// it was ever created.
    /// </summary>
    public override BluetoothStream FastStream
    {
      get
      {
        if (_fastStream == null)
          _fastStream = new BluetoothStream(ReadWriteQualityTypes.Fast, this);

        return _fastStream;
      }
    }

    public override BluetoothStream ReliableStream
    {
      get
      {
        if (_reliableStream == null)
          _reliableStream = new BluetoothStream(ReadWriteQualityTypes.Reliable, this);

        return _reliableStream;
      }
    }

    /// <summary>
    /// Example: if the service offers characteristics a=1 and b=2, the result is {"a":"1","b":"2"}.
    /// If loading the service fails, the result is an empty string.
    /// </summary>
    public override async Task<string> GetDeviceInfoAsync()
    {
      if (await LoadServiceEndpoint(DeviceInfoServiceId))
      {
        var info = BLEDevice.GetCharacteristicsNameValue(DeviceInfoServiceId);

        return DictionaryToJson(info);
      }

      return string.Empty;
    }

    public override Task<bool> DisconnectAsync()
    {
      // Completes true once the device raises Disconnected. If Disconnect() returns false, the
      // handler is removed and false is returned at once.
      TaskCompletionSource<bool> tcs = new TaskCompletionSource<bool>();

      // Hook up the event handlers
      BLEDevice.Disconnected += ResolveDisconnectedTask;

      if (!BLEDevice.Disconnect())
      {
        System.Diagnostics.Trace.TraceInformation("BLEBluetoothEndpoint:::DisconnectAsync disconnect failed");
        BLEDevice.Disconnected -= ResolveDisconnectedTask;
        tcs.SetResult(false);
      }

      return tcs.Task;

      void ResolveDisconnectedTask(object sender, EventArgs args)
      {
        System.Diagnostics.Trace.TraceInformation("BLEBluetoothEndpoint:::DisconnectAsync disconnected");
        BLEDevice.Disconnected -= ResolveDisconnectedTask;
        tcs.TrySetResult(true);
      }
    }

    /// <summary>
    /// The new endpoint wraps the same Implementation object, so it shares the device and its
    /// events with this one. The result is null when the service cannot be loaded.
    /// </summary>
    public override async Task<IBluetoothEndpoint<BluetoothTypes>> GetEndpointAsync(string serviceid)
    {
      if (await LoadServiceEndpoint(serviceid))
        return new BLEBluetoothEndpoint(Implementation);

      return null;
    }

    /// <summary>
    /// Any quality other than Fast takes the reliable path. The handler is attached before reading
    /// starts so the first read is not missed; StopReadingStream with the same quality removes it.
    /// </summary>
    public override void StartReadingStream(ReadWriteQualityTypes quality)
    {
      if (quality == ReadWriteQualityTypes.Fast)
        BLEDevice.FastCharateristicsReadCompleted += BLEDevice_FastCharateristicsReadCompleted;
      else
        BLEDevice.ReliableCharateristicsReadCompleted += BLEDevice_ReliableCharateristicsReadCompleted;

      BLEDevice.StartReadingCharacteristics(quality);
    }

    public override void StopReadingStream(ReadWriteQualityTypes quality)
    {
      if (quality == ReadWriteQualityTypes.Fast)
        BLEDevice.FastCharateristicsReadCompleted -= BLEDevice_FastCharateristicsReadCompleted;
      else
        BLEDevice.ReliableCharateristicsReadCompleted -= BLEDevice_ReliableCharateristicsReadCompleted;

      BLEDevice.StopReadingCharacteristics(quality);
    }

    public override async Task WriteToStreamAsync(byte[] bytes, ReadWriteQualityTypes quality)
    {
      System.Diagnostics.Trace.WriteLine("BLEBluetoothEndpoint::WriteToStreamAsync enter");
      // Completion of the write is awaited on the device itself; reliable write confirmations also
      // arrive separately through ReliableCharacteristicsWritten.
      await BLEDevice.StartWritingCharacteristicsAsync(quality, bytes);
    }

    #endregion

    /// <summary>
    /// Completes true on CharacteristicsDiscovered and false when the device reports an error,
    /// such as a service it does not offer, or disconnects; whichever comes first unhooks all
    /// three handlers.
    /// </summary>
    private Task<bool> LoadServiceEndpoint(string serviceGuid)
    {
      TaskCompletionSource<bool> tcs = new TaskCompletionSource<bool>();

      BLEDevice.CharacteristicsDiscovered += onCharacteristicsDiscovered;
      BLEDevice.ErrorOccurred += onError;
      BLEDevice.Disconnected += onDisconnected;

      BLEDevice.LoadEndpoint(serviceGuid);
      return tcs.Task;

      void onCharacteristicsDiscovered(object sender, EventArgs e)
      {
        tearDown(true);
      }

      void onError(object sender, BluetoothErrorCodes args)
      {
        tearDown(false);
      }

      void onDisconnected(object sender, EventArgs e)
      {
        tearDown(false);
      }

      void tearDown(bool isSuccess)
      {
        BLEDevice.CharacteristicsDiscovered -= onCharacteristicsDiscovered;
        BLEDevice.ErrorOccurred -= onError;
        BLEDevice.Disconnected -= onDisconnected;
        tcs.TrySetResult(isSuccess);
      }
    }

    /// <summary>
    /// Keys and values are appended as-is between quotes. For {a:1, b:2}, the builder reaches
    /// {"a":"1","b":"2", before the trailing comma is removed.
    /// </summary>
    private string DictionaryToJson(IDictionary<string, string> dictionary)
    {
      if (dictionary == null) throw new ArgumentNullException("dictionary");

      StringBuilder sb = new StringBuilder("{");

      foreach (var item in dictionary)
      {
        sb.Append('"');
        sb.Append(item.Key);
        sb.Append("\":\"");
        sb.Append(item.Value);
        sb.Append("\",");
      }

      // The Count check stops an empty dictionary from losing its opening brace, so it yields {}.
      if (dictionary.Count > 0)
        sb.Remove(sb.Length - 1, 1);
      sb.Append('}');

      return sb.ToString();
    }

    private void BLEDevice_FastCharateristicsReadCompleted(object sender, BLECharateristicsReadEventArgs args)
    {
      InvokeFastBytesRead(args.Value);
    }

    private void BLEDevice_ReliableCharateristicsReadCompleted(object sender, BLECharateristicsReadEventArgs args)
    {
      InvokeReliableBytesRead(args.Value);
    }

    private void BLEDevice_ReliableCharacteristicsWritten(object sender, EventArgs e)
    {
      // Each reliable write is reported to the base with 0 as its argument.
      InvokeCharacteristicsWritten(0);
    }

    private void BLEDevice_Disconnected(object sender, EventArgs e)
    {
      // The handler removes itself, so this subscription raises InvokeDeviceDisconnected at most
      // once per instance.
      BLEDevice.Disconnected -= BLEDevice_Disconnected;
      InvokeDeviceDisconnected();
    }

    private IBLEDevice BLEDevice
    {
      // Cast on each access; an Implementation that is not an IBLEDevice throws
      // InvalidCastException here.
      get { return (IBLEDevice)Implementation; }
    }
  }
}
