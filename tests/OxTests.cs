/*
 * Tests a framed packet library with xUnit: values and attributed objects are added to a packet,
 * serialized into a frame, and read back with Get in the same order. The frame holds a start byte,
 * a header, little-endian data and a CRC. The Frame helper builds frames by hand, and Serialize
 * output is compared with them byte for byte, so the helper fixes the wire layout the tests
 * expect. The deserializer tests feed whole frames, partial frames and noise through Accumulate,
 * take packets out with the Process variants, and check what stays queued. The CRC, the XOR
 * checksum and the circular buffer are also tested on their own with worked values.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text;
using Ox;
using Xunit;

namespace Tests
{
    public class OxTests
    {
        /// <summary>
        /// Members with an Index are written first in Index order (A, B, Sum, Marker), and
        /// unindexed ones follow, here Y before Z although Z is declared first. NotSerialized has
        /// no attribute and is left out, as the first test's expected bytes show.
        /// </summary>
        public class Reading
        {
            [OxSerializable] public byte Z;
            [OxSerializable] public byte Y;
            [OxSerializable(Index = 1)] public short B { get; set; }
            [OxSerializable(Index = 0)] public byte A;
            /// <summary>
            /// A get-only property is still written: with A = 5 and Z = 9 it gives 14.
            /// </summary>
            [OxSerializable(Index = 2)] public byte Sum => (byte)(A + Z);
            /// <summary>
            /// A const member is written too, which is where the 0x7E in the expected data comes
            /// from.
            /// </summary>
            [OxSerializable(Index = 3)] public const byte Marker = 0x7E;
            public byte NotSerialized;
        }

        /// <summary>
        /// Lets a test call SetAt to overwrite a value already placed in a serialized packet.
        /// </summary>
        private class ListPacket : Packet
        {
            public void SetList(int index, List<byte> list)
            {
                SetAt(index, list);
            }
        }

        /// <summary>
        /// Builds the expected wire bytes: 0xFE, the version, the ID and the data length (both low
        /// byte first), a check byte, then the data and its CRC, low byte first. A frame is
        /// therefore always 9 bytes longer than its data.
        /// </summary>
        private static byte[] Frame(byte version, ushort id, params byte[] data)
        {
            var bytes = new List<byte> { 0xFE, version, (byte)id, (byte)(id >> 8), (byte)data.Length, (byte)(data.Length >> 8) };
            // This runs before the data is added, so the XOR covers only the six header bytes.
            bytes.Add(bytes.Aggregate((a, b) => (byte)(a ^ b)));
            bytes.AddRange(data);
            ushort crc = CRC.Calculate(data);
            bytes.Add((byte)crc);
            bytes.Add((byte)(crc >> 8));
            return bytes.ToArray();
        }

        [Fact]
        public void SerializeWritesHeaderDataAndCrc()
        {
            var packet = new ApplicationPacket();
            packet.ID = 0x1234;
            packet.Add((byte)0xAB);
            packet.Add((ushort)0x0102);
            packet.Add(new Reading { Z = 9, Y = 8, B = 0x0706, A = 5, NotSerialized = 1 });
            packet.Add(new ushort[] { 3, 4 });
            packet.Add(new List<byte> { 7 });

            // Data is 0xAB, then 0x0102 little-endian, then the Reading as A, B, Sum, Marker, Y,
            // Z. The ushort array and the list each follow as a 2-byte element count and their
            // elements. That makes 1 + 2 + 7 + 6 + 3 = 19 bytes, the DataLength checked below.
            byte[] expected = Frame(2, 0x1234, 0xAB, 0x02, 0x01, 5, 0x06, 0x07, 14, 0x7E, 8, 9, 2, 0, 3, 0, 4, 0, 1, 0, 7);
            Assert.Equal(expected, packet.Serialize());
            packet.Serialize(out ReadOnlyCollection<byte> readOnly);
            packet.Serialize(out List<byte> list);
            Assert.Equal(expected, readOnly);
            Assert.Equal(expected, list);
            Assert.Equal(19, packet.DataLength);

            // A plain packet takes Definitions.Version.Minor as its version. ApplicationPacket
            // defaults to 2, as the Frame call above assumes, or takes the version from its
            // constructor.
            Assert.Equal((byte)Definitions.Version.Minor, new Packet().Version);
            Assert.Equal(5, new ApplicationPacket(5).Version);
        }

        [Fact]
        public void SettingIdOnSerializedPacketReserializesLikeAFreshPacket()
        {
            var packet = new Packet();
            packet.Add(42);
            packet.Serialize();
            // Setting ID after Serialize must give the same frame as setting it before any data,
            // so the header and its check byte have to be rebuilt; the int takes 4 data bytes.
            packet.ID = 7;

            var fresh = new Packet();
            fresh.ID = 7;
            fresh.Add(42);
            Assert.Equal(fresh.Serialize(), packet.Serialize());
            Assert.Equal(4, packet.DataLength);
        }

        [Fact]
        public void AddAfterSerializeReplacesTheCrcWithData()
        {
            var packet = new Packet();
            packet.Add((byte)1);
            packet.Serialize();
            // Data added after Serialize goes where the CRC was, and the next Serialize writes a
            // new CRC. The data becomes 1, 2, then the array as count 1, 0 and element 3.
            packet.Add((byte)2);
            packet.Add(new byte[] { 3 });

            Assert.Equal(Frame(packet.Version, 0, 1, 2, 1, 0, 3), packet.Serialize());

            // A collection written inside a serialized packet keeps the length.
            var listPacket = new ListPacket();
            listPacket.Add(new List<byte> { 1, 2 });
            listPacket.Add((byte)9);
            listPacket.Serialize();
            // Index 0 overwrites the 2, 0, 1, 2 written for the first list with 2, 0, 3, 4, and
            // the 9 after it stays in place.
            listPacket.SetList(0, new List<byte> { 3, 4 });
            Assert.Equal(Frame(listPacket.Version, 0, 2, 0, 3, 4, 9), listPacket.Serialize());
        }

        [Fact]
        public void GetReadsValuesBackInOrder()
        {
            var packet = new Packet();
            packet.Add(true); packet.Add((byte)1); packet.Add((ushort)2); packet.Add(3u); packet.Add(4ul);
            packet.Add((sbyte)-5); packet.Add((short)-6); packet.Add(-7); packet.Add(-8L); packet.Add(9.5f); packet.Add(10.25);
            packet.Add(new Reading { Z = 1, Y = 2, B = 3, A = 4 });
            packet.Add(new List<int> { 11, 12 });
            packet.Add(new byte[] { 13, 14 });
            // This 99 is passed over with Skip rather than read.
            packet.Add((byte)99);
            packet.Add((byte)15);
            packet.Serialize();

            bool b = false; byte u8 = 0; ushort u16 = 0; uint u32 = 0; ulong u64 = 0;
            sbyte s8 = 0; short s16 = 0; int s32 = 0; long s64 = 0; float f = 0; double d = 0;
            // The reads must follow the Add order and types exactly, because each Get continues
            // where the one before it stopped.
            packet.Get(ref b); packet.Get(ref u8); packet.Get(ref u16); packet.Get(ref u32); packet.Get(ref u64);
            packet.Get(ref s8); packet.Get(ref s16); packet.Get(ref s32); packet.Get(ref s64); packet.Get(ref f); packet.Get(ref d);
            Assert.Equal((true, (byte)1, (ushort)2, 3u, 4ul), (b, u8, u16, u32, u64));
            Assert.Equal(((sbyte)-5, (short)-6, -7, -8L, 9.5f, 10.25), (s8, s16, s32, s64, f, d));

            var reading = new Reading();
            var list = new List<int>();
            var array = new byte[2];
            packet.Get(reading);
            packet.Get(list);
            packet.Get(array);
            Assert.Equal((1, 2, 3, 4), (reading.Z, reading.Y, reading.B, reading.A));
            Assert.Equal(new[] { 11, 12 }, list);
            Assert.Equal(new byte[] { 13, 14 }, array);

            packet.Skip(1);
            packet.Get(ref u8);
            Assert.Equal(15, u8);
            // The CRC is never read as data.
            Assert.Throws<PacketOutOfRangeException>(() => packet.Get(ref u8));
            Assert.Throws<PacketOutOfRangeException>(() => packet.Skip(1));
        }

        [Fact]
        public void PacketErrorPaths()
        {
            var packet = new Packet();
            Assert.Throws<PacketStringNotSupportedException>(() => packet.Add("text"));
            packet.Add(new byte[2]);
            // An array whose length differs from the stored count (3 against 2) makes Get throw
            // instead of reading part of it.
            Assert.Throws<PacketInvalidArrayException>(() => packet.Get(new byte[3]));
            packet.Clear();
            // The array writes 2 + 65523 = 65525 data bytes. One more byte reaches 65526, which
            // with the 7-byte header and the 2-byte CRC makes 65535. The 4-byte int does not fit,
            // yet the failed Add still leaves room for the byte after it.
            packet.Add(new byte[65523]);
            Assert.Throws<PacketBufferFullException>(() => packet.Add(0));
            packet.Add((byte)1);
            Assert.Throws<PacketBufferFullException>(() => packet.Add((byte)1));
        }

        [Fact]
        public void DeserializerGivesBackPacketsFromPieces()
        {
            var first = new ApplicationPacket(3) { ID = 0x0201 };
            first.Add(1234);
            first.Add(new List<ushort> { 5, 6 });
            var second = new Packet { ID = 9 };
            second.Add(2.5);
            // Four frames back to back (first, second, first, second), which three different
            // Process calls later drain in that order.
            byte[] stream = first.Serialize().Concat(second.Serialize()).Concat(first.Serialize()).Concat(second.Serialize()).ToArray();

            var deserializer = new Deserializer(256);
            // Only 5 bytes arrive, fewer than a header, so nothing can come out yet; the next call
            // adds the rest from offset 5.
            Assert.False(deserializer.Accumulate(stream, 5));
            Assert.Null(deserializer.Process());
            deserializer.Accumulate(stream, 5, stream.Length - 5);

            // The generic form returns an ApplicationPacket whose ID and version (3, not the
            // default) come from the received header.
            ApplicationPacket received = deserializer.Process<ApplicationPacket>();
            Assert.Equal((0x0201, 3), (received.ID, received.Version));
            int value = 0;
            var list = new List<ushort>();
            received.Get(ref value);
            received.Get(list);
            Assert.Equal(1234, value);
            Assert.Equal(new ushort[] { 5, 6 }, list);

            Packet packet = new Packet();
            Assert.True(deserializer.Process(ref packet));
            Assert.Equal(second.Serialize(), packet.Serialize());

            var callbacks = new List<Packet>();
            deserializer.OnPacketReceived += callbacks.Add;
            // Raises OnPacketReceived for each remaining complete packet, here the third and
            // fourth frames, which empties the queue.
            deserializer.ProcessCallback();
            Assert.Equal(new ushort[] { 0x0201, 9 }, callbacks.Select(p => p.ID));
            Assert.Equal(0, deserializer.NumBytesQueued);
        }

        [Fact]
        public void DeserializerSkipsNoiseAndBadHeaders()
        {
            byte[] frame = Frame(2, 4, 1, 2, 3);
            var deserializer = new Deserializer(64);
            // 0x00 and 0x11 are noise and the lone 0xFE is a false start, so one Process call has
            // to pass over all three to reach the real frame. Until then they count as queued.
            deserializer.Accumulate(new byte[] { 0x00, 0x11, 0xFE }.Concat(frame).ToArray());
            Assert.Equal(64, deserializer.Capacity);
            Assert.Equal(3 + frame.Length, deserializer.NumBytesQueued);
            Assert.Equal(64 - 3 - frame.Length, deserializer.NumBytesRemaining);

            Packet packet = deserializer.Process();
            Assert.Equal(frame, packet.Serialize());
            Assert.Equal(0, deserializer.NumBytesQueued);
        }

        [Fact]
        public void DeserializerDropsBodyWithBadCrcAndGoesOn()
        {
            byte[] bad = Frame(2, 1, 1, 2, 3);
            // Index 8 is the second data byte (the header fills 0 to 6), so the header stays valid
            // and only the CRC fails.
            bad[8]++;
            var deserializer = new Deserializer(64);
            deserializer.Accumulate(bad.Concat(Frame(2, 2, 4)).ToArray());

            // The bad frame gives null but is still consumed, so the next call returns the good
            // frame.
            Assert.Null(deserializer.Process());
            Assert.Equal(2, deserializer.Process().ID);
        }

        [Fact]
        public void DeserializerClearsOnLengthThatCannotFitAndOnClear()
        {
            var deserializer = new Deserializer(16);
            // 15 data bytes make a 24-byte frame, larger than the 16-byte capacity. Once the
            // header's length is seen, the queue is dropped, although only 12 bytes arrived.
            byte[] tooLong = Frame(2, 1, new byte[15]);
            deserializer.Accumulate(tooLong, 12);
            Assert.Null(deserializer.Process());
            Assert.Equal(0, deserializer.NumBytesQueued);

            byte[] frame = Frame(2, 1, 8);
            // Only the header arrives, so Process returns null while the body is missing.
            deserializer.Accumulate(frame, Definitions.PacketHeaderSize);
            Assert.Null(deserializer.Process());
            deserializer.Clear();
            Assert.Equal(0, deserializer.NumBytesQueued);
            // After Clear the deserializer looks for a header again.
            deserializer.Accumulate(frame);
            Assert.Equal(1, deserializer.Process().ID);
        }

        [Fact]
        public void CrcAndChecksum()
        {
            byte[] digits = Encoding.ASCII.GetBytes("123456789");
            // 0x29B1 is the standard check value of CRC-16/CCITT-FALSE, whose initial value 0xFFFF
            // is also what empty input returns.
            Assert.Equal(0x29B1, CRC.Calculate(digits));
            Assert.Equal(CRC.Calculate(digits.Take(4).ToArray()), CRC.Calculate(digits, 4));
            Assert.Equal(CRC.Calculate(digits.Skip(2).Take(3).ToArray()), CRC.Calculate(digits, 2, 3));
            Assert.Equal(0xFFFF, CRC.Calculate(new byte[0]));

            var bytes = new byte[] { 0x0F, 0xF0, 0x3C, 0x01 };
            // The checksum is the XOR of the bytes: 0x0F ^ 0xF0 = 0xFF, then ^ 0x3C = 0xC3, then ^
            // 0x01 = 0xC2.
            Assert.Equal(0xC2, Checksum.Calculate(bytes));
            Assert.Equal(0xFF, Checksum.Calculate(bytes, 2));
            Assert.Equal(0xCC, Checksum.Calculate(bytes, 1, 2));
            // A count past the end is cut to the bytes that are left, here only 0x01. An offset
            // past the end or a negative value throws instead.
            Assert.Equal(0x01, Checksum.Calculate(bytes, 3, 10));

            Assert.Throws<ArgumentException>(() => CRC.Calculate(bytes, 5, 1));
            Assert.Throws<ArgumentException>(() => CRC.Calculate(bytes, 0, -1));
            Assert.Throws<ArgumentException>(() => Checksum.Calculate(bytes, 5, 1));
            Assert.Throws<ArgumentException>(() => Checksum.Calculate(bytes, -1));
        }

        [Fact]
        public void CircularBufferWrapsAndOverwritesOldest()
        {
            var buffer = new CircularBuffer(4);
            // Push returns false when no older byte had to be overwritten.
            Assert.False(buffer.Push(new byte[] { 1, 2, 3 }));
            Assert.Equal(new byte[] { 1, 2 }, buffer.Pop(2));
            // After the pop only 3 is left, so adding 4, 5, 6 fills the buffer, and the writes
            // wrap around the end of the 4-byte store.
            Assert.False(buffer.Push(new byte[] { 4, 5, 6 }));
            Assert.True(buffer.IsFull);
            Assert.Equal(new byte[] { 3, 4, 5 }, buffer.Peek(3));
            // The buffer is full, so 7 replaces the oldest byte, 3, and Push returns true.
            Assert.True(buffer.Push(7));
            Assert.Equal(4, buffer.Peek());
            buffer.Ignore(2);
            Assert.Equal(6, buffer.Pop());
            // Offset 1 and count 4 push 9 to 12. With 7 still stored that is 5 bytes for 4 slots,
            // so 7 is overwritten.
            Assert.True(buffer.Push(new byte[] { 8, 9, 10, 11, 12 }, 1, 4));
            Assert.Equal(new byte[] { 9, 10, 11, 12 }, buffer.Pop(4));

            Assert.True(buffer.IsEmpty);
            Assert.Throws<InvalidOperationException>(() => buffer.Pop());
            Assert.Throws<InvalidOperationException>(() => buffer.Peek());
            Assert.Throws<ArgumentException>(() => buffer.Pop(1));
        }
    }
}
