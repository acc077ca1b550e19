namespace Ox
{
    using System;
    using System.Collections.Generic;

    /// <summary>
    /// An 8-bit Longitudinal Redundancy Check (LRC) that takes the bitwise XOR reduction of 
    /// all bytes in a sequence. (This code is exclusive to Ox, so there is no need
    /// to know about different algorithms.)
    /// </summary>
    public static class Checksum
    {
        /// <summary>
        /// Bitwise exclusive OR (XOR) of all bytes in the given sequence.
        /// </summary>
        /// <param name="bytes">Byte sequence to accumulate onto.</param>
        /// <returns>The 8-bit LRC.</returns>
        public static byte Calculate(IList<byte> bytes)
        {
            // Covers every byte, so an empty list yields 0, the XOR identity.
            return Calculate(bytes, 0, bytes.Count);
        }

        /// <summary>
        /// Bitwise exclusive OR (XOR) for the first count bytes of the given sequence.
        /// </summary>
        /// <param name="bytes">Byte sequence to accumulate onto.</param>
        /// <param name="count">Number of bytes from the beginning of the sequence to accumulate onto.</param>
        /// <returns>The 8-bit LRC.</returns>
        public static byte Calculate(IList<byte> bytes, int count)
        {
            // A count past the end of the list is clamped rather than rejected.
            return Calculate(bytes, 0, count);
        }

        /// <summary>
        /// Bitwise exclusive OR (XOR) for some count bytes of the given sequence, starting 
        /// at a specified index.
        /// </summary>
        /// <param name="bytes">Byte sequence to accumulate onto.</param>
        /// <param name="start">The index to start accumulating from.</param>
        /// <param name="count">How many bytes after the start to accumulate onto.</param>
        /// <returns>The 8-bit LRC.</returns>
        public static byte Calculate(IList<byte> bytes, int start, int count)
        {
            // Start may equal Count, which gives an empty range and returns 0; a negative start is
            // not rejected here.
            if (start > bytes.Count) throw new ArgumentException("start");
            if (count < 0) throw new ArgumentException("count");
            byte result = 0;
            // Clamping to Count means an oversized count never reads past the list. Example: Count
            // 5, start 3, count 10 gives end 5.
            int end = Math.Min(bytes.Count, start + count);
            for (int i = start; i < end; ++i)
            {
                // XOR is order-independent, so swapping any two bytes leaves the LRC unchanged.
                result = (byte)(result ^ bytes[i]);
            }
            return result;
        }
    }
}
