using System;
using System.Threading.Tasks;

namespace LibBlueJay.API
{
    /// <summary>
    /// Extensions to the public interface to allow the implementation class to function without having to implement internal methods
    /// </summary>
    internal interface IBluetoothEndpointInternal : IBluetoothEndpoint<BluetoothTypes>
    {
        void StartReadingStream(ReadWriteQualityTypes quality);
        Task WriteToStreamAsync(byte[] bytes, ReadWriteQualityTypes quality);
        void StopReadingStream(ReadWriteQualityTypes quality);

        event BytesReadHandler FastBytesRead;
        event BytesReadHandler ReliableBytesRead;
        /// <summary>
        /// Carries a long value that BluetoothStream passes on through its own WriteFinished event.
        /// </summary>
        event EventHandler<long> WriteFinished;
    }
}
