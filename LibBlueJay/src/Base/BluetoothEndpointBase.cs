/*
 * Shared base for Bluetooth endpoints. It holds the transport type and implementation, declares
 * the abstract read, write and endpoint operations, and owns the public events. Subclasses raise
 * those events through the protected Invoke helpers. The constructor attaches to the
 * implementation's ErrorOccurred and relays each code as ErrorOccured until Dispose detaches it.
 */
using LibBlueJay.API;
using System;
using System.Diagnostics;
using System.Threading.Tasks;

namespace LibBlueJay.Base
{
    public abstract class BluetoothEndpointBase : IBluetoothEndpoint<BluetoothTypes>, IDisposable, IBluetoothEndpointInternal
    {
        /// <summary>
        /// A null implementation is rejected before anything is attached, so Implementation is
        /// never null afterwards.
        /// </summary>
        public BluetoothEndpointBase(BluetoothTypes type, IBluetoothImplementation impl)
        {
            if (impl == null)
                throw new ArgumentNullException("impl");

            BluetoothType = type;
            Implementation = impl;

            Implementation.ErrorOccurred += Implementation_ErrorOccured;            
        }

        /// <summary>
        /// A finalizer call passes false, which skips detaching from Implementation because that
        /// object may already be finalized.
        /// </summary>
        ~BluetoothEndpointBase()
        {
            Dispose(false);
        }

        #region Public Properties

        public BluetoothTypes BluetoothType { get; }
        public IBluetoothImplementation Implementation { get; }

        public abstract BluetoothStream FastStream { get; }
        public abstract BluetoothStream ReliableStream { get; }

        #endregion

        #region Endpoint Methods

        public abstract Task<string> GetDeviceInfoAsync();
        public abstract Task<bool> DisconnectAsync();
        public abstract Task<IBluetoothEndpoint<BluetoothTypes>> GetEndpointAsync(string serviceid);
        public abstract void StartReadingStream(ReadWriteQualityTypes quality);
        public abstract void StopReadingStream(ReadWriteQualityTypes quality);

        #endregion

        #region Streaming
        public abstract Task WriteToStreamAsync(byte[] bytes, ReadWriteQualityTypes quality);
        public event BytesReadHandler FastBytesRead;
        public event BytesReadHandler ReliableBytesRead;
        public event EventHandler<long> WriteFinished;
        public event EventHandler DeviceDisconnected;
        #endregion

        public event ErrorOccurredHandler ErrorOccured;

        #region IDisposable Support
        private bool disposedValue = false; // To detect redundant calls

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// disposedValue makes repeated calls do nothing. Only an explicit Dispose removes the
        /// relay handler, so a disposed endpoint stops forwarding errors.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                Trace.WriteLine("BluetoothEndpointBase::Disposing");

                if (disposing)
                {
                    Implementation.ErrorOccurred -= Implementation_ErrorOccured;
                }

                disposedValue = true;
            }
        }
        #endregion

        #region private methods

        #region Invoke Helpers

        /// <summary>
        /// The long is passed through unchanged. Its meaning is set by the subclass that calls
        /// this.
        /// </summary>
        protected void InvokeCharacteristicsWritten(long arg)
        {
            WriteFinished?.Invoke(this, arg);
        }
        protected void InvokeFastBytesRead(byte[] arg)
        {
            FastBytesRead?.Invoke(this, arg);
        }
        protected void InvokeReliableBytesRead(byte[] arg)
        {
            ReliableBytesRead?.Invoke(this, arg);
        }

        protected void InvokeDeviceDisconnected()
        {
            DeviceDisconnected?.Invoke(this, new EventArgs());
        }

        #endregion

        /// <summary>
        /// Rewrites the sender as this endpoint, so subscribers see the endpoint rather than the
        /// implementation.
        /// </summary>
        private void Implementation_ErrorOccured(object sender, BluetoothErrorCodes e)
        {
            ErrorOccured?.Invoke(this, e);
        }

        #endregion
    }
}
