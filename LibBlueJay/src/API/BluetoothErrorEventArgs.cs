using System;

namespace LibBlueJay.API
{
    /// <summary>
    /// Error codes that can occur when using bluetooth that the client should know about.
    /// </summary>
    public class BluetoothErrorEventArgs : EventArgs
    {
        /// <summary>
        /// Set only by the constructor.
        /// </summary>
        public BluetoothErrorCodes ErrorCode { get; }

        public BluetoothErrorEventArgs(BluetoothErrorCodes errorCode)
        {
            ErrorCode = errorCode;
        }
    }
}
