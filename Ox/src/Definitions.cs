namespace Ox
{
    using System;

    /// <summary>
    /// A collection of constant values used internally by Ox, but also potentially
    /// in a debugging or system-verification context.
    /// </summary>
    public static class Definitions
    {
        /// <summary>
        /// Header layout: start byte, version, two ID bytes, two length bytes, one checksum byte.
        /// </summary>
        public const int PacketHeaderSize = 7;
        /// <summary>
        /// The footer holds the two-byte CRC of the body.
        /// </summary>
        public const int PacketFooterSize = 2;
        public const int PacketOverhead = PacketHeaderSize + PacketFooterSize;
        /// <summary>
        /// Offset of the first data byte in a packet buffer.
        /// </summary>
        public const int HeaderSize = PacketHeaderSize;

        /// <summary>
        /// Byte widths of the primitive types, as BitConverter writes them.
        /// </summary>
        public const int BooleanTypeSize = 1;
        public const int ByteTypeSize = 1;
        public const int ShortTypeSize = 2;
        public const int IntTypeSize = 4;
        public const int LongTypeSize = 8;
        public const int FloatTypeSize = 4;
        public const int DoubleTypeSize = 8;
        /// <summary>
        /// The deserializer drops bytes until it finds this value at the front of the queue.
        /// </summary>
        public const byte PacketStartByte = 0xFE;

        /// <summary>
        /// SVN tree revision that this version of Ox was based off of.
        /// </summary>
        public const string VersionString = "2.2.1.34085";

        /// <summary>
        /// Parsed version based off of Ox version number strings.
        /// </summary>
        public static readonly Version Version = new Version(VersionString);
    }
}
