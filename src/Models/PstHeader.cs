/*
 * Parses a fixed-layout header from a raw byte buffer into init-only fields and derives validity
 * flags from them. FromBytes reads values at fixed offsets through local helpers, which return 0
 * whenever a field would extend past length. It computes a partial and a full CRC check with
 * PstCrc32. It sets IsStructurallyValid from the length, magic, version and platform checks. An
 * exception, a null buffer or fewer than 16 bytes yields a default header, in which every validity
 * flag is false.
 */
using IxsaTra.Services;

namespace IxsaTra.Models
{
    public sealed class PstHeader
    {
        public uint Magic { get; init; }

        public ushort ClientMagic { get; init; }

        public ushort Version { get; init; }

        public ushort ClientVersion { get; init; }

        public byte PlatformCreate { get; init; }

        public byte PlatformAccess { get; init; }

        public ulong FileEof { get; init; }

        public ulong NbtBid { get; init; }

        public ulong NbtIb { get; init; }

        public ulong BbtBid { get; init; }

        public ulong BbtIb { get; init; }

        /// <summary>
        /// Any version of 23 or above counts as Unicode, including values that VersionValid
        /// rejects; 14 and 15 do not count.
        /// </summary>
        public bool IsUnicode =>
            Version >= 23;

        public bool IsStructurallyValid { get; set; }

        public bool PartialCrcValid { get; set; }

        public bool FullCrcValid { get; set; }

        /// <summary>
        /// Only FromBytes sets this; it is true when at least 479 bytes were supplied.
        /// </summary>
        public bool HasRequiredLength { get; private set; }

        public bool MagicValid =>
            Magic == 0x4E444221;

        public bool ClientMagicValid =>
            ClientMagic == 0x4D53;

        /// <summary>
        /// Exactly four version values pass this check.
        /// </summary>
        public bool VersionValid =>
            Version == 14 ||
            Version == 15 ||
            Version == 23 ||
            Version == 24;

        /// <summary>
        /// Both platform bytes must equal 1; a default header fails because both are 0.
        /// </summary>
        public bool PlatformValid =>
            PlatformCreate == 1 &&
            PlatformAccess == 1;

        /// <summary>
        /// Stays null unless at least 528 bytes were supplied. Once set, it holds the value stored
        /// at offset 524, whether or not that value matched the computed CRC.
        /// </summary>
        public uint? StoredFullCrc
        {
            get;
            private set;
        }

        /// <summary>
        /// Every read is bounded by length, not by buffer.Length. If length exceeds the buffer,
        /// BitConverter or the indexer throws, and the catch turns that into an empty header.
        /// </summary>
        public static PstHeader FromBytes(
    byte[] buffer,
    int length)
        {
            try
            {
                if (buffer == null)
                    return new PstHeader();

                // Fewer than 16 bytes cannot hold the magic, version and platform fields, so an
                // empty header is returned.
                if (length < 16)
                    return new PstHeader();

                uint magic =
                    ReadUInt32(0);

                ushort clientMagic =
                    ReadUInt16(8);

                ushort version =
                    ReadUInt16(10);

                ushort clientVersion =
                    ReadUInt16(12);

                byte platformCreate =
                    length > 14
                        ? buffer[14]
                        : (byte)0;

                byte platformAccess =
                    length > 15
                        ? buffer[15]
                        : (byte)0;

                // Fields at offset 184 and beyond read as 0 when length is too short. For example,
                // a 100-byte buffer gives a FileEof of 0 and 0 for all four tree values.
                ulong fileEof =
                    ReadUInt64(184);

                ulong nbtBid =
                    ReadUInt64(216);

                ulong nbtIb =
                    ReadUInt64(224);

                ulong bbtBid =
                    ReadUInt64(232);

                ulong bbtIb =
                    ReadUInt64(240);

                // The partial check compares the value at offset 4 with PstCrc32.Compute(buffer,
                // 8, 471); since 8 + 471 = 479, it needs length 479. The full check compares the
                // value at offset 524 with Compute(buffer, 8, 516); since 8 + 516 = 524, the
                // stored value sits right after the range and needs length 528. When length is too
                // short, each check is false without computing.
                var header = new PstHeader
                {
                    Magic = magic,
                    ClientMagic = clientMagic,
                    Version = version,
                    ClientVersion = clientVersion,

                    PlatformCreate = platformCreate,
                    PlatformAccess = platformAccess,

                    FileEof = fileEof,
                    NbtBid = nbtBid,
                    NbtIb = nbtIb,
                    BbtBid = bbtBid,
                    BbtIb = bbtIb,

                    HasRequiredLength = length >= 479,

                    PartialCrcValid = length >= 479 && ReadUInt32(4) == PstCrc32.Compute(buffer, 8, 471),
                    FullCrcValid = length >= 528 && ReadUInt32(524) == PstCrc32.Compute(buffer, 8, 516)
                };

                // This uses the same 528-byte threshold as FullCrcValid, so StoredFullCrc is
                // non-null exactly when the full check could run.
                if (length >= 528)
                {
                    header.StoredFullCrc = ReadUInt32(524);
                }

                // The CRC flags are not part of this check.
                header.IsStructurallyValid =
                    header.HasRequiredLength &&
                    header.MagicValid &&
                    header.ClientMagicValid &&
                    header.VersionValid &&
                    header.PlatformValid;

                return header;
            }
            catch
            {
                // Any exception yields an all-default header, for example when length exceeds
                // buffer.Length.
                return new PstHeader();
            }

            // Returns 0 instead of throwing when the 8-byte field would run past length; for
            // example, offset 240 needs a length of at least 248. BitConverter reads in the
            // machine's byte order.
            ulong ReadUInt64(
                int offset)
            {
                if (offset < 0 ||
                    offset + 8 > length)
                    return 0;

                return BitConverter.ToUInt64(
                    buffer,
                    offset);
            }

            // Same bounds rule for 2-byte fields; offset 12 needs a length of at least 14, which
            // the 16-byte guard already ensures.
            ushort ReadUInt16(
                int offset)
            {
                if (offset < 0 ||
                    offset + 2 > length)
                    return 0;

                return BitConverter.ToUInt16(
                    buffer,
                    offset);
            }

            // Same bounds rule for 4-byte fields; offset 524 needs a length of at least 528.
            uint ReadUInt32(
                int offset)
            {
                if (offset < 0 ||
                    offset + 4 > length)
                    return 0;

                return BitConverter.ToUInt32(
                    buffer,
                    offset);
            }
        }
    }
}
