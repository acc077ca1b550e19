using System;

namespace LibBlueJay.BLE
{
  /// <summary>
  /// Data of a characteristic read.
  /// </summary>
  public class BLECharateristicsReadEventArgs : EventArgs
  {
    /// <summary>
    /// Identifies which characteristic produced the value.
    /// </summary>
    public Guid Name { get; set; }
    public byte[] Value { get; set; }
  }
}
