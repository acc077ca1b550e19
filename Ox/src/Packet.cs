/*
 * Builds and reads a binary packet held in one byte list: a header (start byte, version, two ID
 * bytes, two data length bytes, a checksum byte), then the data, then, once serialized, two CRC
 * bytes. Writers (Add, SetAt) turn primitives into little-endian bytes and walk user types by
 * reflection over members marked OxSerializable, ordered by Index and then by name. Readers (Get,
 * GetAt) walk the same members in the same order to refill objects, so a type must be read with
 * the member set and order it was written with. Writes into the data drop any CRC first, and
 * Serialize fills in the length and checksum and appends a fresh CRC, so changes made after
 * Serialize need another Serialize. Get and Skip share one read pointer, while the SetAt and GetAt
 * forms take explicit offsets counted from the first data byte.
 */
using System;
using System.Runtime.InteropServices;
using System.Collections.Generic;
using System.Collections;
using System.Linq;
using System.Reflection;
using System.Collections.ObjectModel;


namespace Ox
{
    /// <summary>
    /// Packet owns m_buffer; every header, data and CRC byte lives in that list, and the length
    /// field and CRC hold only after a Serialize with no write since.
    /// </summary>
    public class Packet
    {
        /// <summary>
        /// The whole packet: header bytes, data bytes and, while m_isSerialized is set, the CRC
        /// bytes at the end; writes refuse to grow it past 65533 bytes, which leaves room for the
        /// two CRC bytes within 65535.
        /// </summary>
        private List<byte> m_buffer;
        /// <summary>
        /// Absolute position in m_buffer of the next byte Get reads; it starts past the header, and
        /// GetWorker, Get&lt;T&gt; and Skip advance it.
        /// </summary>
        private int m_getIndex;
        /// <summary>
        /// True once SerializeWorker has written the length and checksum and appended the CRC;
        /// DropCrc and Clear reset it, and bounds checks leave out the footer while it is set.
        /// </summary>
        private bool m_isSerialized;

        /// <summary>
        /// Uses the minor number of Definitions.Version, cast to a byte, as the version byte.
        /// </summary>
        public Packet()
            : this((byte)Definitions.Version.Minor)
        {
        }

        /// <summary>
        /// Lays out the header as start byte, version, two ID bytes, two data length bytes and one
        /// checksum byte; all but the first two stay zero until ID is set or Serialize runs.
        /// </summary>
        public Packet(byte ver)
        {
            m_buffer = new List<byte>();
            m_buffer.Add(Definitions.PacketStartByte);
            m_buffer.Add(ver);
            m_buffer.Add(0);
            m_buffer.Add(0);
            m_buffer.Add(0);
            m_buffer.Add(0);
            m_buffer.Add(0);

            // Reading begins at the first data byte.
            m_getIndex = Definitions.HeaderSize;
            m_isSerialized = false;
        }

        public byte Version
        {
            get
            {
                // Byte 1 of the header holds the version.
                return m_buffer[1];
            }
            internal set
            {
                m_buffer[1] = value;
            }
        }

        public ushort ID
        {
            get
            {
                // Bytes 2 and 3 hold the ID low byte first; on a big-endian host the copy is
                // reversed so BitConverter reads it the same way, for example 0x34, 0x12 gives
                // 0x1234.
                Byte[] bin = new Byte[2];
                m_buffer.CopyTo(2, bin, 0, 2);

                if (!BitConverter.IsLittleEndian)
                    Array.Reverse(bin);

                return BitConverter.ToUInt16(bin, 0);
            }
            set
            {
                // GetBytes gives host order, reversed on big-endian hosts so that byte 2 always
                // receives the low byte.
                Byte[] bin = BitConverter.GetBytes(value);

                if (!BitConverter.IsLittleEndian)
                    Array.Reverse(bin);

                m_buffer[2] = bin[0];
                m_buffer[3] = bin[1];

                // Invalidate serialization, dropping the CRC so the next Serialize does not count
                // it as data.
                DropCrc();
            }
        }

        public UInt16 DataLength
        {
            get
            {
                // Counts only data bytes: the header is always left out, and the CRC footer only
                // while it is present, so the value stays the same across Serialize.
                if (m_isSerialized)
                    return (UInt16)(m_buffer.Count - Definitions.HeaderSize - Definitions.PacketFooterSize);
                else
                    return (UInt16)(m_buffer.Count - Definitions.HeaderSize);
            }
        }

        /// <summary>
        /// Empties the data while keeping the header, so ID and version survive; the CRC sits after
        /// the data, so it goes as well.
        /// </summary>
        public void Clear()
        {
            // Clear buffer
            m_buffer.RemoveRange(Definitions.HeaderSize, m_buffer.Count - Definitions.HeaderSize);

            // Reset get pointer
            m_getIndex = Definitions.HeaderSize;

            // Invalidate serialization
            m_isSerialized = false;
    }

        /// <summary>
        /// Invalidates serialization: drops the trailing CRC, if there is one, so that m_buffer
        /// ends with the data again.
        /// </summary>
        private void DropCrc()
        {
            // Does nothing when no CRC is present, which lets writers call it unconditionally
            // before touching the buffer.
            if (m_isSerialized)
            {
                m_buffer.RemoveRange(m_buffer.Count - Definitions.PacketFooterSize, Definitions.PacketFooterSize);
                m_isSerialized = false;
            }
        }

        #region Add functions

        public void Add(Boolean data)
        {
            // BitConverter gives one byte for a Boolean, 1 for true and 0 for false.
            AddWorker(BitConverter.GetBytes(data));
        }

        public void Add(Byte data)
        {
            AddWorker(new Byte[] {data});
        }

        public void Add(UInt16 data)
        {
            AddWorker(BitConverter.GetBytes(data));
        }

        public void Add(UInt32 data)
        {
            AddWorker(BitConverter.GetBytes(data));
        }

        public void Add(UInt64 data)
        {
            AddWorker(BitConverter.GetBytes(data));
        }

        public void Add(SByte data)
        {
            // The cast keeps the bit pattern, so -1 is stored as 0xFF and Get(ref SByte) casts it
            // back.
            AddWorker(new Byte[] { (Byte)data });
        }

        public void Add(Int16 data)
        {
            AddWorker(BitConverter.GetBytes(data));
        }

        public void Add(Int32 data)
        {
            AddWorker(BitConverter.GetBytes(data));
        }

        public void Add(Int64 data)
        {
            AddWorker(BitConverter.GetBytes(data));
        }

        public void Add(Single data)
        {
            AddWorker(BitConverter.GetBytes(data));
        }

        public void Add(Double data)
        {
            AddWorker(BitConverter.GetBytes(data));
        }

        /// <summary>
        /// Appends by writing at the current data length, with the footer subtracted while
        /// serialized: with three data bytes the index is 3, so SetAtWorker puts the new bytes
        /// right after them.
        /// </summary>
        private void AddWorker(Byte[] bytes)
        {
            // Add to end of buffer minus checksum
            this.SetAtWorker(
                ((m_isSerialized) ? (m_buffer.Count - Definitions.PacketFooterSize) : (m_buffer.Count)) - Definitions.HeaderSize,
                bytes);
        }

        #endregion
        #region Add (user-defined type) functions

        /// <summary>
        /// C# picks the non-generic overloads above for the primitive types they name; other types,
        /// arrays and lists included, come here and are written through SetAt&lt;T&gt; with
        /// inherited attributes looked up.
        /// </summary>
        public void Add<T>(T data)
        {
            Add(data, true);
        }

        /// <summary>
        /// Appends at the end of the data the same way AddWorker does; inherit is handed on to the
        /// attribute lookups in SetAt&lt;T&gt;.
        /// </summary>
        public void Add<T>(T data, bool inherit)
        {
            // Add to end of buffer minus checksum
            this.SetAt(
                ((m_isSerialized) ? (m_buffer.Count - Definitions.PacketFooterSize) : (m_buffer.Count)) - Definitions.HeaderSize,
                data,
                inherit);
        }

        #endregion

        /// <summary>
        /// Add serialized bytes
        /// </summary>
        /// <param name="bytes"></param>
        internal void AddData(ICollection<byte> bytes)
        {
            // Handle end of buffer specially
            // The CRC bytes must go before appending, or the new data would land after them.
            DropCrc();

            // Same 65533 limit as SetAtWorker, checked after the CRC is dropped. The bytes are
            // appended as given, with no byte-order change, and the read pointer does not move.
            if ((m_buffer.Count + bytes.Count) > 65533)
                throw new PacketBufferFullException();

            m_buffer.AddRange(bytes);

            // Runs after every AddData call, so a subclass sees the buffer with the new bytes
            // already in place.
            OnDeserialized();
        }

        /// <summary>
        /// OnDeserialized event, called after data has been unpacked and CRC verified.
        /// </summary>
        protected virtual void OnDeserialized()
        {
        }

        /// <summary>
        /// Add at specific index in byte buffer
        /// </summary>
        /// <param name="index"></param>
        /// <param name="data"></param>
        /// <returns></returns>
        #region SetAt functions

        protected void SetAt(int index, Boolean data)
        {
            // Each SetAt overload takes an index counted from the first data byte, so index 0 is
            // the byte just after the header.
            SetAtWorker(index, BitConverter.GetBytes(data));
        }

        protected void SetAt(int index, Byte data)
        {
            SetAtWorker(index, new Byte[] {data});
        }

        protected void SetAt(int index, UInt16 data)
        {
            SetAtWorker(index, BitConverter.GetBytes(data));
        }

        protected void SetAt(int index, UInt32 data)
        {
            SetAtWorker(index, BitConverter.GetBytes(data));
        }

        protected void SetAt(int index, UInt64 data)
        {
            SetAtWorker(index, BitConverter.GetBytes(data));
        }

        protected void SetAt(int index, SByte data)
        {
            // As in Add(SByte), the cast keeps the bit pattern.
            SetAtWorker(index, new Byte[] { (Byte)data });
        }

        protected void SetAt(int index, Int16 data)
        {
            SetAtWorker(index, BitConverter.GetBytes(data));
        }

        protected void SetAt(int index, Int32 data)
        {
            SetAtWorker(index, BitConverter.GetBytes(data));
        }

        protected void SetAt(int index, Int64 data)
        {
            SetAtWorker(index, BitConverter.GetBytes(data));
        }

        protected void SetAt(int index, Single data)
        {
            SetAtWorker(index, BitConverter.GetBytes(data));
        }

        protected void SetAt(int index, Double data)
        {
            SetAtWorker(index, BitConverter.GetBytes(data));
        }

        /// <summary>
        /// SetAt worker function, overwrites data in existing packet buffer or beyond.
        /// </summary>
        /// <param name="index">Index to set</param>
        /// <param name="bytes">Bytes to set</param>
        private void SetAtWorker(int index, Byte[] bytes)
        {
            // Handle end of buffer specially
            // Dropping the CRC first makes m_buffer.Count equal the data end, which the
            // overwrite and append checks below depend on.
            DropCrc();

            // Move index past header
            index += Definitions.HeaderSize;

            // Ensure inserting at this index will not overrun max buffer size
            if ((index + bytes.Length) <= 65533)
            {
                // If this index/size will write into the buffer, overwrite
                if ((index + bytes.Length) <= m_buffer.Count)
                {
                    // The write fits inside the current data, so exactly as many bytes are removed
                    // as will be inserted and the length stays the same: 2 bytes at index 1 of 5
                    // data bytes replace bytes 1 and 2.
                    m_buffer.RemoveRange(index, bytes.Length);
                }
                // Otherwise, if it's off the end, remove all data at and beyond this point
                else
                {
                    // The write runs past the end, so only the tail from index onward goes and the
                    // insert extends the data: 4 bytes at index 3 of 5 data bytes leave 7. The
                    // index must not exceed the data length, or RemoveRange gets a negative count
                    // and List throws.
                    m_buffer.RemoveRange(index, m_buffer.Count - index);
                }

                // The wire order is little-endian while BitConverter produced host order, so
                // big-endian hosts reverse the bytes.
                if (!BitConverter.IsLittleEndian)
                    Array.Reverse(bytes);

                m_buffer.InsertRange(index, bytes);
            }
            else
                throw new PacketBufferFullException();
        }

        #endregion
        #region SetAt (user-defined type) functions

        /// <summary>
        /// Writes data with inherited attributes looked up and returns the number of bytes written.
        /// </summary>
        protected int SetAt<T>(int index, T data)
        {
            return SetAt<T>(index, data, true);
        }

        /// <summary>
        /// Writes data at index and returns the bytes written, which callers add to their own
        /// running index; SetAtDispatcher and SetArrayAt call back into it for nested objects, so a
        /// tree of marked members is written depth first. A null data or null member value reaches
        /// data.GetType() and throws.
        /// </summary>
        protected int SetAt<T>(int index, T data, bool inherit)
        {
            int origIndex = index;

            // We can not handle strings directly (due to variable length)
            if (data is String)
            {
                // Refused here and in GetAt<T> alike, whether the string is the value passed in or
                // a member value reached through the dispatcher.
                throw new PacketStringNotSupportedException();
            }

            // If this is array, insert size first
            if (data is IEnumerable)
            {
                // A collection writes its count and elements first, then any marked members of the
                // collection object itself; int[] {5, 7} writes 02 00, then 05 00 00 00 and 07 00
                // 00 00.
                index += SetArrayAt(index, data as IEnumerable, inherit);
            }

            // GetRuntimeFields and GetRuntimeProperties include non-public members, so a private
            // field marked OxSerializable is written too.
            IEnumerable<FieldInfo> fields = data.GetType().GetRuntimeFields();
            IEnumerable<PropertyInfo> properties = data.GetType().GetRuntimeProperties();

            // Using a sorted set
            SortedSet<SerializableMemberInfo> memberSet = new SortedSet<SerializableMemberInfo>(new SerializableMemberInfoComparer());

            // Add fields
            foreach ( FieldInfo fi in fields )
            {
                OxSerializableAttribute attrib
                    = fi.GetCustomAttribute<OxSerializableAttribute>(inherit);

                if (attrib != null)
                {
                    // The comparer orders by Index and then by name; two members with equal Index
                    // and name compare as equal, and SortedSet keeps only the first.
                    memberSet.Add(new SerializableMemberInfo
                                      {
                                          MemberInfo = fi,
                                          Index = attrib.Index
                                      });
                }
            }

            // Add properties
            foreach ( PropertyInfo pi in properties )
            {
                // A property with no getter has no value to write, so it is skipped; GetAt<T>
                // skips the same ones, so both sides see one member list.
                if (!pi.CanRead)
                    continue;

                OxSerializableAttribute attrib
                    = pi.GetCustomAttribute<OxSerializableAttribute>(inherit);

                if (attrib != null)
                {
                    memberSet.Add(new SerializableMemberInfo
                                      {
                                          MemberInfo = pi,
                                          Index = attrib.Index
                                      });
                }
            }

            // Sort set, set each field/property
            foreach ( SerializableMemberInfo smi in memberSet )
            {
                // Sorted order decides byte order: a member with Index 0 is written before one
                // left at the default UInt16.MaxValue, and members sharing an Index go by name.
                if (smi.MemberInfo is FieldInfo)
                {
                    FieldInfo fi = smi.MemberInfo as FieldInfo;
                    // The boxed value goes through SetAtDispatcher so that it reaches the overload
                    // for its runtime type.
                    Object fieldValue = fi.GetValue(data);

                    index += SetAtDispatcher(index, fieldValue, inherit);
                }
                else
                {
                    PropertyInfo pi = smi.MemberInfo as PropertyInfo;
                    Object propValue = pi.GetValue(data, null);

                    index += SetAtDispatcher(index, propValue, inherit);
                }
            }

            // Return byte delta
            return index - origIndex;
        }

        /// <summary>
        /// Set array
        /// </summary>
        /// <param name="index">Index to set</param>
        /// <param name="data">Value to set</param>
        /// <param name="inherit">MemberInfo inheritance</param>
        /// <returns></returns>
        private int SetArrayAt(int index, IEnumerable data, bool inherit)
        {
            // Ensure there is room for the array size
            if ((m_buffer.Count + Definitions.ShortTypeSize) > 65533)
                throw new PacketBufferFullException();

            // Initial count
            ushort count = 0;
            // initIndex is relative to the data; offsetIndex is the absolute position in m_buffer
            // where the two-byte element count goes.
            int initIndex = index;
            int offsetIndex = Definitions.HeaderSize + initIndex;

            // Write LSB/MSB
            if (m_isSerialized)
            {
                // Handle setting array at end of buffer
                if (offsetIndex + Definitions.ShortTypeSize > m_buffer.Count)
                    throw new PacketOutOfRangeException();

                m_buffer[offsetIndex] = 0;
                m_buffer[offsetIndex + 1] = 0;

                // The CRC is dropped so that it is not kept as data; where the count slot lay over
                // it, at the end of the data, the padding below puts the slot back as zeroes.
                DropCrc();
            }
            else
            {
                // Handle setting array beyond buffer
                if (offsetIndex > m_buffer.Count)
                    throw new PacketOutOfRangeException();
            }

            // Make sure we can always "overwrite" this data
            while (m_buffer.Count < offsetIndex + Definitions.ShortTypeSize)
                m_buffer.Add(0);

            // Move forward
            index += Definitions.ShortTypeSize;

            // The count is written in finally, so if an element write throws, the slot still
            // records how many elements were written before the failure.
            try
            {
                // Increment past initial value
                foreach (Object value in data)
                {
                    // Each element goes through the dispatcher, so elements may themselves be
                    // objects or collections; the count is a ushort written as two bytes.
                    index += SetAtDispatcher(index, value, inherit);
                    count++;
                }
            }
            finally
            {
                // Write MSB/LSB
                Byte[] bytes = BitConverter.GetBytes(count);

                if (!BitConverter.IsLittleEndian)
                    Array.Reverse(bytes);

                // Written straight into the padded slot, low byte first, not through SetAtWorker,
                // so the buffer length does not change here.
                m_buffer[offsetIndex] = bytes[0];
                m_buffer[offsetIndex + 1] = bytes[1];
            }

            // Return bytes written
            return index - initIndex;
        }

        /// <summary>
        /// Generic dispatcher that ensures the correct setter is invoked when cast as Object
        /// </summary>
        /// <param name="index"></param>
        /// <param name="value"></param>
        private int SetAtDispatcher(int index, Object value, bool inherit)
        {
            // Picks the typed SetAt for the boxed value's exact type and returns the size
            // Definitions gives for it; those sizes must match the bytes BitConverter produces, or
            // every later index would be off. Anything else, nested collections included, goes
            // through SetAt<Object>.
            if (value is Boolean)
            {
                SetAt(index, (Boolean)value);
                return Definitions.BooleanTypeSize;
            }
            else if (value is Byte)
            {
                SetAt(index, (Byte)value);
                return Definitions.ByteTypeSize;
            }
            else if (value is UInt16)
            {
                SetAt(index, (UInt16)value);
                return Definitions.ShortTypeSize;
            }
            else if (value is UInt32)
            {
                SetAt(index, (UInt32)value);
                return Definitions.IntTypeSize;
            }
            else if (value is UInt64)
            {
                SetAt(index, (UInt64)value);
                return Definitions.LongTypeSize;
            }
            else if (value is SByte)
            {
                SetAt(index, (SByte)value);
                return Definitions.ByteTypeSize;
            }
            else if (value is Int16)
            {
                SetAt(index, (Int16)value);
                return Definitions.ShortTypeSize;
            }
            else if (value is Int32)
            {
                SetAt(index, (Int32)value);
                return Definitions.IntTypeSize;
            }
            else if (value is Int64)
            {
                SetAt(index, (Int64)value);
                return Definitions.LongTypeSize;
            }
            else if (value is Single)
            {
                SetAt(index, (Single)value);
                return Definitions.FloatTypeSize;
            }
            else if (value is Double)
            {
                SetAt(index, (Double)value);
                return Definitions.DoubleTypeSize;
            }
            else
            {
                // User-defined type
                return SetAt<Object>(index, value, inherit);
            }
        }

        #endregion

        #region Get functions

        /// <summary>
        /// Each Get reads at the read pointer and moves it past the value, so values must be read
        /// in the order they were added.
        /// </summary>
        public void Get(ref Boolean data)
        {
            data = BitConverter.ToBoolean(GetWorker(Definitions.BooleanTypeSize), 0);
        }

        public void Get(ref Byte data)
        {
            Byte[] bin = GetWorker(Definitions.ByteTypeSize);
            data = bin[0];
        }

        public void Get(ref UInt16 data)
        {
            data = BitConverter.ToUInt16(GetWorker(Definitions.ShortTypeSize), 0);
        }

        public void Get(ref UInt32 data)
        {
            data = BitConverter.ToUInt32(GetWorker(Definitions.IntTypeSize), 0);
        }

        public void Get(ref UInt64 data)
        {
            data = BitConverter.ToUInt64(GetWorker(Definitions.LongTypeSize), 0);
        }

        public void Get(ref SByte data)
        {
            Byte[] bin = GetWorker(Definitions.ByteTypeSize);
            data = (SByte)bin[0];
        }

        public void Get(ref Int16 data)
        {
            data = BitConverter.ToInt16(GetWorker(Definitions.ShortTypeSize), 0);
        }

        public void Get(ref Int32 data)
        {
            data = BitConverter.ToInt32(GetWorker(Definitions.IntTypeSize), 0);
        }

        public void Get(ref Int64 data)
        {
            data = BitConverter.ToInt64(GetWorker(Definitions.LongTypeSize), 0);
        }

        public void Get(ref Single data)
        {
            data = BitConverter.ToSingle(GetWorker(Definitions.FloatTypeSize), 0);
        }

        public void Get(ref Double data)
        {
            data = BitConverter.ToDouble(GetWorker(Definitions.DoubleTypeSize), 0);
        }

        private Byte[] GetWorker(int size)
        {
            // The pointer is absolute in m_buffer while GetAtWorker expects a data offset, hence
            // the subtraction; GetAtWorker throws before returning, so a failed read leaves the
            // pointer where it was.
            Byte[] bin = GetAtWorker(m_getIndex - Definitions.HeaderSize, size);

            // Move pointer
            m_getIndex += size;

            return bin;
        }

        #endregion
        #region Get (user-defined type) functions

        /// <summary>
        /// Fills data from the read pointer with inherited attributes looked up.
        /// </summary>
        public void Get<T>(T data)
        {
            Get(data, true);
        }

        /// <summary>
        /// Fills the members of data in place; for a struct only the copy passed in is filled, so
        /// the caller's value does not change.
        /// </summary>
        public void Get<T>(T data, bool inherit)
        {
            // GetAt returns how many bytes it consumed, which moves the pointer past the whole
            // object; if GetAt throws partway, the pointer stays put while some members may
            // already be set.
            m_getIndex += GetAt(m_getIndex - Definitions.HeaderSize, data, inherit);

        }

        /// <summary>
        /// Finds the type used to create new elements when reading a list: the T of an
        /// IEnumerable&lt;T&gt; the list's type implements, or else the runtime type of its first
        /// element.
        /// </summary>
        private static Type GetArrayType(IList list)
        {
            Type t = null;

            // Check for IEnumerable<T> interface and extract T
            IEnumerable<Type> interfaces = list.GetType().GetTypeInfo().ImplementedInterfaces;
            foreach (Type type in interfaces)
            {
                if (type.IsConstructedGenericType && type.GenericTypeArguments.Length == 1)
                {
                    // Each match overwrites t, so a type implementing IEnumerable<T> for several T
                    // ends with the last one listed; List<int> gives int.
                    if (type.GetGenericTypeDefinition() == typeof(IEnumerable<>))
                    {
                        t = type.GenericTypeArguments[0];
                    }
                }
            }

            // We found it!
            if (t != null)
                return t;

            // Attempt to grab type from first element in list
            if (list.Count == 0)
                throw new PacketInvalidArrayException();

            // Reached only with at least one element; an ArrayList holding an Int32 yields Int32.
            return list[0].GetType();
        }

        #endregion

        /// <summary>
        /// GetAt functions
        /// </summary>
        #region GetAt functions

        protected void GetAt(int index, ref Boolean data)
        {
            // Each GetAt reads at a data offset and leaves the read pointer alone.
            data = BitConverter.ToBoolean(GetAtWorker(index, Definitions.BooleanTypeSize), 0);
        }

        protected void GetAt(int index, ref Byte data)
        {
            Byte[] bin = GetAtWorker(index, Definitions.ByteTypeSize);
            data = bin[0];
        }

        protected void GetAt(int index, ref UInt16 data)
        {
            data = BitConverter.ToUInt16(GetAtWorker(index, Definitions.ShortTypeSize), 0);
        }

        protected void GetAt(int index, ref UInt32 data)
        {
            data = BitConverter.ToUInt32(GetAtWorker(index, Definitions.IntTypeSize), 0);
        }

        protected void GetAt(int index, ref UInt64 data)
        {
            data = BitConverter.ToUInt64(GetAtWorker(index, Definitions.LongTypeSize), 0);
        }

        protected void GetAt(int index, ref SByte data)
        {
            Byte[] bin = GetAtWorker(index, Definitions.ByteTypeSize);
            data = (SByte)bin[0];
        }

        protected void GetAt(int index, ref Int16 data)
        {
            data = BitConverter.ToInt16(GetAtWorker(index, Definitions.ShortTypeSize), 0);
        }

        protected void GetAt(int index, ref Int32 data)
        {
            data = BitConverter.ToInt32(GetAtWorker(index, Definitions.IntTypeSize), 0);
        }

        protected void GetAt(int index, ref Int64 data)
        {
            data = BitConverter.ToInt64(GetAtWorker(index, Definitions.LongTypeSize), 0);
        }

        protected void GetAt(int index, ref Single data)
        {
            data = BitConverter.ToSingle(GetAtWorker(index, Definitions.FloatTypeSize), 0);
        }

        protected void GetAt(int index, ref Double data)
        {
            data = BitConverter.ToDouble(GetAtWorker(index, Definitions.DoubleTypeSize), 0);
        }

        private Byte[] GetAtWorker(int index, int size)
        {
            // Move index past header
            index += Definitions.HeaderSize;

            // While serialized the last bytes are the CRC, so readable data ends before the
            // footer; a read reaching into it throws PacketOutOfRangeException.
            if (m_isSerialized)
            {
                if (index + size > m_buffer.Count - Definitions.PacketFooterSize)
                    throw new PacketOutOfRangeException();
            }
            else
            {
                if (index + size > m_buffer.Count)
                    throw new PacketOutOfRangeException();
            }

            Byte[] bin = new Byte[size];
            m_buffer.CopyTo(index, bin, 0, size);

            // Bytes are stored low first; reversing on big-endian hosts gives BitConverter host
            // order.
            if (!BitConverter.IsLittleEndian)
                Array.Reverse(bin);

            return bin;
        }

        #endregion
        #region GetAt (user-defined type) functions

        protected int GetAt<T>(int index, T data)
        {
            return GetAt(index, data, true);
        }

        /// <summary>
        /// Refills data from index and returns the bytes consumed; it collects the same marked
        /// members in the same order as SetAt&lt;T&gt;, so the layout read must match the one
        /// written.
        /// </summary>
        protected int GetAt<T>(int index, T data, bool inherit)
        {
            int origIndex = index;

            // We can not handle strings directly (due to variable length)
            if (data is String)
            {
                throw new PacketStringNotSupportedException();
            }

            // If this is array, read size first
            if (data is IList)
            {
                // Lists read their count and elements first, matching the count-then-elements
                // layout SetArrayAt writes.
                index += GetArrayAt(index, data as IList, inherit);
            }

            IEnumerable<FieldInfo> fields = data.GetType().GetRuntimeFields();
            IEnumerable<PropertyInfo> properties = data.GetType().GetRuntimeProperties();

            // Using a sorted set
            SortedSet<SerializableMemberInfo> memberSet = new SortedSet<SerializableMemberInfo>( new SerializableMemberInfoComparer() );

            // Add fields
            foreach (FieldInfo fi in fields)
            {
                OxSerializableAttribute attrib
                    = fi.GetCustomAttribute<OxSerializableAttribute>(inherit);

                if (attrib != null)
                {
                    // Same comparer and same duplicate rule as SetAt<T>, so both sides agree on
                    // which members take part.
                    memberSet.Add(new SerializableMemberInfo
                                      {
                                          MemberInfo = fi,
                                          Index = attrib.Index
                                      });
                }
            }

            // Add properties
            foreach (PropertyInfo pi in properties)
            {
                // The same members as SetAt writes: a property with no getter is skipped. One
                // with no setter is still read, so that its bytes are stepped over.
                if (!pi.CanRead)
                    continue;

                OxSerializableAttribute attrib
                    = pi.GetCustomAttribute<OxSerializableAttribute>(inherit);

                if (attrib != null)
                {
                    memberSet.Add(new SerializableMemberInfo
                                      {
                                          MemberInfo = pi,
                                          Index = attrib.Index
                                      });
                }
            }

            // Sort set, get each field/property
            foreach ( SerializableMemberInfo smi in memberSet )
            {
                // Ordering was taken care of by sorted set
                if (smi.MemberInfo is FieldInfo)
                {
                    FieldInfo fi = smi.MemberInfo as FieldInfo;
                    Type fieldType = fi.FieldType;

                    // A member type needs a parameterless constructor, since each value is made as
                    // a fresh instance and then filled. Constants cannot be assigned, so their
                    // bytes are only stepped over.
                    Object fieldValue = GetAtDispatcher(ref index,
                        Activator.CreateInstance(fieldType),
                        inherit);
                    // The field receives the fresh instance the dispatcher filled, so an object
                    // already held in the field is replaced, not reused.
                    if (!fi.IsLiteral)
                        fi.SetValue(data, fieldValue);
                }
                else
                {
                    PropertyInfo pi = smi.MemberInfo as PropertyInfo;
                    Type propType = pi.PropertyType;

                    Object propValue = GetAtDispatcher(ref index,
                        Activator.CreateInstance(propType),
                        inherit);
                    if (pi.CanWrite)
                        pi.SetValue(data, propValue, null);
                }
            }

            // Return byte delta
            return index - origIndex;
        }

        /// <summary>
        /// Reads a two-byte count and that many elements into data and returns the bytes consumed;
        /// a fixed-size list such as an array must already have exactly that many slots, while a
        /// growable list is cleared and refilled.
        /// </summary>
        protected int GetArrayAt(int index, IList data, bool inherit)
        {
            // This is kind of stupid, but if someone is going to put arrays in their packet, who am I to get in the way?
            if (data.IsReadOnly)
                throw new PacketInvalidArrayException();

            // Get initial size
            ushort listSize = 0;
            int initIndex = index;

            // The count is read at the start, and index then moves past it to the first element.
            GetAt(index, ref listSize);
            index += Definitions.ShortTypeSize;

            // Check to see if fixed size and count mismatch
            if (data.IsFixedSize && (listSize != data.Count))
                throw new PacketInvalidArrayException();

            // Obtain type per-instance to allow for polymorphism
            Type elemType = GetArrayType(data);

            // Handle fixed size arrays differently (they're pre-populated with elements, and those should be re-used)
            if (data.IsFixedSize)
            {
                // Each slot is assigned a newly created element filled by the dispatcher; a count
                // of 0 leaves the list as it is.
                for (ushort i = 0; i < listSize; i++)
                {
                    data[i] = GetAtDispatcher(ref index,
                        Activator.CreateInstance(elemType),
                        inherit);
                }
            }
            else
            {
                // Existing contents are discarded first, so on success a list ends with exactly
                // the count read.
                data.Clear();

                for (ushort i = 0; i < listSize; i++)
                {
                    // IList.Add returns -1 when it did not add the item; if any read throws, the
                    // list keeps the elements added so far.
                    if (-1 == data.Add(GetAtDispatcher(ref index,
                        Activator.CreateInstance(elemType),
                        inherit)))
                        throw new PacketInvalidArrayException();
                }
            }

            // Return bytes read
            return index - initIndex;
        }

        /// <summary>
        /// Generic dispatcher that ensures the correct getter is invoked when cast as Object
        /// </summary>
        /// <param name="index"></param>
        /// <param name="value"></param>
        private Object GetAtDispatcher(ref int index, Object value, bool inherit)
        {
            // value only picks the typed GetAt by its runtime type; the result comes back boxed
            // and index moves past the bytes read, keeping the caller's running offset in step.
            if (value is Boolean)
            {
                Boolean nVal = (Boolean)value;
                GetAt(index, ref nVal);
                index += Definitions.BooleanTypeSize;

                return nVal;
            }
            else if (value is Byte)
            {
                Byte nVal = (Byte)value;
                GetAt(index, ref nVal);
                index += Definitions.ByteTypeSize;

                return nVal;
            }
            else if (value is UInt16)
            {
                UInt16 nVal = (UInt16)value;
                GetAt(index, ref nVal);
                index += Definitions.ShortTypeSize;

                return nVal;
            }
            else if (value is UInt32)
            {
                UInt32 nVal = (UInt32)value;
                GetAt(index, ref nVal);
                index += Definitions.IntTypeSize;

                return nVal;
            }
            else if (value is UInt64)
            {
                UInt64 nVal = (UInt64)value;
                GetAt(index, ref nVal);
                index += Definitions.LongTypeSize;

                return nVal;
            }
            else if (value is SByte)
            {
                SByte nVal = (SByte)value;
                GetAt(index, ref nVal);
                index += Definitions.ByteTypeSize;

                return nVal;
            }
            else if (value is Int16)
            {
                Int16 nVal = (Int16)value;
                GetAt(index, ref nVal);
                index += Definitions.ShortTypeSize;

                return nVal;
            }
            else if (value is Int32)
            {
                Int32 nVal = (Int32)value;
                GetAt(index, ref nVal);
                index += Definitions.IntTypeSize;

                return nVal;
            }
            else if (value is Int64)
            {
                Int64 nVal = (Int64)value;
                GetAt(index, ref nVal);
                index += Definitions.LongTypeSize;

                return nVal;
            }
            else if (value is Single)
            {
                Single nVal = (Single)value;
                GetAt(index, ref nVal);
                index += Definitions.FloatTypeSize;

                return nVal;
            }
            else if (value is Double)
            {
                Double nVal = (Double)value;
                GetAt(index, ref nVal);
                index += Definitions.DoubleTypeSize;

                return nVal;
            }
            else
            {
                // User-defined type
                index += GetAt(index, value, inherit);

                // For a user type the object passed in is filled in place and returned, which is
                // why callers pass a fresh instance.
                return value;
            }
        }

        #endregion

        /// <summary>
        /// Skips over length in buffer without checking values
        /// </summary>
        /// <param name="size">Size in byte to skip, ie: UInt16 is 2, Object is sizeof(Object)</param>
        public void Skip(int size)
        {
            // Same bounds rule as GetAtWorker, applied to the absolute read pointer: skipping up
            // to the end of the data is allowed, beyond it throws.
            if (m_isSerialized)
            {
                if (m_getIndex + size > m_buffer.Count - Definitions.PacketFooterSize)
                    throw new PacketOutOfRangeException();
            }
            else
            {
                if (m_getIndex + size > m_buffer.Count)
                    throw new PacketOutOfRangeException();
            }

            m_getIndex += size;
        }

        #region Serialize functions

        /// <summary>
        /// Serialize packet.
        /// 
        /// Overwrites DataLength and Checksum fields in packet header.
        /// Appends CRC.
        /// 
        /// Returns packet as ReadOnlyCollection.
        /// </summary>
        public ReadOnlyCollection<byte> Serialize()
        {
            // A second call with no change in between finds m_isSerialized set and leaves the
            // buffer as it is.
            SerializeWorker();
            
            // ReadOnlyCollection wraps m_buffer without copying it, so later writes to the packet
            // show through the returned collection.
            return new ReadOnlyCollection<byte>(m_buffer);
        }

        /// <summary>
        /// Overload of Serialize() that returns packet data through an out parameter.
        /// </summary>
        /// <param name="data">Out collection of bytes</param>
        public void Serialize(out ReadOnlyCollection<byte> data)
        {
            SerializeWorker();

            data = new ReadOnlyCollection<byte>(m_buffer);
        }

        /// <summary>
        /// Overload of Serialize() that returns packet data through an out parameter.
        /// </summary>
        /// <param name="data">Out collection of bytes</param>
        public void Serialize(out List<byte> data)
        {
            SerializeWorker();

            // Hands out m_buffer itself, so changes made through the list alter the packet without
            // resetting m_isSerialized.
            data = m_buffer;
        }

        /// <summary>
        /// Handling for serialization (redundant)
        /// </summary>
        private void SerializeWorker()
        {
            // Check if we've already serialized
            if (!m_isSerialized)
            {
                // Compute data size
                UInt16 packetDataSize = (UInt16)(m_buffer.Count - Definitions.HeaderSize);

                // Set LSB/MSB
                m_buffer[4] = GetLSB(packetDataSize);
                // The data length goes in bytes 4 and 5, low byte first, so 300 data bytes give 44
                // and 1; it is written before the checksum is calculated, so the checksum sees the
                // new length.
                m_buffer[5] = GetMSB(packetDataSize);

                // Compute checksum
                m_buffer[6] = Checksum.Calculate(m_buffer, 6);

                // Compute CRC
                UInt16 crc = CRC.Calculate(m_buffer, Definitions.HeaderSize, m_buffer.Count - Definitions.HeaderSize);
                // CRC.Calculate is given the data start and length, and its result is appended low
                // byte first; DataLength and the read bounds leave these bytes out while
                // m_isSerialized is set.
                m_buffer.Add(GetLSB(crc));
                m_buffer.Add(GetMSB(crc));

                m_isSerialized = true;
            }
        }

        #endregion

        /// <summary>
        /// Low byte of a 16-bit value: 0x1234 gives 0x34.
        /// </summary>
        private static Byte GetLSB(UInt16 val)
        {
            return (Byte)(val & 0x00FF);
        }

        /// <summary>
        /// High byte of a 16-bit value: 0x1234 gives 0x12.
        /// </summary>
        private static Byte GetMSB(UInt16 val)
        {
            return (Byte)((val >> 8) & 0x00FF);
        }

        /// <summary>
        /// Pairs a marked field or property with its attribute Index so members can be sorted.
        /// </summary>
        private class SerializableMemberInfo
        {
            public MemberInfo MemberInfo { get; set; }
            /// <summary>
            /// Copied from OxSerializableAttribute.Index, which is UInt16.MaxValue unless set.
            /// </summary>
            public UInt16 Index { get; set; }
        }

        /// <summary>
        /// Orders members by Index ascending and, for equal Index, by string.Compare of their
        /// names; unset members share UInt16.MaxValue, so Index 0 "Z" comes before default "A",
        /// which comes before default "B".
        /// </summary>
        private class SerializableMemberInfoComparer : IComparer< SerializableMemberInfo >
        {
            public int Compare( SerializableMemberInfo x, SerializableMemberInfo y )
            {
                if (x.Index == y.Index)
                {
                    return string.Compare(x.MemberInfo.Name, y.MemberInfo.Name);
                }
                else
                    return (x.Index < y.Index) ? -1 : 1;
            }
        }
    }

    /// <summary>
    /// Common base of the packet exception types below, so catching it covers all four.
    /// </summary>
    public class PacketException : Exception
    {
        public PacketException()
        {
        }

        public PacketException(String message)
            : base(message)
        {
        }

        public PacketException(String message, Exception inner)
            : base(message, inner)
        {
        }
    }

    /// <summary>
    /// Thrown by SetAt&lt;T&gt; and GetAt&lt;T&gt; when they meet a string.
    /// </summary>
    public class PacketStringNotSupportedException : PacketException
    {
        public PacketStringNotSupportedException()
        {
        }

        public PacketStringNotSupportedException(String message)
            : base(message)
        {
        }

        public PacketStringNotSupportedException(String message, Exception inner)
            : base(message, inner)
        {
        }
    }

    /// <summary>
    /// Thrown when a write would take the buffer past 65533 bytes before the CRC.
    /// </summary>
    public class PacketBufferFullException : PacketException
    {
        public PacketBufferFullException()
        {
        }

        public PacketBufferFullException(String message)
            : base(message)
        {
        }

        public PacketBufferFullException(String message, Exception inner)
            : base(message, inner)
        {
        }
    }

    /// <summary>
    /// Thrown when a read, a Skip or an array count slot would fall outside the data.
    /// </summary>
    public class PacketOutOfRangeException : PacketException
    {
        public PacketOutOfRangeException()
        {
        }

        public PacketOutOfRangeException(String message)
            : base(message)
        {
        }

        public PacketOutOfRangeException(String message, Exception inner)
            : base(message, inner)
        {
        }
    }

    /// <summary>
    /// Thrown when a list cannot be read into: it is read-only, its fixed size differs from the
    /// count, its element type cannot be found, or an Add did not take.
    /// </summary>
    public class PacketInvalidArrayException : PacketException
    {
        public PacketInvalidArrayException()
        {
        }

        public PacketInvalidArrayException(String message)
            : base(message)
        {
        }

        public PacketInvalidArrayException(String message, Exception inner)
            : base(message, inner)
        {
        }
    }
}
