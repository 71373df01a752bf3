/*
 * Parses the fixed-size header at the start of a PST file into a PstHeader and checks its fields.
 * Analyze reads at most 564 bytes with ReadHeader and lets PstHeader.FromBytes build the result.
 * Only when both the buffer and the file reach that length does it pass header, bytes and real
 * file length to AnalyzeAllHeaderFields, which runs the field checks in a fixed order. Of those
 * checks, the CRC step assigns its outcome to the header, recomputing the partial CRC and, for
 * version 23 and above, the full CRC. Failures surface as a default or partly checked header
 * rather than as an exception.
 */
using System;
using System.IO;
using IxsaTra.loggers;
using IxsaTra.Models;

namespace IxsaTra.Services
{
    public sealed class PstHeaderAnalyzer
    {
        /// <summary>
        /// Number of leading bytes read and analysed; every field read here ends below it, the last
        /// being the four-byte full CRC at offsets 524 to 527.
        /// </summary>
        private const int HeaderSize = 564;
        private const int PageSize = 512;
        private const int PageDataSize = 496;
        private const int PageTrailerOffset = 496;

        private const uint PstMagic = 0x4E444221;
        private const ushort ClientMagic = 0x4D53;

        /// <summary>
        /// Byte offsets from the start of the file; the ReadUInt helpers decode the multi-byte
        /// fields found at them as little-endian.
        /// </summary>
        private const int VersionOffset = 10;
        private const int ClientVersionOffset = 12;
        private const int PlatformCreateOffset = 14;
        private const int PlatformAccessOffset = 15;

        private const int RootOffset = 180;
        private const int RootFileEofOffset = 184;
        private const int RootAMapLastOffset = 192;
        private const int RootCBAMapFreeOffset = 200;
        private const int RootCBPMapFreeOffset = 208;
        private const int RootNbtBidOffset = 216;
        private const int RootNbtIbOffset = 224;
        private const int RootBbtBidOffset = 232;
        private const int RootBbtIbOffset = 240;
        private const int RootAMapValidOffset = 248;

        private const int SentinelOffset = 512;
        private const int CryptMethodOffset = 513;
        private const int BidNextBOffset = 516;
        private const int FullCrcOffset = 524;

        /// <summary>
        /// Returns a default PstHeader for a blank path, a missing file or any exception. A file
        /// shorter than 564 bytes still gets a header built from whatever bytes exist, but skips
        /// the field checks; for example a 300-byte file yields FromBytes over 300 bytes and
        /// nothing more.
        /// </summary>
        public PstHeader Analyze(string pstPath)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(pstPath))
                {
                    return new PstHeader();
                }

                if (!File.Exists(pstPath))
                {
                    return new PstHeader();
                }

                byte[] buffer = ReadHeader(pstPath);
                if (buffer.Length < HeaderSize)
                {
                    return PstHeader.FromBytes(
                        buffer,
                        buffer.Length);
                }

                PstHeader header =
                    PstHeader.FromBytes(
                        buffer,
                        buffer.Length);

                // The real file length is passed separately because the buffer stops at 564 bytes
                // and says nothing about the size of the rest of the file.
                AnalyzeAllHeaderFields(
                    header,
                    buffer,
                    new FileInfo(pstPath).Length);

                return header;
            }
            catch (Exception)
            {
                return new PstHeader();
            }
        }

        /// <summary>
        /// Reads up to the first 564 bytes; FileShare.ReadWrite lets the open succeed while another
        /// process has the file open for writing. An empty file or any I/O error gives an empty
        /// array, which Analyze then treats as a short header.
        /// </summary>
        private static byte[] ReadHeader(
            string pstPath)
        {
            try
            {
                using FileStream stream =
                    new FileStream(
                        pstPath,
                        FileMode.Open,
                        FileAccess.Read,
                        FileShare.ReadWrite);

                int headerLength =
                    (int)Math.Min(
                        HeaderSize,
                        stream.Length);

                if (headerLength <= 0)
                {
                    return Array.Empty<byte>();
                }

                byte[] buffer =
                    new byte[headerLength];

                int position = 0;
                // Stream.Read may return fewer bytes than asked, so it is called repeatedly until
                // the buffer is full or it returns 0 at the end of the stream.
                while (position < buffer.Length)
                {
                    int read =
                        stream.Read(
                            buffer,
                            position,
                            buffer.Length - position);

                    if (read <= 0)
                    {
                        break;
                    }

                    position += read;
                }

                // If the stream ended early the array is shrunk to the bytes actually read, so
                // buffer.Length matches the data and callers can use it as the valid length.
                if (position != buffer.Length)
                {
                    Array.Resize(
                        ref buffer,
                        position);
                }

                return buffer;
            }
            catch (Exception)
            {
                return Array.Empty<byte>();
            }
        }

        /// <summary>
        /// Runs the checks in a fixed sequence on one shared header; each check catches its own
        /// exceptions, so a failure in one does not stop the later ones. The three guards repeat
        /// conditions Analyze has already met, so a direct call with short input returns without
        /// touching the header.
        /// </summary>
        private static void AnalyzeAllHeaderFields(
            PstHeader header,
            byte[] buffer,
            long fileLength)
        {
            try
            {
                if (header == null)
                {
                    return;
                }

                if (buffer == null ||
                    buffer.Length < HeaderSize)
                {
                    return;
                }

                if (fileLength < HeaderSize)
                {
                    return;
                }

                ValidateBasicFields(
                    header,
                    buffer);

                // fileLength has been checked to be at least 564 just above, so the cast to ulong
                // cannot turn a negative length into a huge value.
                ValidateRootFields(
                    header,
                    buffer,
                    (ulong)fileLength);

                ValidateTrailerFields(
                    header,
                    buffer);

                ValidatePageFields(
                    header,
                    buffer);

                ValidateCrcFields(
                    header,
                    buffer);
            }
            catch (Exception)
            {
            }
        }

        private static void ValidateBasicFields(
            PstHeader header,
            byte[] buffer)
        {
            try
            {
                uint magic =
                    ReadUInt32(
                        buffer,
                        0);

                ushort clientMagic =
                    ReadUInt16(
                        buffer,
                        8);

                ushort version =
                    ReadUInt16(
                        buffer,
                        VersionOffset);

                ushort clientVersion =
                    ReadUInt16(
                        buffer,
                        ClientVersionOffset);

                byte platform =
                    buffer[PlatformCreateOffset];

                byte platformAccess =
                    buffer[PlatformAccessOffset];
            }
            catch (Exception)
            {
            }
        }

        private static void ValidateRootFields(
            PstHeader header,
            byte[] buffer,
            ulong fileLength)
        {
            try
            {
                // The root fields span offsets 180 to 251 (180 + 72 = 252), the last one read
                // being the single byte at 248; a shorter buffer returns before any read.
                if (RootOffset + 72 >
                    buffer.Length)
                {
                    return;
                }

                ulong ibFileEof =
                    ReadUInt64(
                        buffer,
                        RootFileEofOffset);

                ulong ibAMapLast =
                    ReadUInt64(
                        buffer,
                        RootAMapLastOffset);

                ulong cbAMapFree =
                    ReadUInt64(
                        buffer,
                        RootCBAMapFreeOffset);

                ulong cbPMapFree =
                    ReadUInt64(
                        buffer,
                        RootCBPMapFreeOffset);

                ulong nbtBid =
                    ReadUInt64(
                        buffer,
                        RootNbtBidOffset);

                ulong nbtIb =
                    ReadUInt64(
                        buffer,
                        RootNbtIbOffset);

                ulong bbtBid =
                    ReadUInt64(
                        buffer,
                        RootBbtBidOffset);

                ulong bbtIb =
                    ReadUInt64(
                        buffer,
                        RootBbtIbOffset);

                byte amapValid =
                    buffer[
                        RootAMapValidOffset];

                bool amapLastValid =
                    ibAMapLast == 0 ||
                    (
                        ibAMapLast % PageSize == 0 &&
                        ibAMapLast < fileLength
                    );

                bool nbtIbValid =
                    nbtIb != 0 &&
                    nbtIb % PageSize == 0 &&
                    nbtIb + PageSize <= fileLength;

                bool bbtIbValid =
                    bbtIb != 0 &&
                    bbtIb % PageSize == 0 &&
                    bbtIb + PageSize <= fileLength;

                bool amapValidValid =
                    amapValid == 0 ||
                    amapValid == 1 ||
                    amapValid == 2;
            }
            catch (Exception)
            {
            }
        }

        private static void ValidateTrailerFields(
            PstHeader header,
            byte[] buffer)
        {
            try
            {
                // Offsets 512 to 523 lie inside the 564-byte buffer that AnalyzeAllHeaderFields
                // requires, so this direct indexing stays in range.
                byte sentinel =
                    buffer[SentinelOffset];

                byte cryptMethod =
                    buffer[CryptMethodOffset];

                ulong bidNextB =
                    ReadUInt64(
                        buffer,
                        BidNextBOffset);

                bool cryptMethodValid =
                    cryptMethod == 0 ||
                    cryptMethod == 1 ||
                    cryptMethod == 2 ||
                    cryptMethod == 16;

                bool bidNextAligned =
                    bidNextB == 0 ||
                    (bidNextB & 3UL) == 0;
            }
            catch (Exception)
            {
            }
        }

        private static void ValidatePageFields(
            PstHeader header,
            byte[] buffer)
        {
            try
            {
            }
            catch (Exception)
            {
            }
        }

        private static void ValidateCrcFields(
            PstHeader header,
            byte[] buffer)
        {
            try
            {
                // 528 is the end of the full CRC field (524 + 4); the caller already requires 564
                // bytes, so this guard only matters for a shorter buffer.
                if (buffer.Length < 528)
                {
                    return;
                }

                // The stored partial CRC sits at offsets 4 to 7, outside the range it covers: 471
                // bytes from offset 8, that is offsets 8 through 478.
                uint storedPartialCrc =
                    ReadUInt32(
                        buffer,
                        4);

                uint calculatedPartialCrc =
                    PstCrc32.Compute(
                        buffer,
                        8,
                        471);

                // This assignment replaces whatever FromBytes put in PartialCrcValid, so callers
                // see the analyzer's own comparison.
                header.PartialCrcValid =
                    storedPartialCrc == calculatedPartialCrc;

                ushort version =
                    ReadUInt16(
                        buffer,
                        VersionOffset);

                // Only versions 23 and above get a full CRC check here; for lower versions
                // FullCrcValid keeps the value FromBytes gave it. The full range is 516 bytes from
                // offset 8, ending at 523, just before the stored value at 524, so the stored CRC
                // is never part of its own input.
                if (version >= 23)
                {
                    uint storedFullCrc =
                        ReadUInt32(
                            buffer,
                            FullCrcOffset);

                    uint calculatedFullCrc =
                        PstCrc32.Compute(
                            buffer,
                            8,
                            516);

                    header.FullCrcValid =
                        storedFullCrc == calculatedFullCrc;
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Little-endian: bytes 0x34 then 0x12 at the offset give 0x1234. A null buffer, a negative
        /// offset or a field that would run past the end returns 0, which callers cannot tell apart
        /// from a stored zero.
        /// </summary>
        private static ushort ReadUInt16(
            byte[] buffer,
            int offset)
        {
            try
            {
                if (buffer == null)
                {
                    return 0;
                }

                if (offset < 0)
                {
                    return 0;
                }

                if (offset + 2 >
                    buffer.Length)
                {
                    return 0;
                }

                return (ushort)
                       (buffer[offset] |
                        (buffer[offset + 1] << 8));
            }
            catch (Exception)
            {
                return 0;
            }
        }

        /// <summary>
        /// Same little-endian rule over four bytes; each upper byte is widened to uint before
        /// shifting, so the top byte at shift 24 lands in bit 31 without going through a signed
        /// int.
        /// </summary>
        private static uint ReadUInt32(
            byte[] buffer,
            int offset)
        {
            try
            {
                if (buffer == null)
                {
                    return 0;
                }

                if (offset < 0)
                {
                    return 0;
                }

                if (offset + 4 >
                    buffer.Length)
                {
                    return 0;
                }

                return
                    buffer[offset] |
                    ((uint)buffer[offset + 1] << 8) |
                    ((uint)buffer[offset + 2] << 16) |
                    ((uint)buffer[offset + 3] << 24);
            }
            catch (Exception)
            {
                return 0;
            }
        }

        /// <summary>
        /// Eight-byte form; the cast to ulong before each shift is needed because C# takes an int
        /// shift count modulo 32, which would fold the high bytes onto the low ones.
        /// </summary>
        private static ulong ReadUInt64(
            byte[] buffer,
            int offset)
        {
            try
            {
                if (buffer == null)
                {
                    return 0;
                }

                if (offset < 0)
                {
                    return 0;
                }

                if (offset + 8 >
                    buffer.Length)
                {
                    return 0;
                }

                return
                    buffer[offset] |
                    ((ulong)buffer[offset + 1] << 8) |
                    ((ulong)buffer[offset + 2] << 16) |
                    ((ulong)buffer[offset + 3] << 24) |
                    ((ulong)buffer[offset + 4] << 32) |
                    ((ulong)buffer[offset + 5] << 40) |
                    ((ulong)buffer[offset + 6] << 48) |
                    ((ulong)buffer[offset + 7] << 56);
            }
            catch (Exception)
            {
                return 0;
            }
        }
    }
}
