namespace Ox
{
    using System;
    using System.Collections.Generic;

    /// <summary>
    /// A byte-oriented circular buffer. When full, any more pushes will overwrite the oldest 
    /// queued byte, and advance the tail so that it always points to the now oldest 
    /// queued byte.
    /// </summary>
    public class CircularBuffer
    {
        /// <summary>
        /// Head is the next write slot and tail the oldest queued byte; when full they coincide, so
        /// NumBytesQueued alone tells full from empty.
        /// </summary>
        private byte[] m_buffer;
        private int m_head;
        private int m_tail;

        /// <param name="capacity">The maximum number of bytes that can be queued before overwriting oldest bytes.</param>
        public CircularBuffer(int capacity)
        {
            // A zero capacity would make every modulo by Capacity divide by zero.
            if (capacity <= 0) throw new ArgumentException("capacity");
            m_buffer = new byte[capacity];
            NumBytesQueued = 0;
            m_head = 0;
            m_tail = 0;
        }

        /// <param name="b">The byte to add to the buffer.</param>
        /// <returns>If the given byte overwrote a queued byte.</returns>
        public bool Push(byte b)
        {
            if (IsFull)
            {
                // When full, head equals tail, so this write replaces the oldest byte.
                m_buffer[m_head] = b;
                m_head = (m_head + 1) % Capacity;
                // Tail follows head so it again points at the oldest remaining byte; the count
                // stays at Capacity.
                m_tail = m_head;
                return true;
            }
            else
            {
                m_buffer[m_head] = b;
                m_head = (m_head + 1) % Capacity;
                NumBytesQueued += 1;
                return false;
            }
        }

        /// <param name="b">The bytes to add to the buffer.</param>
        /// <returns>If the given bytes overwrote queued bytes.</returns>
        public bool Push(IList<byte> b)
        {
            // Throws if b is null, because b.Count is read first.
            return Push(b, 0, b.Count);
        }

        /// <param name="b">The bytes to add to the buffer.</param>
        /// <param name="count">The number of bytes to push from the beginning of the byte array.</param>
        /// <returns>If the given bytes overwrote queued bytes.</returns>
        public bool Push(IList<byte> b, int count)
        {
            return Push(b, 0, count);
        }

        /// <param name="b">The byte array to push from.</param>
        /// <param name="start">The index of the first byte in the given byte array to start pushing from.</param>
        /// <param name="count">How many bytes from the given index to push to the queue.</param>
        /// <returns>If the given bytes overwrote queued bytes.</returns>
        public bool Push(IList<byte> b, int start, int count)
        {
            int spaceAtEnd = Capacity - m_head;
            int spaceAtStart;

            // Only the last Capacity bytes can survive, so the earlier ones are skipped. Example:
            // capacity 4, start 0, count 10 gives start 6, count 4.
            if (count > Capacity)
            {
                start = start + count - Capacity;
                count = Capacity;
            }

            if (count > spaceAtEnd)
            {
                // The bytes to push can't fit in the buffer in one go. Make two extra copies.
                for (int i = 0; i < spaceAtEnd; ++i)
                {
                    // Fills the slots from head to the end of the array before wrapping.
                    m_buffer[m_head + i] = b[start + i];
                }

                // The rest wraps to index 0; this cannot exceed Capacity minus spaceAtEnd because
                // count was capped.
                spaceAtStart = count - spaceAtEnd;

                for (int i = 0; i < spaceAtStart; ++i)
                {
                    m_buffer[i] = b[start + spaceAtEnd + i];
                }

                // Head now points just past the wrapped bytes.
                m_head = spaceAtStart;
            }
            else
            {
                // The bytes to push will all fit in the buffer in one go. Make one extra copy.
                for (int i = 0; i < count; ++i)
                {
                    m_buffer[m_head + i] = b[start + i];
                }

                m_head += count;

                // Head reaches Capacity exactly when the copy ends at the last slot, so it wraps
                // back to 0.
                if (m_head >= Capacity)
                {
                    m_head -= Capacity;
                }
            }

            // Uses the capped count. On overflow the oldest bytes were overwritten, so the oldest
            // survivor sits at head.
            if (NumBytesQueued + count > Capacity)
            {
                // There are now more bytes queued than there is space to queue them. Overwrite the oldest.
                m_tail = m_head;
                NumBytesQueued = Capacity;
                return true;
            }
            else
            {
                NumBytesQueued += count;
                return false;
            }
        }

        /// <returns>The dequeued byte.</returns>
        public byte Pop()
        {
            // Popping from an empty buffer would return stale data and drive the count negative.
            if (IsEmpty) throw new System.InvalidOperationException("Circular buffer is empty.");
            byte result = m_buffer[m_tail];
            m_tail = (m_tail + 1) % Capacity;
            NumBytesQueued -= 1;
            return result;
        }

        /// <param name="count">How many bytes to pop from the front of the queue.</param>
        /// <returns>The popped bytes.</returns>
        public byte[] Pop(int count)
        {
            // Checked first so a zero count returns early without reaching the range check.
            if (count == 0)
            {
                return new byte[0];
            }
            
            if (count < 0 || count > NumBytesQueued)
            {
                throw new ArgumentException("count");
            }

            // These are the contiguous bytes from tail to the end of the array.
            int spaceAtEnd = Capacity - m_tail;
            int spaceAtStart;
            byte[] result = new byte[count];
            
            if (count > spaceAtEnd)
            {
                // The bytes to pop won't be contiguous in the buffer. Make two copies.
                System.Array.Copy(m_buffer, m_tail, result, 0, spaceAtEnd);
                spaceAtStart = count - spaceAtEnd;
                System.Array.Copy(m_buffer, 0, result, spaceAtEnd, spaceAtStart);
                // After a wrapped read, tail lands just past the bytes taken from the front.
                m_tail = spaceAtStart;
            }
            else
            {
                // The bytes to pop are all contiguous in the buffer. Make one copy.
                System.Array.Copy(m_buffer, m_tail, result, 0, count);
                m_tail += count;

                if (m_tail >= Capacity)
                {
                    m_tail -= Capacity;
                }
            }

            // Emptying the buffer resets head and tail to 0, so the next pushes start contiguous.
            if (count >= NumBytesQueued)
            {
                Clear();
            }
            else
            {
                NumBytesQueued -= count;
            }

            return result;
        }

        /// <returns>The oldest queued byte.</returns>
        public byte Peek()
        {
            if (IsEmpty) throw new System.InvalidOperationException("Circular buffer is empty.");
            return m_buffer[m_tail];
        }

        /// <param name="count">How many bytes to peek at from the front of the queue, starting with the oldest.</param>
        /// <returns>The peeked bytes.</returns>
        public byte[] Peek(int count)
        {
            if (count == 0)
            {
                return new byte[0];
            }

            if (count < 0 || count > NumBytesQueued)
            {
                throw new ArgumentException("count");
            }

            // Same split as Pop(int) but tail is not moved, so the bytes stay queued.
            int spaceAtEnd = Capacity - m_tail;
            int spaceAtStart;
            byte[] result = new byte[count];

            if (count > spaceAtEnd)
            {
                // The bytes to peek at won't be contiguous in the buffer. Make two copies.
                System.Array.Copy(m_buffer, m_tail, result, 0, spaceAtEnd);
                spaceAtStart = count - spaceAtEnd;
                System.Array.Copy(m_buffer, 0, result, spaceAtEnd, spaceAtStart);
            }
            else
            {
                // The bytes to peek at will all be contiguous in the buffer. Make one copy.
                System.Array.Copy(m_buffer, m_tail, result, 0, count);
            }

            return result;
        }

        /// <summary>
        /// Drops the oldest byte; does nothing if the buffer is empty.
        /// </summary>
        public void Ignore()
        {
            Ignore(1);
        }

        /// <summary>
        /// A count at or above the queued total clears the buffer instead of throwing. A negative
        /// count is not checked.
        /// </summary>
        public void Ignore(int count)
        {
            if (count >= NumBytesQueued)
            {
                Clear();
            }
            else
            {
                m_tail = (m_tail + count) % Capacity;
                NumBytesQueued -= count;
            }
        }

        /// <summary>
        /// Marks all of the buffer's contents for deletion, which can then be 
        /// overwritten by pushing to the buffer.
        /// </summary>
        public void Clear()
        {
            // The array contents stay as they are; they are only marked free for overwriting.
            NumBytesQueued = 0;
            m_head = 0;
            m_tail = 0;
        }

        /// <value>The maximum number of bytes the byte queue can hold.</value>
        public int Capacity
        {
            get
            {
                return m_buffer.Length;
            }
        }

        /// <value>How many bytes are currently in the byte queue.</value>
        public int NumBytesQueued
        {
            get;
            private set;
        }

        /// <value>How many bytes there are remaining in the byte queue before it's full.</value>
        public int NumBytesRemaining
        {
            get
            {
                return Capacity - NumBytesQueued;
            }
        }

        /// <value>Whether the byte queue is empty.</value>
        public bool IsEmpty
        {
            get
            {
                return NumBytesQueued == 0;
            }
        }

        /// <value>Whether the byte queue is full.</value>
        public bool IsFull
        {
            get
            {
                // Uses >= so any count at or above Capacity counts as full.
                return NumBytesQueued >= Capacity;
            }
        }
    }
}
