namespace Ox
{
    using System;
    using System.Collections;
    using System.Collections.Generic;

    /// <summary>
    /// CCITT-16 (a 16-bit Cyclic Redundancy Check, or CRC, using a 16-bit polynomial (CRC-16), 
    /// where your choice of polynomial can affect the strength of its error detection. For 
    /// example, Ox uses a common 16-bit polynomial: 0x1021). This implementation 
    /// uses a 256-value lookup table for faster computation. There's a trade-off between 
    /// speed and size, where you can instead compute each CRC byte on the fly to save memory. 
    /// (This code is exclusive to Ox, so there is no need to know about different algorithms.)
    /// </summary>
    public static class CRC
    {
        /// <summary>
        /// Entry i holds the CRC shift result for top byte i, so each input byte costs one lookup
        /// instead of eight bit steps.
        /// </summary>
        private static ushort[] table;
        /// <summary>
        /// Starting from 0xFFFF rather than 0 means leading zero bytes still change the result.
        /// </summary>
        private const ushort InitialValue = 0xFFFF;
        private const ushort BitsPerByte = 8;
        private const ushort Shift = 8;
        private const ushort HighestBitMask = 0x8000;
        private const ushort Polynomial = 0x1021;

        /// <summary>
        /// Static constructor that initializes a lookup table of 256 values 
        /// for faster CRC calculations.
        /// </summary>
        static CRC()
        {
            table = new ushort[256];
            // A byte counter wraps from 255 to 0, which ends the loop after exactly 256 entries,
            // indices 0 through 255.
            byte b = 0;
            do
            {
                table[b] = CalculateTableWorker(b);
            }
            while (++b > 0);
        }

        // Faster calculation.
        private static ushort CalculateTableWorker(byte b)
        {
            // Puts the byte in the high half so its MSB is tested first, matching an MSB-first
            // CRC.
            ushort result = (ushort)(b << Shift);

            // Starts with the highest bit, MSB.
            for (int i = 0; i < BitsPerByte; ++i)
            {
                // When the top bit is set, shifting it out and XORing the polynomial performs one
                // step of polynomial division.
                result = (ushort)(((result & HighestBitMask) != 0)
                    ? ((result << 1) ^ Polynomial)
                    : (result << 1));
            }

            return result;
        }

        /// <summary>
        /// 16-bit CRC over all bytes in the given bytes sequence.
        /// </summary>
        /// <param name="bytes">Byte sequence to accumulate onto.</param>
        /// <returns>The 16-bit CRC.</returns>
        public static ushort Calculate(IList<byte> bytes)
        {
            return Calculate(bytes, 0, bytes.Count);
        }

        /// <summary>
        /// 16-bit CRC for the first count bytes of the given sequence.
        /// </summary>
        /// <param name="bytes">Byte sequence to accumulate onto.</param>
        /// <param name="count">Number of bytes from the beginning of the sequence to accumulate onto.</param>
        /// <returns>The 16-bit CRC.</returns>
        public static ushort Calculate(IList<byte> bytes, int count)
        {
            return Calculate(bytes, 0, count);
        }

        /// <summary>
        /// 16-bit CRC for some count bytes of the given sequence, starting at a specified index.
        /// </summary>
        /// <param name="bytes">Byte sequence to accumulate onto.</param>
        /// <param name="start">The index to start accumulating from.</param>
        /// <param name="count">How many bytes after the start to accumulate onto.</param>
        /// <returns>The 16-bit CRC.</returns>
        public static ushort Calculate(IList<byte> bytes, int start, int count)
        {
            if (start > bytes.Count) throw new ArgumentException("start");
            if (count < 0) throw new ArgumentException("count");
            ushort result = InitialValue;
            int end = Math.Min(bytes.Count, start + count);
            for (int i = start; i < end; ++i)
            {
                // The high byte of the running CRC XOR the input picks the table entry; the low
                // byte shifts up. The ushort cast drops the bits shifted out.
                result = (ushort)((result << Shift) ^ table[(byte)((result >> Shift) ^ bytes[i])]);
            }
            return result;
        }
    }
}
