namespace Ox
{
    using System.Collections.Generic;

    /// <summary>
    /// Handles all packets and their header using the byte stream until there is
    /// no more data to process. Uses a circular byte buffer for queueing and
    /// parsing raw byte streams (such as TCP).
    /// </summary>
    public class Deserializer
    {
        /// <summary>
        /// Holds bytes not yet parsed; parsing state below persists across Process calls so a
        /// packet may arrive in pieces.
        /// </summary>
        private CircularBuffer m_circBuf;
        /// <summary>
        /// True while looking for a header. False means a header is consumed and its length and ID
        /// are waiting for the body.
        /// </summary>
        private bool m_parsingHeader;
        private byte m_version;
        private ushort m_headerPacketId;
        private ushort m_headerPacketLength;

        /// <param name="bufferCapacity">The number of bytes the deserializer can accumulate before needing to overwrite.</param>
        public Deserializer(int bufferCapacity)
        {
            // Throws for a capacity of 0 or less.
            m_circBuf = new CircularBuffer(bufferCapacity);
            m_parsingHeader = true;
            m_headerPacketId = 0;
            m_headerPacketLength = 0;
        }

        /// <summary>
        /// Adds a collection of bytes to the deserializer's internal byte queue for parsing.
        /// </summary>
        /// <param name="bytes">The bytes to accumulate onto its buffer ready for processing.</param>
        public bool Accumulate(IList<byte> bytes)
        {
            // True means unparsed bytes were overwritten. A partly consumed packet may then be
            // read from the wrong bytes and fail its CRC.
            return m_circBuf.Push(bytes);
        }

        /// <summary>
        /// Adds part of a collection of bytes to the deserializer's internal byte queue for parsing.
        /// </summary>
        /// <param name="bytes">The bytes to accumulate onto its buffer ready for processing.</param>
        /// <param name="count">How many bytes to add from the start of the given byte collection.</param>
        public bool Accumulate(IList<byte> bytes, int count)
        {
            return m_circBuf.Push(bytes, count);
        }

        /// <summary>
        /// Adds part of a collection of bytes to the deserializer's internal byte queue for parsing.
        /// </summary>
        /// <param name="bytes">The bytes to accumulate onto its buffer ready for processing.</param>
        /// <param name="start">The index of a byte in the collection to start adding from.</param>
        /// <param name="count">How many bytes after the given start index should be added.</param>
        public bool Accumulate(IList<byte> bytes, int start, int count)
        {
            return m_circBuf.Push(bytes, start, count);
        }

        /// <summary>
        /// Processes the queued byte stream and returns whether a packet was extracted
        /// and written out successfully. This function can be called repeatedly inside of 
        /// a loop until it returns <b>false</b> to receive as many processed packets as
        /// possible immediately. Registering for the OnPacketReceived event is recommended
        /// as well for a more event-driven approach where the function call is abstracted.
        /// </summary>
        /// <param name="packet">The packet object to write the processed bytes to (used as a buffer).</param>
        /// <returns>Whether processing succeeded.</returns>
        public bool Process(ref Packet packet)
        {
            // Writes into the given instance, which is cleared only when a packet is produced.
            return Process<Packet>(ref packet);
        }

        /// <summary>
        /// Type-specific version of the other Process() method
        /// </summary>
        /// <param name="packet">Referenced packet that is populated with new data if processing succeeds.</param>
        /// <typeparam name="T">Packet type that is being populated.</typeparam>
        /// <returns>Whether processing succeeded or not and the given packet is populated with new data.</returns>
        public bool Process<T>(ref T packet) where T : Packet, new()
        {
            // Process the header to get the version, packet id, and expected packet length
            if (ProcessHeader())
            {
                // Read the bytes as specified in the header
                byte[] packetBytes = ProcessBodyAndFooter();
                
                // Assuming that everything worked out
                if (null != packetBytes)
                {
                    // Clean it up and populate the internal buffer
                    packet.Clear();
                    // ID and version come from the stored header fields, set when ProcessHeader
                    // last succeeded.
                    packet.ID = m_headerPacketId;
                    packet.Version = m_version;
                    packet.AddData(packetBytes);

                    // Okay to proceed
                    return true;
                }
            }

            // False covers both incomplete data and a rejected body; the two are not told apart.
            return false;
        }

        /// <summary>
        /// Processes the queued byte stream and returns a processed packet object
        /// if processing was successful. This function can be called repeatedly inside 
        /// of a loop until it returns <b>null</b> to receive as many processed 
        /// packets as possible immediately. Registering for the OnPacketReceived event
        /// is recommended as well for a cleaner event-driven approach.
        /// </summary>
        /// <returns>Processed packet, or null if no packet could be processed.</returns>
        public Packet Process()
        {
            return Process<Packet>();
        }

        /// <summary>
        /// Type-specific version of the other Process() method
        /// </summary>
        /// <typeparam name="T">Packet type to instantiate and attempt to populate.</typeparam>
        /// <returns>Processed packet of the specified type if successful, or otherwise null.</returns>
        public T Process<T>() where T : Packet, new()
        {
            // A fresh instance is made on each call, so packets handed back are never reused.
            T packet = new T();
            return Process(ref packet) ? packet : null;
        }

        /// <summary>
        /// Continually processes byte stream until nothing is left. After each individual 
        /// packet is processed, the OnPacketReceived event is raised implicitly and
        /// synchronously. This is recommended to be used in a separate thread if
        /// communicating over a live stream of raw bytes.
        /// </summary>
        public void ProcessCallback()
        {
            ProcessCallback<Packet>();
        }

        /// <summary>
        /// Type-specific version of the other Process() method
        /// </summary>
        /// <typeparam name="T">Packet type to instantiate and attempt to populate.</typeparam>
        public void ProcessCallback<T>() where T : Packet, new()
        {
            T packet;
            int queued;
            // Goes on past a packet that fails its CRC, and stops once a call gives no packet and
            // uses no byte, so unparsed bytes stay queued for later.
            do
            {
                queued = NumBytesQueued;
                while (null != (packet = Process<T>()))
                {
                    // Copying to a local keeps the null check and the call on the same delegate if
                    // a handler unsubscribes in between.
                    var callback = OnPacketReceived;
                    if (null != callback) callback(packet);
                }
            } while (NumBytesQueued < queued);
        }

        /// <value>The maximum number of bytes the internal byte queue can hold.</value>
        public int Capacity
        {
            get
            {
                return m_circBuf.Capacity;
            }
        }
        
        /// <value>How many bytes are currently in the internal byte queue.</value>
        public int NumBytesQueued
        {
            get
            {
                return m_circBuf.NumBytesQueued;
            }
        }

        /// <value>How many bytes there are remaining in the internal byte queue before it's full.</value>
        public int NumBytesRemaining
        {
            get
            {
                return m_circBuf.NumBytesRemaining;
            }
        }

        /// <summary>
        /// Resets the deserializer's internal byte queue so that all the bytes stored
        /// within it are marked for deletion, shifting head and tail to the beginning.
        /// </summary>
        public void Clear()
        {
            m_circBuf.Clear();
            // Header fields are left stale, but they are rewritten before any body is read again.
            m_parsingHeader = true;
        }

        /// <summary>
        /// Delegate type to notify when a packet is received.
        /// </summary>
        /// <param name="packet">The received packet.</param>
        public delegate void PacketReceivedHandler(Packet packet);
        /// <summary>
        /// Event receiver to be notified on the Process() callback when a packet is received.
        /// </summary>
        public event PacketReceivedHandler OnPacketReceived;

        // Private Helper Methods //

        private bool ProcessHeader()
        {
            // Stays false when fewer than a header's worth of valid bytes remain; any bytes
            // scanned are dropped.
            bool result = false;

            if (m_parsingHeader)
            {
                // This loop is a soft exception breaker, such that any recoverable errors in  
                // packet reading will just cause a silent failure and make the loop run again; 
                // conversely a successful read of a header will break out of the loop. It will 
                // keep repeating as long as there are still bytes queued.
                while (m_circBuf.NumBytesQueued >= Definitions.PacketHeaderSize)
                {
                    // Start bytes are not escaped, so the same value inside a body can look like a
                    // header; the checksum filters most of these.
                    byte startByte = m_circBuf.Peek();
                    if (startByte == Definitions.PacketStartByte)
                    {
                        // Found a start byte, so load the header into memory.
                        byte[] headerMem = m_circBuf.Peek(Definitions.PacketHeaderSize);

                        // See if the detected header is valid using its rolling checksum
                        if (headerMem[6] == Checksum.Calculate(headerMem, 6) /* Less 1 for the length of the checksum itself */)
                        {
                            // Okay, it looks like it's correct so far! Populate the struct:
                            // [start (1)] [version (1)] [id (2)] [length (2)] [checksum (1)]
                            m_version = headerMem[1];
                            // ID and length are little-endian: the low byte comes first.
                            m_headerPacketId = MakeU16(headerMem[2], headerMem[3]);
                            // Example: bytes 0x10, 0x00 give a length of 16.
                            m_headerPacketLength = MakeU16(headerMem[4], headerMem[5]);

                            // We've successfully parsed the header, so remove it from the buffer.
                            m_circBuf.Ignore(Definitions.PacketHeaderSize);

                            // If this packet is too big, it is NOT valid!
                            if (m_headerPacketLength + Definitions.PacketFooterSize > m_circBuf.Capacity)
                            {
                                // A body this large could never fit, so the whole queue is
                                // dropped, including any bytes after the header.
                                m_circBuf.Clear();
                                continue;
                            }

                            // Yep, it's valid so far; move onto the rest of the payload.
                            m_parsingHeader = false;

                            // ...and also indicate that we should just jump back to the top of the function!
                            result = true;

                            // ...and get out of the parsing loop.
                            break;
                        }
                        else
                        {
                            // The packet is bad for some reason, so get rid of the target byte.
                            m_circBuf.Ignore();

                            // ...and then continue through the loop again.
                        }
                    }
                    else
                    {
                        // Undesirable byte.

                        // Remove the target byte and continue through the loop again.
                        m_circBuf.Ignore();
                    }
                }
            }
            else
            {
                // This packet's header was valid already.
                result = true;
            }

            // True also when a header from an earlier call is still waiting for its body.
            return result;
        }

        /// <summary>
        /// Returns null both while waiting for more bytes and when the CRC fails; only the CRC
        /// failure resets to header search.
        /// </summary>
        private byte[] ProcessBodyAndFooter()
        {
            if (!m_parsingHeader)
            {
                // Make sure the expected packet payload section has enough bytes in it.
                // If the entire packet was received, all of these conditions should pass just fine,
                // and if not, then the packet will just be tried to parse once the rest of it comes in.
                if (m_circBuf.NumBytesQueued >= m_headerPacketLength + Definitions.PacketFooterSize)
                {
                    // Load the packet into memory, and the footer separately.
                    byte[] packetMem = m_circBuf.Pop(m_headerPacketLength);
                    // Body and footer are removed even if the CRC fails. A bad packet is dropped
                    // whole and the scan does not resume inside it.
                    byte[] footerMem = m_circBuf.Pop(Definitions.PacketFooterSize);

                    // Get the checksum out of the footer.
                    ushort writtenChecksum = MakeU16(footerMem[0], footerMem[1]);

                    // Check to see if the written checksum matches the actual checksum.
                    if (writtenChecksum == CRC.Calculate(packetMem, m_headerPacketLength))
                    {
                        // The packet seems to be valid, so we're ready to start the next packet.
                        m_parsingHeader = true;

                        // Tested okay; store it as currently in-processing so that it's ready to be claimed.
                        return packetMem;
                    }
                    else
                    {
                        // The packet was corrupt; look for the next header.
                        m_parsingHeader = true;
                    }
                }
            }

            // m_parsingHeader keeps its value here, so a partial body is tried again once more
            // bytes arrive.
            return null;
        }

        // Combine two byte-sized values into a little-endian ushort.
        private static ushort MakeU16(byte lsb, byte msb)
        {
            // Example: lsb 0x34 and msb 0x12 give 0x1234.
            return (ushort)(lsb | (msb << 8));
        }
    }
}
