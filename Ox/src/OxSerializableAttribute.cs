using System;

namespace Ox
{
    /// <summary>
    /// OxSerializable type
    /// </summary>
    [AttributeUsage(AttributeTargets.Field | AttributeTargets.Property,
        Inherited = true, AllowMultiple = false)]
    public class OxSerializableAttribute : Attribute
    {
        private UInt16 m_index;

        public OxSerializableAttribute()
        {
            // Unset members all share the largest index, so they sort after explicitly indexed
            // members and are ordered among themselves by name.
            m_index = UInt16.MaxValue;
        }

        /// <summary>
        /// Serialization index - it will be explicitly set for these values.
        /// 
        /// Do not assign member variables in the UInt16.Max - UInt16.Max-128 range,
        /// reserved for implementation-specific members.
        ///     Recommended usage is assigning members starting at 0 up to UInt16.Max-128.
        ///     
        /// This is really only necessary when either...
        ///     1) Not implementing entire class and members for member packet object
        ///     2) Wish to enforce explicit serialization order (by default, the order
        ///     is determined by member name)
        /// </summary>
        public UInt16 Index
        {
            get
            {
                return m_index;
            }
            set
            {
                m_index = value;
            }
        }
    }
}
