using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;

namespace LibBlueJay.API
{
    /// <summary>
    /// Wraps one endpoint channel, either Fast or Reliable, as a byte stream. Outgoing bytes are
    /// buffered in a queue and incoming bytes in another queue, and each queue exists only if its
    /// direction was enabled at construction.
    /// </summary>
    public class BluetoothStream : IDisposable
    {
        private bool disposedValue = false;
        private IBluetoothEndpointInternal _internalEndpoint;
        private IBluetoothEndpoint<BluetoothTypes> _endpoint;
        private bool _enableReading = false;
        private ConcurrentQueue<byte> _writeQueue = null;
        private ConcurrentQueue<byte> _readQueue = null;

        /// <summary>
        /// These events start unsignalled. VerifiedWriteAsync resets them before each send, so a
        /// signal left over from an earlier write cannot end the wait early.
        /// </summary>
        private ManualResetEvent _writeFinishedEvent = new ManualResetEvent(false);
        private ManualResetEvent _disconnectedEvent = new ManualResetEvent(false);
        private ManualResetEvent _writeFailedEvent = new ManualResetEvent(false);

        /// <summary>
        /// Lets one send at a time take bytes from the write queue and write them, so the bytes
        /// reach the endpoint whole and in the order they were queued.
        /// </summary>
        private readonly SemaphoreSlim _sendLock = new SemaphoreSlim(1, 1);

        public EventHandler<long> WriteFinished;
        public event BytesReadHandler BytesRead;
        public event ErrorOccurredHandler ErrorOccured;

        #region Public Properties

        public ReadWriteQualityTypes QualityType { get; }
        public bool CanWrite { get; }
        public bool CanRead { get; }
        public bool IsDataAvailable
        {
            get { return _readQueue != null && !_readQueue.IsEmpty; }
        }

        /// <summary>
        /// Setter only. Changing the value subscribes to or unsubscribes from the matching read
        /// event, and setting the same value twice does nothing. Throws if the stream was built
        /// without reading.
        /// </summary>
        public bool EnableReading
        {
            set
            {
                if(!CanRead)
                {
                    throw new InvalidOperationException("Stream not constructed to read");
                }

                if(_enableReading != value)
                {
                    _enableReading = value;

                    if (value == true)
                    {
                        StartReadingData();
                    }
                    else
                    {
                        StopReadingData();
                    }
                }
            }
        }
        #endregion

        #region Constructor
        public BluetoothStream(ReadWriteQualityTypes qualityType,  IBluetoothEndpoint<BluetoothTypes> endPoint, bool canRead = true, bool canWrite = true)
        {
            if(endPoint == null)
            {
                throw new ArgumentNullException("endPoint");
            }

            _endpoint = endPoint;

            QualityType = qualityType;
            CanRead = canRead;
            CanWrite = canWrite;

            // The cast throws InvalidCastException unless the endpoint also implements
            // IBluetoothEndpointInternal.
            _internalEndpoint = (IBluetoothEndpointInternal) endPoint;

            InitStream();
        }
        #endregion

        #region Destructor
        ~BluetoothStream()
        {
            Dispose(false);
        }
        #endregion

        #region IDisposable Support
        public void Dispose()
        {
            Dispose(true);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                Trace.WriteLine("BluetoothStream::Disposing");
                if (disposing)
                {
                    // Stopping reading can throw, and that must not abort the rest of the
                    // unsubscribing, so any exception is swallowed here.
                    if (CanRead)
                    {
                        try
                        {
                            EnableReading = false;
                        }
                        catch(Exception)
                        {
                        }
                    }

                    if (CanWrite)
                    {
                        _internalEndpoint.WriteFinished -= _internalEndpoint_WriteFinished;
                    }

                    _internalEndpoint.ErrorOccured -= _internalEndpoint_ErrorOccured;
                    _internalEndpoint.DeviceDisconnected -= _internalEndpoint_DeviceDisconnected;
                }

                disposedValue = true;
            }
        }
        #endregion

        #region Public Methods

        /// <summary>
        /// Copies up to size bytes that have already arrived and does not wait for more. It returns
        /// the number copied, which can be 0. A size of -1 means the rest of the buffer from the
        /// offset.
        /// </summary>
        public int Read(byte[] buffer, int bufferOffset = 0, int size = -1)
        {
            size = ValidateBufferParameters(buffer, bufferOffset, size);
            int readCount = 0;
            byte val = 0;

            for (int index = bufferOffset; index < bufferOffset + size; index++)
            {
                if (!_readQueue.TryDequeue(out val))
                {
                    break;
                }
                buffer[index] = val;
                readCount++;
            }

            return readCount;
        }

        /// <summary>
        /// Queues the bytes and starts a send without waiting for it, so any write error is not
        /// seen by the caller.
        /// </summary>
        public void EnqueueWrite(byte[] buffer, int bufferOffset = 0, int size = -1)
        {
            size = ValidateBufferParameters(buffer, bufferOffset, size);
            for (int index = bufferOffset; index < bufferOffset + size; index++)
            {
                _writeQueue.Enqueue(buffer[index]);
            }

            Task.Run(SendQueueToDevice);
        }

        /// <summary>
        /// Returns true only if the endpoint reports WriteFinished before the device disconnects,
        /// the endpoint reports FailedToWrite or the token is cancelled; any of those ends the
        /// wait, and only the first gives true.
        /// </summary>
        public async Task<bool> VerifiedWriteAsync(byte[] buffer, int bufferOffset, int size, CancellationToken token)
        {
            size = ValidateBufferParameters(buffer, bufferOffset, size);
            Trace.WriteLine($"BluetoothStream::VerifiedWriteAysnc Enter size {size}");
            // The events are reset before the bytes are queued, so a completion that arrives
            // during the send is not lost, even when a background send takes these bytes first.
            _disconnectedEvent.Reset();
            _writeFinishedEvent.Reset();
            _writeFailedEvent.Reset();

            for (int index = bufferOffset; index < bufferOffset + size; index++)
            {
                _writeQueue.Enqueue(buffer[index]);
            }

            await SendQueueToDevice();

            Trace.WriteLine("BluetoothStream::VerifiedWriteAysnc Post sent");
            WaitHandle[] handles = new WaitHandle[] { _writeFinishedEvent, _disconnectedEvent, _writeFailedEvent, token.WaitHandle };
            return WaitHandle.WaitAny(handles) == 0;
        }

        public void Close()
        {
            Flush();
            _internalEndpoint.StopReadingStream(QualityType);
        }

        public void Flush()
        {
            // Runs the async flush on a pool thread and blocks until it finishes, which avoids a
            // deadlock on a captured synchronization context.
            Task.Run(() => FlushAsync()).GetAwaiter().GetResult();
        }

        public async Task FlushAsync()
        {
            await SendQueueToDevice();
        }
        #endregion

        #region Private Methods

        private void InitStream()
        {
            if (CanWrite)
            {
                _internalEndpoint.WriteFinished += _internalEndpoint_WriteFinished;
            }

            _internalEndpoint.ErrorOccured += _internalEndpoint_ErrorOccured;
            _internalEndpoint.DeviceDisconnected += _internalEndpoint_DeviceDisconnected;
            InitQueues();
        }

        private void _internalEndpoint_BytesRead(object sender, byte[] bytes)
        {
            foreach (var b in bytes)
            {
                _readQueue.Enqueue(b);
            }

            BytesRead?.Invoke(this, bytes);
        }

        private void _internalEndpoint_ErrorOccured(object sender, BluetoothErrorCodes e)
        {
            Trace.WriteLine($"BluetoothStream::Internal Error {e}");
            // A failed write releases a waiting VerifiedWriteAsync with false.
            if (e == BluetoothErrorCodes.FailedToWrite)
            {
                _writeFailedEvent.Set();
            }
            ErrorOccured?.Invoke(this, e);
        }

        private void _internalEndpoint_DeviceDisconnected(object sender, EventArgs e)
        {
            Trace.WriteLine("BluetoothStream::DeviceDisconnected");
            _disconnectedEvent.Set();
        }

        private void _internalEndpoint_WriteFinished(object sender, long e)
        {
            Trace.WriteLine("BluetoothStream::WriteFinished");
            _writeFinishedEvent.Set();
            WriteFinished?.Invoke(this, e);
        }

        /// <summary>
        /// Initialize the read and write queues if applicable.
        /// </summary>
        private void InitQueues()
        {
            if (CanWrite)
            {
                _writeQueue = new ConcurrentQueue<byte>();
            }

            if (CanRead)
            {
                _readQueue = new ConcurrentQueue<byte>();
            }
        }

        /// <summary>
        /// Check the given arguments for values that are invalid and return the validated size of the original buffer
        /// </summary>
        private static int ValidateBufferParameters(byte[] buffer, int bufferOffset, int size)
        {
            // An empty buffer is rejected the same way as null. Example: with a length of 10,
            // offset 4 and size 6 pass, but offset 4 and size 7 throws. The -1 default means the
            // rest of the buffer from the offset, which must not be empty.
            if (buffer == null || buffer.Length == 0)
            {
                throw new ArgumentNullException("buffer");
            }

            if (bufferOffset < 0)
            {
                throw new ArgumentException("Invalid value for bufferOffset");
            }

            if (size <= 0)
            {
                if (size == -1)
                {
                    size = buffer.Length - bufferOffset;
                }
                else
                {
                    throw new ArgumentOutOfRangeException("Invalid value for size");
                }
            }

            if (size <= 0 || bufferOffset + size > buffer.Length)
            {
                throw new ArgumentOutOfRangeException("bufferOffset + size is greater than the length of the buffer");
            }

            return size;
        }

        /// <summary>
        /// sends all the data in the queue to a device
        /// </summary>
        private async Task SendQueueToDevice()
        {
            // Takes a snapshot of the count so bytes queued concurrently wait for the next send.
            // Sends wait for each other, so a send that finds the queue already emptied sends
            // nothing. Exceptions are logged and rethrown.
            await _sendLock.WaitAsync();
            try
            {
                int queueCount = _writeQueue.Count;
                byte[] bytes = new byte[queueCount];
                int dequeued = 0;
                byte val;
                while (dequeued < queueCount && _writeQueue.TryDequeue(out val))
                {
                    bytes[dequeued++] = val;
                }

                if (dequeued > 0)
                {
                    Array.Resize(ref bytes, dequeued);
                    try
                    {
                        Trace.WriteLine($"BluetoothStream::SendQueueToDevice icount {dequeued}");
                        await _internalEndpoint.WriteToStreamAsync(bytes, QualityType);
                    }
                    catch (Exception ex)
                    {
                        Trace.WriteLine("BluetoothStream::SendQueueToDevice ex " + ex.Message);
                        throw;
                    }
                }
            }
            finally
            {
                _sendLock.Release();
            }
        }

        /// <summary>
        /// responsible for kicking off the data processing in the background
        /// </summary>
        private void StartReadingData()
        {
            // Subscribe first, then start the stream, so the first bytes are not missed.
            if (QualityType == ReadWriteQualityTypes.Fast)
            {
                _internalEndpoint.FastBytesRead += _internalEndpoint_BytesRead;
            }
            else
            {
                _internalEndpoint.ReliableBytesRead += _internalEndpoint_BytesRead;
            }
            _internalEndpoint.StartReadingStream(QualityType);
        }

        /// <summary>
        /// tells the device to stop pumping content into this object
        /// </summary>
        private void StopReadingData()
        {
            if (QualityType == ReadWriteQualityTypes.Fast)
            {
                _internalEndpoint.FastBytesRead -= _internalEndpoint_BytesRead;
            }
            else
            {
                _internalEndpoint.ReliableBytesRead -= _internalEndpoint_BytesRead;
            }

            _internalEndpoint.StopReadingStream(QualityType);
        }
        #endregion
    }
}
