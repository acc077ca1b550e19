namespace Ox
{
    /// <summary>
    /// A packet type for application use, which defaults to packet version 2
    /// unless a version number is given.
    /// </summary>
    public class ApplicationPacket : Packet
    {
        /// <summary>
        /// Used by the parameterless constructor; a version passed to the other constructor is
        /// stored as given, with no check against this value.
        /// </summary>
        private const byte PacketVersion = 2;

        /// <summary>
        /// Default application packet constructor.
        /// </summary>
        public ApplicationPacket()
            : base(PacketVersion)
        {
        }

        /// <summary>
        /// Application packet constructor with user-defined version number.
        /// </summary>
        /// <param name="ver">Packet version number.</param>
        public ApplicationPacket(byte ver)
            : base(ver)
        {
        }
    }
}
