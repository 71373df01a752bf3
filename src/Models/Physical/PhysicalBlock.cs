/*
 * Holds a block's offset, size and raw bytes together with its health, CRC result and a
 * classification label.
 */
namespace IxsaTra.Models.Physical
{
    public sealed class PhysicalBlock
    {
        public ulong Offset { get; init; }

        public ulong Size { get; init; }

        public byte[] RawBytes { get; init; } =
            Array.Empty<byte>();

        /// <summary>
        /// An unset Health reads as BlockHealth.Valid, its first member.
        /// </summary>
        public BlockHealth Health { get; set; }

        public uint Crc { get; set; }

        public bool CrcValid { get; set; }

        /// <summary>
        /// Stays "Unknown" until something assigns a classification.
        /// </summary>
        public string Classification { get; set; } =
            "Unknown";
    }
}
