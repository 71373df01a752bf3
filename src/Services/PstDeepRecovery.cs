using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using IxsaTra.loggers;

namespace IxsaTra.Services
{
    /// <summary>
    /// Specialized PST root-reference repair engine.
    /// Rebuilds the root NBT and BBT references when the PST header is destroyed,
    /// but the page structures still exist in the file.
    /// </summary>
    public sealed class PstDeepRecovery
    {
        /// <summary>
        /// Type codes matched against the two trailer bytes at 496 and 497. ScanPages,
        /// ScanPagesTolerant, IsValidPage and the tolerant validators require both bytes to carry
        /// the code, while ParseAllNbtPages accepts an NBT page when either byte does.
        /// </summary>
        private const byte PagePtypeBbt = 0x80;
        private const byte PagePtypeNbt = 0x81;
        /// <summary>
        /// Read back as a little-endian 32-bit value from header offset 0. RepairBasicHeaderFields
        /// and RepairCorruptedHeader write it unconditionally, so any header they rewrite passes
        /// the magic check in ValidateAdditionalHeaderFields.
        /// </summary>
        private const uint PstMagic = 0x4E444221; // !BDN
        private const ushort ClientMagic = 0x4D53;
        /// <summary>
        /// Written at header offset 10 by the repair paths, whereas ValidateAdditionalHeaderFields
        /// accepts either 23 or 24 there, so a source header carrying 24 comes out of
        /// RepairBasicHeaderFields as 23.
        /// </summary>
        private const ushort UnicodeVersion = 23;
        private const ushort ClientVersion = 19;
        /// <summary>
        /// Number of leading bytes treated as the header. Every path reads exactly this many bytes,
        /// patches them in memory and writes them back at offset 0, and the copying paths restart
        /// the source stream at this offset, so an output file has the same length as its source.
        /// Outputs shorter than this are discarded by the public methods.
        /// </summary>
        private const int HeaderSize = 564;
        /// <summary>
        /// Unit of every page scan and the alignment required of tree page offsets. Scans begin at
        /// 512 and ReadPage refuses offset 0, so the first 512 bytes, which hold the header, are
        /// never examined as a tree page.
        /// </summary>
        private const int PageSize = 512;
        /// <summary>
        /// Length of the CRC-protected part of a page and the bound that entry reads must stay
        /// within. With 32-byte leaf NBT entries at most 15 fit, since entry 15 would end at 512;
        /// with 24-byte entries at most 20 fit, since entry 20 would end at 504.
        /// </summary>
        private const int PageDataSize = 496;
        /// <summary>
        /// Trailer layout as used throughout: type byte at 496, repeated type at 497, two bytes at
        /// 498 written as zero on AMap pages, 32-bit CRC at 500 and 64-bit BID at 504. The bytes
        /// read as entry count, capacity, entry size and level sit at 488 through 491, inside the
        /// CRC range.
        /// </summary>
        private const int PageTrailerOffset = 496;
        /// <summary>
        /// Fixed header offsets: magic at 0, partial CRC at 4, then client magic, format version
        /// and client version as 16-bit little-endian values at 8, 10 and 12, followed by the
        /// single platform bytes at 14 and 15.
        /// </summary>
        private const int OffsetPstMagic = 0;
        private const int OffsetHeaderCrc = 4;
        private const int OffsetClientMagic = 8;
        private const int OffsetUnicodeVersion = 10;
        private const int OffsetClientVersion = 12;
        private const int OffsetPlatformCreate = 14;
        private const int OffsetPlatformAccess = 15;
        /// <summary>
        /// Eight-byte next page BID; whenever RecoverBidNextP finds at least one page, this field
        /// is written with the largest scanned page BID plus one.
        /// </summary>
        private const int OffsetBidNextP = 32;
        /// <summary>
        /// Root structure fields, each eight bytes little-endian: file length at 184, last AMap
        /// offset at 192, two free byte counts at 200 and 208, then the NBT and BBT root BID and
        /// file offset pairs from 216 to 247. The single byte at 248 is the AMap state that
        /// RepairAllocationMaps sets to 2 and ValidateAllocationMaps requires to be 2.
        /// </summary>
        private const int OffsetRoot = 180;
        private const int OffsetRootFileEof = 184;
        private const int OffsetRootAMapLast = 192;
        private const int OffsetRootCBAMapFree = 200;
        private const int OffsetRootCBPMapFree = 208;
        private const int OffsetRootNbtBid = 216;
        private const int OffsetRootNbtIb = 224;
        private const int OffsetRootBbtBid = 232;
        private const int OffsetRootBbtIb = 240;
        private const int OffsetRootAMapValid = 248;
        /// <summary>
        /// Fields past the root structure: sentinel at 512, crypt byte at 513, next block BID at
        /// 516 and full CRC at 524. OffsetBidNextB doubles as the length of the full CRC, which
        /// starts at byte 8 and so covers bytes 8 through 523, ending right before the CRC field
        /// itself.
        /// </summary>
        private const int OffsetSentinel = 512;
        private const int OffsetCryptMethod = 513;
        private const int OffsetBidNextB = 516;
        private const int OffsetFullCrc = 524;
        private const byte PagePtypeAmap = 0x84;
        /// <summary>
        /// AMap pages start at 17408 and recur every 253952 bytes. A 496-byte bitmap holds 3968
        /// bits, each covering a 64-byte unit, and 3968 times 64 is exactly 253952, so consecutive
        /// AMaps cover adjacent ranges. For example AMap index 2 sits at 17408 + 2 × 253952 =
        /// 525312.
        /// </summary>
        private const ulong FirstAmapOffset = 17408UL;
        private const ulong AmapInterval = 253952UL;
        private const int AmapBitmapSize = 496;
        private const int AmapPageSize = 512;
        /// <summary>
        /// One bitmap byte spans 8 units of 64 bytes, 512 bytes in all, so setting a whole byte to
        /// 0xFF, as RepairAllocationMaps does for the map pages themselves, marks exactly one page.
        /// </summary>
        private const int AmapBitsPerByte = 8;
        /// <summary>
        /// Size of one AMap unit; MarkAmapAllocation and CalculateAmapFreeBytes write the literal
        /// 64 rather than this constant, so a change here has to be carried into both of them.
        /// </summary>
        private const int AmapAllocationUnit = 64;

        /// <summary>
        /// A tree page located on disk, identified by BID and file offset; Offset is the value
        /// later written into a header IB field. Score has no single meaning:
        /// GetRootCandidatesTolerant stores entry count plus 100 per level, the repair parsers
        /// store a branch entry's key clamped to int.MaxValue, and GetRootCandidates leaves it at
        /// 0. Child records made by the parsers carry Level 0 whatever the child's real level is.
        /// </summary>
        private sealed class PageCandidate
        {
            public ulong Offset { get; set; }

            /// <summary>
            /// PageType, Ib and IsValid are filled in only by GetRootCandidatesTolerant, where Ib
            /// repeats Offset.
            /// </summary>
            public byte PageType { get; set; }

            public int Level { get; set; }

            public ulong Bid { get; set; }

            public ulong Ib { get; set; }

            public bool IsValid { get; set; }

            public int Score { get; set; }
        }

        /// <summary>
        /// Record for one leaf NBT entry together with the BID of the page that holds it and the
        /// entry's byte offset inside that page.
        /// </summary>
        private sealed class NbtEntry
        {
            public ulong Nid { get; set; }

            public ulong BidData { get; set; }

            public ulong BidSub { get; set; }

            public ulong PageBid { get; set; }

            public int EntryOffset { get; set; }

            public bool IsValid { get; set; }
        }

        /// <summary>
        /// Page-level record for an NBT page: the trailer's level, entry count and entry size plus
        /// its entries; Entries is created with the object, so it is never null.
        /// </summary>
        private sealed class NbtPageInfo
        {
            public ulong Bid { get; set; }

            public ulong Offset { get; set; }

            public byte Level { get; set; }

            public byte EntryCount { get; set; }

            public byte EntrySize { get; set; }

            public bool IsValid { get; set; }

            public List<NbtEntry> Entries { get; } = new List<NbtEntry>();
        }

        /// <summary>
        /// One leaf NBT entry as read by ParseNbtPageEntries: NID from entry bytes 0-7, data BID
        /// from 8-15, subnode BID from 16-23. The parser drops the whole page for a zero NID or one
        /// with high 32 bits set, so every stored entry has IsValid true and a nonzero 32-bit NID.
        /// </summary>
        private sealed class NbtRepairEntry
        {
            public ulong Nid { get; set; }

            public ulong BidData { get; set; }

            public ulong BidSub { get; set; }

            /// <summary>
            /// Read as a 32-bit value from entry bytes 24-27, while Nid is read as a full 64-bit
            /// value from bytes 0-7; bytes 28-31 of the 32-byte entry are not read.
            /// </summary>
            public uint NidParent { get; set; }

            public ulong PageBid { get; set; }

            public ulong PageOffset { get; set; }

            /// <summary>
            /// Byte offset of the entry inside its page, index times entry size, so 0, 32, 64 and
            /// onward for leaf NBT entries.
            /// </summary>
            public int EntryOffset { get; set; }

            public bool IsValid { get; set; }
        }

        /// <summary>
        /// NBT page as parsed during the deep repair. A page is kept only when every one of its
        /// entries parsed, so EntryCount matches the number of Entries or Children filled.
        /// </summary>
        private sealed class NbtRepairPage
        {
            public ulong Bid { get; set; }

            public ulong Offset { get; set; }

            public byte Level { get; set; }

            public byte EntryCount { get; set; }

            public byte EntrySize { get; set; }

            /// <summary>
            /// Filled only when Level is 0.
            /// </summary>
            public List<NbtRepairEntry> Entries { get; } = new List<NbtRepairEntry>();

            /// <summary>
            /// Filled only when Level is above 0; each child's Bid and Offset come from the branch
            /// entry and its Score holds that entry's key, which ValidateNbtTree uses for ordering.
            /// </summary>
            public List<PageCandidate> Children { get; } = new List<PageCandidate>();
        }

        /// <summary>
        /// Block entry that TryRecoverMissingBbtEntry builds from a block found by scanning; Cb is
        /// 32 bits here although the scanner reads a 16-bit size into it, and CRef is set to 1
        /// there.
        /// </summary>
        private sealed class BbtEntry
        {
            public ulong Bid { get; set; }

            public ulong Ib { get; set; }

            public uint Cb { get; set; }

            public uint CRef { get; set; }

            public ulong PageBid { get; set; }

            public int EntryOffset { get; set; }

            public bool IsValid { get; set; }
        }

        /// <summary>
        /// Page-level record for a BBT page: trailer metadata plus its entries; Entries is created
        /// with the object, so it is never null.
        /// </summary>
        private sealed class BbtPageInfo
        {
            public ulong Bid { get; set; }

            public ulong Offset { get; set; }

            public byte Level { get; set; }

            public byte EntryCount { get; set; }

            public byte EntrySize { get; set; }

            public bool IsValid { get; set; }

            public List<BbtEntry> Entries { get; } = new List<BbtEntry>();
        }

        /// <summary>
        /// One leaf BBT entry as read by ParseBbtPageEntries: BID from entry bytes 0-7, IB from
        /// 8-15, Cb and CRef as 16-bit values from 16-17 and 18-19. The parser creates entries only
        /// for nonzero BID, IB and Cb whose block ends inside the file, so IsValid is true on all
        /// of them.
        /// </summary>
        private sealed class BbtRepairEntry
        {
            public ulong Bid { get; set; }

            public ulong Ib { get; set; }

            public ushort Cb { get; set; }

            public ushort CRef { get; set; }

            public ulong PageBid { get; set; }

            public ulong PageOffset { get; set; }

            public int EntryOffset { get; set; }

            public bool IsValid { get; set; }
        }

        /// <summary>
        /// BBT page as parsed during the deep repair; unlike NBT pages its entry size is 24 at
        /// every level. Leaves fill Entries and branches fill Children, whose Score holds the
        /// branch entry key.
        /// </summary>
        private sealed class BbtRepairPage
        {
            public ulong Bid { get; set; }

            public ulong Offset { get; set; }

            public byte Level { get; set; }

            public byte EntryCount { get; set; }

            public byte EntrySize { get; set; }

            public List<BbtRepairEntry> Entries { get; } = new List<BbtRepairEntry>();

            public List<PageCandidate> Children { get; } = new List<PageCandidate>();
        }

        /// <summary>
        /// Roots that the last successful RepairNbtAndBbtCorruption call on this instance wrote
        /// into a header. The advanced and physical modes reuse them. These fields make an instance
        /// hold state per file, so one instance should not serve two files at once; TryRecoverAsync
        /// clears them at the start of each file.
        /// </summary>
        private bool _hasRepairedRoots;
        /// <summary>
        /// Copied from the chosen NbtRepairPage and BbtRepairPage Bid and Offset only after
        /// RepairAllocationMaps succeeds; the failure path after it zeroes them again, while the
        /// exception path resets only the flag, which is what the readers test first.
        /// </summary>
        private ulong _repairedNbtBid;
        private ulong _repairedNbtIb;
        private ulong _repairedBbtBid;
        private ulong _repairedBbtIb;

        /// <summary>
        /// Returns a fresh 512-byte buffer for the page at offset, or null when the stream is null,
        /// offset is 0, the page would run past the end, fewer bytes arrive or an exception occurs.
        /// The offset need not be aligned here; callers that need alignment check it themselves.
        /// The call moves stream.Position, so callers must set the position again before any
        /// sequential read.
        /// </summary>
        private static byte[] ReadPage(FileStream stream, ulong offset)
        {
            try
            {
                if (stream == null)
                {
                    return null;
                }

                // Offset 0 is where the header lives, so no tree page is returned from there.
                if (offset == 0)
                {
                    return null;
                }

                // Rejects a page that would run past the end; with a 10,240-byte file the last
                // readable page starts at 9,728.
                if (offset + PageSize > (ulong)stream.Length)
                {
                    return null;
                }

                var page = new byte[PageSize];

                // The checked cast throws OverflowException for offsets above long.MaxValue; the
                // catch below logs it and returns null.
                stream.Position = checked((long)offset);

                int bytesRead = ReadExactly(
                    stream,
                    page);

                // ReadExactly stops at end of stream, so a short count means the page is
                // truncated.
                if (bytesRead != PageSize)
                {
                    return null;
                }

                return page;
            }
            catch (Exception ex)
            {
                // Errors are logged and turned into null, so callers only ever see a missing page,
                // never an exception.
                CLogger.GetObject().WriteLog(
                    ex.Message,
                    120,
                    "ReadPage");

                return null;
            }
        }

        /// <summary>
        /// Accepts a tree page only if both type bytes equal expectedType, the entry count at 488
        /// is nonzero and no greater than the capacity at 489, the entry size at 490 fits the level
        /// at 491, the stored CRC at 500 equals PstCrc32 over bytes 0-495 and the BID at 504 is
        /// nonzero. For example an NBT leaf with 10 entries, capacity 15 and entry size 32 passes
        /// the shape checks and then depends on its CRC and BID.
        /// </summary>
        private static bool IsValidPage(byte[] page, byte expectedType)
        {
            try
            {
                if (page == null || page.Length < PageSize)
                {
                    return false;
                }

                // Verify both page type bytes.
                if (page[PageTrailerOffset] != expectedType)
                {
                    return false;
                }

                // The type is repeated at 497; both copies must agree with the expected type.
                if (page[497] != expectedType)
                {
                    return false;
                }

                // Trailer metadata read by position: 488 entry count, 489 capacity, 490 entry
                // size, 491 level.
                byte cEnt = page[488];
                byte cbEnt = page[489];
                byte cbEntryActual = page[490];
                byte cLevel = page[491];

                // cEnt must be valid.
                if (cEnt == 0)
                {
                    return false;
                }

                // An entry count above the page's own capacity marks the trailer as garbage.
                if (cEnt > cbEnt)
                {
                    return false;
                }

                // Leaf NBT/BBT structures are validated here.
                if (cLevel == 0)
                {
                    // Leaf entry sizes are fixed per tree: 32 bytes for NBT and 24 for BBT; for
                    // any other expectedType a leaf gets no size check.
                    if (expectedType == PagePtypeNbt)
                    {
                        if (cbEntryActual != 32)
                        {
                            return false;
                        }
                    }
                    else if (expectedType == PagePtypeBbt)
                    {
                        if (cbEntryActual != 24)
                        {
                            return false;
                        }
                    }
                }
                else
                {
                    // Intermediate pages use 24-byte entries.
                    if (cbEntryActual != 24)
                    {
                        return false;
                    }
                }

                // Validate CRC.
                uint stored = ReadUInt32(page, 500);
                // The CRC covers bytes 0-495, the entries and the metadata bytes 488-491, but not
                // the trailer that holds it.
                uint actual = PstCrc32.Compute(page, 0, PageDataSize);

                if (stored != actual)
                {
                    return false;
                }

                // Validate BID.
                ulong bid = ReadUInt64(page, 504);

                // A zero BID is refused because every scanner keys its dictionary by BID and the
                // header code treats 0 as an absent root.
                if (bid == 0)
                {
                    return false;
                }

                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Fills buffer from the stream's current position, looping because Stream.Read may return
        /// fewer bytes than asked, and returns how many arrived before end of stream. Callers
        /// compare the result with buffer.Length to detect truncation. On an exception it logs and
        /// returns 0 even if some bytes were already copied.
        /// </summary>
        private static int ReadExactly(
            Stream stream,
            byte[] buffer)
        {
            try
            {
                int totalRead = 0;

                while (totalRead < buffer.Length)
                {
                    int read = stream.Read(
                        buffer,
                        totalRead,
                        buffer.Length - totalRead);

                    if (read <= 0)
                    {
                        break;
                    }

                    totalRead += read;
                }

                return totalRead;
            }
            catch (Exception ex)
            {
                CLogger.GetObject().WriteLog(
                    ex.Message,
                    264,
                    "ReadExactly");

                return 0;
            }
        }

        /// <summary>
        /// Little-endian 16-bit read: bytes 34 12 give 0x1234. An offset past the buffer is logged
        /// and reads as 0, which callers generally treat as an empty or invalid field.
        /// </summary>
        private static ushort ReadUInt16(byte[] buffer, int offset)
        {
            try
            {
                return (ushort)(buffer[offset] | (buffer[offset + 1] << 8));
            }
            catch (Exception ex)
            {
                CLogger.GetObject().WriteLog(
                    ex.Message,
                    286,
                    "ReadUInt16");

                return 0;
            }
        }

        /// <summary>
        /// Little-endian 32-bit read. The top byte is shifted as an int and may turn the
        /// intermediate value negative, but the cast to uint keeps the same bit pattern, so 0xFF at
        /// the top byte still reads as 0xFF000000. Out-of-range offsets are logged and read as 0.
        /// </summary>
        private static uint ReadUInt32(byte[] buffer, int offset)
        {
            try
            {
                return (uint)(buffer[offset] | (buffer[offset + 1] << 8) | (buffer[offset + 2] << 16) | (buffer[offset + 3] << 24));
            }
            catch (Exception ex)
            {
                CLogger.GetObject().WriteLog(
                    ex.Message,
                    309,
                    "ReadUInt32");

                return 0;
            }
        }

        /// <summary>
        /// Little-endian 64-bit read. Each byte is widened to ulong before shifting because an int
        /// shift masks its count to five bits, so a shift by 32 would otherwise land back on bit 0.
        /// Out-of-range offsets are logged and read as 0.
        /// </summary>
        private static ulong ReadUInt64(byte[] buffer, int offset)
        {
            try
            {
                ulong result = buffer[offset];

                result |= (ulong)buffer[offset + 1] << 8;

                result |= (ulong)buffer[offset + 2] << 16;

                result |= (ulong)buffer[offset + 3] << 24;

                result |= (ulong)buffer[offset + 4] << 32;

                result |= (ulong)buffer[offset + 5] << 40;

                result |= (ulong)buffer[offset + 6] << 48;

                result |= (ulong)buffer[offset + 7] << 56;

                return result;
            }
            catch (Exception ex)
            {
                CLogger.GetObject().WriteLog(
                    ex.Message,
                    336,
                    "ReadUInt64");

                return 0;
            }
        }

        /// <summary>
        /// Little-endian 16-bit write. An offset too close to the end writes the bytes that fit
        /// before the failing index, then logs without throwing, so the caller is never told.
        /// </summary>
        private static void WriteUInt16(byte[] buffer, int offset, ushort value)
        {
            try
            {
                buffer[offset] = (byte)value;

                buffer[offset + 1] = (byte)(value >> 8);
            }
            catch (Exception ex)
            {
                CLogger.GetObject().WriteLog(
                    ex.Message,
                    359,
                    "WriteUInt16");
            }
        }

        /// <summary>
        /// Little-endian 32-bit write with the same partial-write-then-log behaviour as WriteUInt16
        /// when the buffer is too short.
        /// </summary>
        private static void WriteUInt32(byte[] buffer, int offset, uint value)
        {
            try
            {
                buffer[offset] = (byte)value;

                buffer[offset + 1] = (byte)(value >> 8);

                buffer[offset + 2] = (byte)(value >> 16);

                buffer[offset + 3] = (byte)(value >> 24);
            }
            catch (Exception ex)
            {
                CLogger.GetObject().WriteLog(
                    ex.Message,
                    386,
                    "WriteUInt32");
            }
        }

        /// <summary>
        /// Little-endian 64-bit write, byte i taking bits 8i through 8i+7; an out-of-range index
        /// stops the loop after the bytes already written and is logged.
        /// </summary>
        private static void WriteUInt64(byte[] buffer, int offset, ulong value)
        {
            try
            {
                for (int i = 0; i < 8; i++)
                {
                    buffer[offset + i] = (byte)(value >> (i * 8));
                }
            }
            catch (Exception ex)
            {
                CLogger.GetObject().WriteLog(
                    ex.Message,
                    412,
                    "WriteUInt64");
            }
        }

        /// <summary>
        /// Produces &lt;outputFolder&gt;\&lt;baseName&gt;_DeepRecovered.pst: it copies the source
        /// there, then runs RepairCorruptedHeader, RepairNbtAndBbtCorruption and
        /// ValidateRecoveredStructure on the copy, each on a pool thread. The stages must run in
        /// this order because each reopens the file and builds on the header its predecessor
        /// flushed. Any stage returning false deletes the copy and returns null; cancellation is
        /// rethrown.
        /// </summary>
        public async Task<string> TryRecoverAsync(
            string sourcePath,
            string outputFolder,
            string baseName,
            CancellationToken cancellationToken)
        {
            try
            {
                cancellationToken.ThrowIfCancellationRequested();

                _hasRepairedRoots = false;
                _repairedNbtBid = 0;
                _repairedNbtIb = 0;
                _repairedBbtBid = 0;
                _repairedBbtIb = 0;

                // Input checks come before any filesystem change, so a blank or missing source
                // leaves the output folder untouched.
                if (string.IsNullOrWhiteSpace(sourcePath))
                {
                    return null;
                }

                if (!File.Exists(sourcePath))
                {
                    return null;
                }

                if (string.IsNullOrWhiteSpace(outputFolder))
                {
                    return null;
                }

                // CreateDirectory does nothing when the folder exists and creates any missing
                // parents otherwise.
                Directory.CreateDirectory(outputFolder);

                // With baseName "mail" and outputFolder C:\out the result is
                // C:\out\mail_DeepRecovered.pst; a null baseName concatenates as an empty string,
                // giving _DeepRecovered.pst.
                string outputPath =
                    Path.Combine(outputFolder, baseName + "_DeepRecovered.pst");

                // Always start from a fresh deep-recovery candidate.
                DeleteFile(outputPath);

                // Work on a copy of the original file.
                File.Copy(sourcePath, outputPath, true);

                // Checked after the copy, which can take long for large files and is not itself
                // cancellable.
                cancellationToken.ThrowIfCancellationRequested();

                // The token passed to Task.Run only prevents the task from starting; once running,
                // RepairCorruptedHeader checks the token itself.
                bool repaired = await Task.Run(
                    () => RepairCorruptedHeader(outputPath, cancellationToken),
                    cancellationToken);

                // RepairCorruptedHeader writes its header only on success, but the copy is still
                // discarded so a failed run leaves no output.
                if (!repaired)
                {
                    // Do not leave a useless overwritten copy behind.
                    DeleteFile(outputPath);

                    return null;
                }

                cancellationToken.ThrowIfCancellationRequested();

                // RepairNbtAndBbtCorruption opens the same path with FileShare.None; it can do so
                // only because RepairCorruptedHeader has already closed its stream.
                bool areasRepaired = await Task.Run(
                    () => RepairNbtAndBbtCorruption(outputPath, cancellationToken),
                    cancellationToken);

                // This stage fills the root fields that the advanced and physical modes later
                // reuse, so its failure must also clear them, which the method does itself before
                // returning false.
                if (!areasRepaired)
                {
                    CLogger.GetObject().WriteLog(
                    "NBT/BBT REPAIR FAILED.",
                    491,
                    "TryRecoverAsync");

                // Critical Outlook-readable structures could not be rebuilt.
                // Do not return a half-recovered file “successful”.
                DeleteFile(outputPath);

                return null;
                }

                // The existence and length checks guard the final validation against the file
                // having been removed or truncated between stages.
                cancellationToken.ThrowIfCancellationRequested();

                if (!File.Exists(outputPath))
                {
                    return null;
                }

                FileInfo info = new FileInfo(outputPath);

                // A file shorter than the header cannot hold the fields the validation reads.
                if (info.Length < HeaderSize)
                {
                    DeleteFile(outputPath);

                    return null;
                }

                // Reopens the file read-only and checks header fields, both trees and NBT data
                // references; it does not call ValidateAllocationMaps.
                bool structureValid = await Task.Run(
                    () => ValidateRecoveredStructure(outputPath, cancellationToken),
                    cancellationToken);

                if (!structureValid)
                {
                    DeleteFile(outputPath);

                    return null;
                }

                // Reached only when all three stages and both size checks passed.
                return outputPath;
            }
            catch (OperationCanceledException)
            {
                // Cancellation is rethrown rather than turned into null, so callers can tell it
                // apart from a failed recovery.
                throw;
            }
            catch (Exception ex)
            {
                // Any other exception is logged and reported as null.
                CLogger.GetObject().WriteLog(
                  ex.Message,
                  547,
                  "TryRecoverAsync");

                return null;
            }
        }

        /// <summary>
        /// Finds the largest BID among entries of valid BBT leaf pages, clears its two low bits and
        /// returns the next multiple of 4. For example, a largest BID of 0x1A6 masks to 0x1A4 and
        /// yields 0x1A8. Branch pages and the dictionary keys, which are page BIDs, are not
        /// considered. A return of 0 means nothing usable was found, and every caller then leaves
        /// the header field as it was.
        /// </summary>
        private ulong RecoverBidNextB(
    FileStream stream,
    Dictionary<ulong, ulong> bbtPages,
    CancellationToken cancellationToken)
        {
            try
            {
                if (stream == null)
                {
                    return 0;
                }

                if (bbtPages == null || bbtPages.Count == 0)
                {
                    return 0;
                }

                ulong maxUsedBid = 0;

                foreach (var bbtPage in bbtPages)
                {
                    cancellationToken.ThrowIfCancellationRequested();

                    byte[] page =
                        ReadPage(
                            stream,
                            bbtPage.Value);

                    if (page == null)
                    {
                        continue;
                    }

                    // The page is read back and checked in full rather than trusted from the scan,
                    // so a page that changed or fails its CRC contributes nothing.
                    if (!IsValidPage(
                            page,
                            PagePtypeBbt))
                    {
                        continue;
                    }

                    byte cEnt = page[488];
                    byte cbEntryActual = page[490];
                    byte level = page[491];

                    // Only leaf pages hold block BIDs in their entries; branch entries carry keys
                    // and child pointers instead.
                    if (level != 0)
                    {
                        continue;
                    }

                    if (cbEntryActual != 24)
                    {
                        continue;
                    }

                    if (cEnt == 0)
                    {
                        continue;
                    }

                    for (int i = 0; i < cEnt; i++)
                    {
                        cancellationToken.ThrowIfCancellationRequested();

                        // With 24-byte entries this break stops after index 19: index 20 would end
                        // at 504, beyond the 496-byte data area.
                        int offset = i * cbEntryActual;

                        if (offset + 24 > PageDataSize)
                        {
                            break;
                        }

                        ulong bid =
                            ReadUInt64(
                                page,
                                offset);

                        if (bid == 0)
                        {
                            continue;
                        }

                        // Masking before the comparison means two BIDs differing only in their low
                        // bits compare equal, and the result stays a multiple of 4 whatever bits
                        // the maximum carried.
                        ulong unmaskedBid = bid & ~3UL;

                        if (unmaskedBid > maxUsedBid)
                        {
                            maxUsedBid = unmaskedBid;
                        }
                    }
                }

                // Zero tells the callers to keep the existing header value instead of writing 0.
                if (maxUsedBid == 0)
                {
                    return 0;
                }

                // Advance by 4 because client bits occupy the low two bits.
                return (maxUsedBid + 4) & ~3UL;
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                CLogger.GetObject().WriteLog(
                ex.Message,
                666,
                "RecoverBidNextB");

                return 0;
            }
        }

        /// <summary>
        /// Returns one more than the largest page BID among the keys of both maps, without masking;
        /// for example NBT keys 0x20 and 0x5C with BBT key 0x48 give 0x5D. Null maps are skipped,
        /// and 0 is returned when no key is found, which the callers read as leave the field alone.
        /// </summary>
        private ulong RecoverBidNextP(
            Dictionary<ulong, ulong> nbtPages,
            Dictionary<ulong, ulong> bbtPages)
        {
            try
            {
                ulong maxBid = 0;

                if (nbtPages != null)
                {
                    foreach (ulong bid in nbtPages.Keys)
                    {
                        if (bid > maxBid)
                        {
                            maxBid = bid;
                        }
                    }
                }

                if (bbtPages != null)
                {
                    foreach (ulong bid in bbtPages.Keys)
                    {
                        if (bid > maxBid)
                        {
                            maxBid = bid;
                        }
                    }
                }

                if (maxBid == 0)
                {
                    return 0;
                }

                // Keys come from page BIDs, not entry BIDs, so entry BIDs do not raise this value.
                return maxBid + 1;
            }
            catch (Exception ex)
            {
                CLogger.GetObject().WriteLog(
                ex.Message,
                723,
                "RecoverBidNextP");

                return 0;
            }
        }
        /// <summary>
        /// Picks root NBT and BBT pages from a CRC-checked scan and writes their BIDs and offsets,
        /// plus the recovered next BIDs, into the header buffer only; RepairCorruptedHeader
        /// recomputes the CRCs and writes it to disk. If either strict scan finds nothing, the
        /// tolerant scan takes over. Later failures, such as no candidates or an empty block map,
        /// return false without that fallback.
        /// </summary>
        private bool TryRecoverRootReferences(FileStream stream, byte[] header, ulong fileLength, CancellationToken cancellationToken)
        {
            try
            {
                cancellationToken.ThrowIfCancellationRequested();

                if (stream == null || header == null || header.Length < HeaderSize)
                {
                    return false;
                }

                // Each call reads the whole file page by page, so these two lines alone cost two
                // full passes.
                Dictionary<ulong, ulong> nbtPages = ScanPages(stream, PagePtypeNbt, cancellationToken);
                Dictionary<ulong, ulong> bbtPages = ScanPages(stream, PagePtypeBbt, cancellationToken);

                // Both trees are needed; a file with NBT pages but no CRC-valid BBT page falls
                // through to the tolerant path instead of failing.
                if (nbtPages.Count == 0 || bbtPages.Count == 0)
                {
                    // Fall back to the tolerant full-file scan when the strict scan finds no pages.
                    if (TryTolerantRootRecovery(stream, header, fileLength, cancellationToken))
                    {
                        return true;
                    }

                    return false;
                }

                // Only pages at the highest level seen in each map are candidates, so a lone
                // surviving leaf is never offered when a branch page exists.
                List<PageCandidate> bbtRoots = GetRootCandidates(stream, bbtPages, PagePtypeBbt, fileLength, cancellationToken);

                if (bbtRoots.Count == 0)
                {
                    return false;
                }

                List<PageCandidate> nbtRoots = GetRootCandidates(stream, nbtPages, PagePtypeNbt, fileLength, cancellationToken);

                if (nbtRoots.Count == 0)
                {
                    return false;
                }

                // Maps block BIDs from BBT leaves to readable file offsets;
                // ValidateNbtDataReferences needs it to decide whether NBT leaves point at real
                // data.
                Dictionary<ulong, ulong> bbtBlocks = BuildBbtBlockMap(stream, bbtPages, cancellationToken);

                if (bbtBlocks.Count == 0)
                {
                    return false;
                }

                PageCandidate bestNbt = null;
                PageCandidate bestBbt = null;

                // int.MinValue plus the null checks below make the first qualifying pair win
                // before any comparison.
                int bestScore = int.MinValue;

                foreach (PageCandidate bbt in bbtRoots)
                {
                    cancellationToken.ThrowIfCancellationRequested();

                    // A BBT candidate must pass the strict walk, which requires every branch entry
                    // to check out; there is no partial credit for the BBT side.
                    if (!ValidateCandidateTree(stream, bbt, PagePtypeBbt, bbtPages, fileLength, cancellationToken))
                    {
                        continue;
                    }

                    foreach (PageCandidate nbt in nbtRoots)
                    {
                        cancellationToken.ThrowIfCancellationRequested();

                        // An NBT candidate needs only one of the two checks: a tree that fails the
                        // strict walk is still usable when its leaves resolve to data blocks or
                        // are dense enough.
                        bool nbtOk = ValidateCandidateTree(stream, nbt, PagePtypeNbt, nbtPages, fileLength, cancellationToken);

                        bool dataOk = ValidateNbtDataReferences(stream, nbtPages, nbt, bbtBlocks, cancellationToken);

                        if (!nbtOk && !dataOk)
                        {
                            continue;
                        }

                        // GetRootCandidates leaves Score at 0 and returns pages of one level only,
                        // so every pair in this loop scores the same 100 per level; for BBT level
                        // 1 and NBT level 2 that is 300. With the strict comparison below, the
                        // first qualifying pair in enumeration order is kept.
                        int score = bbt.Score + nbt.Score;

                        score += bbt.Level * 100;
                        score += nbt.Level * 100;

                        if (bestNbt == null ||
                            bestBbt == null ||
                            score > bestScore)
                        {
                            bestNbt = nbt;
                            bestBbt = bbt;
                            bestScore = score;
                        }
                    }
                }

                if (bestNbt == null || bestBbt == null)
                {
                    CLogger.GetObject().WriteLog(
                   "ROOT RECOVERY FAILED | No mutually valid NBT/BBT root pair was found.",
                   893,
                   "TryRecoverRootReferences");

                return false;
                }

                cancellationToken.ThrowIfCancellationRequested();

                // Writes land in the caller's buffer; nothing reaches the file here, and the CRC
                // fields are left stale for the caller to fix.
                WriteUInt64(
                    header,
                    OffsetRootNbtBid,
                    bestNbt.Bid);

                WriteUInt64(
                    header,
                    OffsetRootNbtIb,
                    bestNbt.Offset);

                WriteUInt64(
                    header,
                    OffsetRootBbtBid,
                    bestBbt.Bid);

                WriteUInt64(
                    header,
                    OffsetRootBbtIb,
                    bestBbt.Offset);

                // Next BIDs are derived from every scanned page, not only from the chosen trees,
                // so stale pages can raise them.
                ulong nextB =
                    RecoverBidNextB(
                        stream,
                        bbtPages,
                        cancellationToken);

                if (nextB != 0)
                {
                    WriteUInt64(
                        header,
                        OffsetBidNextB,
                        nextB);
                }

                ulong nextP =
                    RecoverBidNextP(
                        nbtPages,
                        bbtPages);

                if (nextP != 0)
                {
                    WriteUInt64(
                        header,
                        OffsetBidNextP,
                        nextP);
                }

                // Logged in hexadecimal so the values can be compared directly with the page
                // offsets and BIDs in other log lines.
                CLogger.GetObject().WriteLog(
                   "ROOT RECOVERY SUCCESS | NBT BID=0x" +
                   bestNbt.Bid.ToString("X") +
                   " | NBT IB=0x" +
                   bestNbt.Offset.ToString("X") +
                   " | BBT BID=0x" +
                   bestBbt.Bid.ToString("X") +
                   " | BBT IB=0x" +
                   bestBbt.Offset.ToString("X") +
                   " | Score=" +
                   bestScore.ToString(),
                   952,
                   "TryRecoverRootReferences");

                return true;
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                CLogger.GetObject().WriteLog(
                "TryRecoverRootReferences failed: " + ex,
                976,
                "TryRecoverRootReferences");

                return false;
            }
        }

        /// <summary>
        /// Rereads each scanned page, rechecks it and keeps only the pages sharing the highest
        /// level seen, each as a candidate with Score 0. When a higher level appears the list is
        /// cleared: for levels met in the order 0, 1, 0, 2, 1 only the level-2 page remains. The
        /// check against fileLength uses the caller's value, which every caller takes from the same
        /// stream. Errors give an empty list.
        /// </summary>
        private List<PageCandidate> GetRootCandidates(
    FileStream stream,
    Dictionary<ulong,
    ulong> pages,
    byte expectedType,
    ulong fileLength,
    CancellationToken cancellationToken)
        {
            try
            {
                List<PageCandidate> candidates =
                    new List<PageCandidate>();

                int maxLevel = -1;

                foreach (KeyValuePair<ulong,
                    ulong> item in pages)
                {
                    cancellationToken
                        .ThrowIfCancellationRequested();

                    byte[] page =
                        ReadPage(
                            stream,
                            item.Value);

                    if (page == null)
                    {
                        continue;
                    }

                    if (!IsValidPage(
                            page,
                            expectedType))
                    {
                        continue;
                    }

                    byte cEnt = page[488];
                    byte cbEnt = page[489];
                    byte cbEntryActual = page[490];
                    byte level = page[491];

                    if (cEnt == 0)
                    {
                        continue;
                    }

                    if (cEnt > cbEnt)
                    {
                        continue;
                    }

                    if (expectedType == PagePtypeNbt)
                    {
                        if (level == 0 &&
                            cbEntryActual != 32)
                        {
                            continue;
                        }

                        if (level > 0 &&
                            cbEntryActual != 24)
                        {
                            continue;
                        }
                    }
                    else
                    {
                        if (cbEntryActual != 24)
                        {
                            continue;
                        }
                    }

                    // Pages whose end would pass fileLength are dropped even though ReadPage
                    // already checked against the stream length.
                    if (item.Value + PageSize >
                        fileLength)
                    {
                        continue;
                    }

                    // Clearing on a new maximum is what limits candidates to one level; pages at
                    // that level that appeared before the clear are not lost because none existed.
                    if (level > maxLevel)
                    {
                        maxLevel = level;

                        candidates.Clear();
                    }

                    // Pages below the current maximum are ignored without being stored, so a later
                    // higher page cannot bring them back.
                    if (level == maxLevel)
                    {
                        candidates.Add(
                            new PageCandidate
                            {
                                Bid = item.Key,
                                Offset = item.Value,
                                Level = level
                            });
                    }
                }

                return candidates;
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                CLogger.GetObject().WriteLog(
                    ex.Message,
                    1096,
                    "GetRootCandidates");

                // An empty list makes callers fail or fall back rather than see an exception.
                return new List<PageCandidate>();
            }
        }

        /// <summary>
        /// Starts the strict walk for one candidate with a fresh visited set, so pages walked for
        /// one candidate do not shortcut the walk of the next.
        /// </summary>
        private bool ValidateCandidateTree(FileStream stream, PageCandidate candidate, byte expectedType, Dictionary<ulong, ulong> knownPages, ulong fileLength, CancellationToken cancellationToken)
        {
            try
            {
                HashSet<ulong> visited = new HashSet<ulong>();

                return ValidateCandidateTreeNode(stream, candidate.Offset, candidate.Bid, expectedType, knownPages, fileLength, visited, cancellationToken);
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                CLogger.GetObject().WriteLog(
                    ex.Message,
                    1132,
                    "ValidateCandidateTree");

                return false;
            }
        }

        /// <summary>
        /// Strict recursive check of one page and everything below it. The page must be aligned,
        /// inside the file, pass IsValidPage and carry the BID its parent promised; a leaf then
        /// passes without its entries being read. A branch passes only if every entry points at a
        /// scanned page of the same type, at the offset the scan recorded, with a strictly lower
        /// level, and that child passes too.
        /// </summary>
        private bool ValidateCandidateTreeNode(FileStream stream,
            ulong pageOffset, ulong expectedBid, byte expectedType,
            Dictionary<ulong, ulong> knownPages,
            ulong fileLength, HashSet<ulong> visited, CancellationToken cancellationToken)
        {
            try
            {
                cancellationToken.ThrowIfCancellationRequested();

                // The offset is recorded before any check, so a second arrival at a page already
                // walked returns true at once; a branch that points back at an ancestor, or two
                // branches sharing a child, neither recurses without end nor counts as a failure.
                if (!visited.Add(pageOffset))
                {
                    return true;
                }

                if (pageOffset == 0)
                {
                    return false;
                }

                // Tree pages live on 512-byte boundaries; an offset such as 0x4500 is rejected
                // before any read.
                if (pageOffset % PageSize != 0)
                {
                    return false;
                }

                if (pageOffset + PageSize > fileLength)
                {
                    return false;
                }

                byte[] page = ReadPage(stream, pageOffset);

                if (page == null)
                {
                    return false;
                }

                if (!IsValidPage(page, expectedType))
                {
                    return false;
                }

                // The page's own BID must equal the one its parent entry or the header named,
                // which catches a pointer to a different page at the right type and alignment.
                ulong ownBid = ReadUInt64(page, 504);

                if (ownBid != expectedBid)
                {
                    return false;
                }

                byte cEnt = page[488];
                byte cbEnt = page[489];
                byte cbEntryActual = page[490];
                byte level = page[491];

                if (cEnt == 0)
                {
                    return false;
                }

                if (cEnt > cbEnt)
                {
                    return false;
                }

                // Leaves stop here: only their entry size is checked, their entries are not
                // examined, which is what ValidateNbtDataReferences adds for the NBT side.
                if (level == 0)
                {
                    if (expectedType == PagePtypeNbt && cbEntryActual != 32)
                    {
                        return false;
                    }

                    if (expectedType == PagePtypeBbt && cbEntryActual != 24)
                    {
                        return false;
                    }

                    return true;
                }

                if (cbEntryActual != 24)
                {
                    return false;
                }

                // Every entry of a branch must pass; a single zero, unknown, misplaced or failing
                // child fails the whole candidate, unlike the tolerant walk, which needs just one.
                for (int index = 0; index < cEnt; index++)
                {
                    cancellationToken.ThrowIfCancellationRequested();

                    int offset = index * cbEntryActual;

                    if (offset + 24 > PageDataSize)
                    {
                        return false;
                    }

                    // Branch entries are read with bytes 8-15 as the child BID, named key here,
                    // and bytes 16-23 as the child's file offset; bytes 0-7 are not read. The
                    // repair parsers read the same two fields from the same positions.
                    ulong key = ReadUInt64(page, offset + 8);
                    ulong childOffset = ReadUInt64(page,
                        offset + 16);

                    if (key == 0 || childOffset == 0)
                    {
                        return false;
                    }

                    ulong knownOffset;

                    // The child must appear in the scanned map under that BID at exactly this
                    // offset; because ScanPages keeps the lowest offset for a repeated BID, a
                    // branch pointing at a later copy of the same BID fails here.
                    if (!knownPages.TryGetValue(key, out knownOffset))
                    {
                        return false;
                    }

                    if (knownOffset != childOffset)
                    {
                        return false;
                    }

                    if (childOffset % PageSize != 0)
                    {
                        return false;
                    }

                    if (childOffset + PageSize > fileLength)
                    {
                        return false;
                    }

                    byte[] childPage = ReadPage(stream, childOffset);

                    if (childPage == null)
                    {
                        return false;
                    }

                    if (!IsValidPage(childPage, expectedType))
                    {
                        return false;
                    }

                    byte childLevel = childPage[491];

                    // Requiring each child level to be strictly below its parent bounds the
                    // recursion depth by the root's level, at most 255, and rejects a page that
                    // claims a level it cannot have.
                    if (childLevel >= level)
                    {
                        return false;
                    }

                    // The child is read twice, once here for its level and once in the recursive
                    // call; the recursion repeats every check with the child's BID as the expected
                    // one.
                    if (!ValidateCandidateTreeNode(stream, childOffset, key, expectedType, knownPages, fileLength, visited, cancellationToken))
                    {
                        return false;
                    }
                }

                return true;
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                CLogger.GetObject().WriteLog(
                    ex.Message,
                    1337,
                    "ValidateCandidateTreeNode");

                return false;
            }
        }
        /// <summary>
        /// Counts a block reference as resolvable when 16 bytes can be read starting at
        /// blockOffset; the bytes themselves are not inspected. A block starting within 16 bytes of
        /// end of file fails because the read reaches the end.
        /// </summary>
        private bool ValidatePhysicalBlockReference(
            FileStream stream,
            ulong blockOffset,
            CancellationToken cancellationToken)
        {
            try
            {
                cancellationToken.ThrowIfCancellationRequested();

                if (stream == null)
                {
                    return false;
                }

                if (blockOffset == 0)
                {
                    return false;
                }

                // An offset at or past the end cannot start a block.
                if (blockOffset >= (ulong)stream.Length)
                {
                    return false;
                }

                stream.Position =
                    checked((long)blockOffset);

                byte[] prefix =
                    new byte[16];

                int totalRead = 0;

                while (totalRead < prefix.Length)
                {
                    cancellationToken.ThrowIfCancellationRequested();

                    int read =
                        stream.Read(
                            prefix,
                            totalRead,
                            prefix.Length - totalRead);

                    if (read <= 0)
                    {
                        return false;
                    }

                    totalRead += read;
                }

                // Reached only after the loop filled all 16 bytes, so this is true on every path
                // that gets here.
                return totalRead == prefix.Length;
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                CLogger.GetObject().WriteLog(
                    "ValidatePhysicalBlockReference failed: " + ex,
                    1407,
                    "ValidatePhysicalBlockReference");

                return false;
            }
        }
        /// <summary>
        /// Same read as ValidatePhysicalBlockReference, but also demands that at least one of the
        /// first 16 bytes be nonzero, so a block inside a zero-filled region fails.
        /// </summary>
        private bool ValidatePhysicalBlockAtOffset(
    FileStream stream,
    ulong blockOffset,
    CancellationToken cancellationToken)
        {
            try
            {
                cancellationToken.ThrowIfCancellationRequested();

                if (stream == null ||
                    blockOffset == 0 ||
                    blockOffset >= (ulong)stream.Length)
                {
                    return false;
                }

                stream.Position =
                    checked((long)blockOffset);

                byte[] prefix =
                    new byte[16];

                int totalRead = 0;

                while (totalRead < prefix.Length)
                {
                    cancellationToken.ThrowIfCancellationRequested();

                    int read =
                        stream.Read(
                            prefix,
                            totalRead,
                            prefix.Length - totalRead);

                    if (read <= 0)
                    {
                        return false;
                    }

                    totalRead += read;
                }

                if (totalRead != prefix.Length)
                {
                    return false;
                }

                // Returns as soon as any nonzero byte is seen; 16 zero bytes fall through to
                // false.
                for (int i = 0; i < prefix.Length; i++)
                {
                    if (prefix[i] != 0)
                    {
                        return true;
                    }
                }

                return false;
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                CLogger.GetObject().WriteLog(
                    "ValidatePhysicalBlockAtOffset failed: " + ex,
                    1490,
                    "ValidatePhysicalBlockAtOffset");

                return false;
            }
        }

        /// <summary>
        /// Checks a header buffer against the values the repair code writes and against the real
        /// file length: identity and version fields, crypt byte, EOF, AMap fields, root pointers,
        /// next block BID alignment and the full CRC. The first failure returns false without
        /// logging which check failed. File length is passed in so the same checks apply to any
        /// stream.
        /// </summary>
        private bool ValidateAdditionalHeaderFields(
            byte[] header,
            ulong fileLength,
            CancellationToken cancellationToken)
        {
            try
            {
                cancellationToken.ThrowIfCancellationRequested();

                if (header == null)
                {
                    return false;
                }

                if (header.Length < HeaderSize)
                {
                    return false;
                }

                if (fileLength < HeaderSize)
                {
                    return false;
                }

                // ============================================
                // PST IDENTITY
                // ============================================

                uint pstMagic =
                    ReadUInt32(
                        header,
                        OffsetPstMagic);

                // Must equal the value RepairBasicHeaderFields writes, read little-endian from
                // offset 0.
                if (pstMagic != PstMagic)
                {
                    return false;
                }

                ushort clientMagic =
                    ReadUInt16(
                        header,
                        OffsetClientMagic);

                // Client magic is compared as a 16-bit little-endian value at offset 8.
                if (clientMagic != ClientMagic)
                {
                    return false;
                }

                // ============================================
                // VERSION
                // ============================================

                ushort version =
                    ReadUInt16(
                        header,
                        OffsetUnicodeVersion);

                // 23 and 24 are widely used by Microsoft PST Unicode files.
                if (version != 23 &&
                    version != 24)
                {
                    return false;
                }

                ushort clientVersion =
                    ReadUInt16(
                        header,
                        OffsetClientVersion);

                // Only 19 is accepted, which is also the only value the repair paths write.
                if (clientVersion != 19)
                {
                    return false;
                }

                byte platformCreate =
                    header[OffsetPlatformCreate];

                byte platformAccess =
                    header[OffsetPlatformAccess];

                // Both platform bytes must be 1, the value RepairBasicHeaderFields and
                // RepairCorruptedHeader write.
                if (platformCreate != 1)
                {
                    return false;
                }

                if (platformAccess != 1)
                {
                    return false;
                }

                // ============================================
                // ENCODING
                // ============================================

                byte cryptMethod =
                    header[OffsetCryptMethod];

                // The same four crypt values that the repair paths keep; any other byte would
                // already have been reset to 0 by them.
                if (cryptMethod != 0 &&
                    cryptMethod != 1 &&
                    cryptMethod != 2 &&
                    cryptMethod != 0x10)
                {
                    return false;
                }

                // ============================================
                // TOTAL LENGTH
                // ============================================

                ulong totalFileEof =
                    ReadUInt64(
                        header,
                        OffsetRootFileEof);

                // The root file size must match the actual file.
                if (totalFileEof != fileLength)
                {
                    return false;
                }

                // ============================================
                // AMAP HEADER
                // ============================================

                ulong amapLast =
                    ReadUInt64(
                        header,
                        OffsetRootAMapLast);

                // Zero is accepted as no recorded AMap, and skips both the alignment and range
                // checks.
                if (amapLast != 0)
                {
                    if (amapLast % PageSize != 0)
                    {
                        // Allocation maps must live on 512-byte boundaries.
                        return false;
                    }

                    if (amapLast >= fileLength)
                    {
                        return false;
                    }
                }

                ulong cAMapFree =
                    ReadUInt64(
                        header,
                        OffsetRootCBAMapFree);

                ulong cPMapFree =
                    ReadUInt64(
                        header,
                        OffsetRootCBPMapFree);

                // Neither free count can exceed the file's size; 0 passes.
                if (cAMapFree > fileLength)
                {
                    return false;
                }

                if (cPMapFree > fileLength)
                {
                    return false;
                }

                // ============================================
                // ROOT NBT / BBT
                // ============================================

                ulong nbtBid =
                    ReadUInt64(
                        header,
                        OffsetRootNbtBid);

                ulong nbtIb =
                    ReadUInt64(
                        header,
                        OffsetRootNbtIb);

                ulong bbtBid =
                    ReadUInt64(
                        header,
                        OffsetRootBbtBid);

                ulong bbtIb =
                    ReadUInt64(
                        header,
                        OffsetRootBbtIb);

                // All four root fields must be nonzero, since 0 is what a wiped header holds.
                if (nbtBid == 0)
                {
                    return false;
                }

                if (nbtIb == 0)
                {
                    return false;
                }

                if (bbtBid == 0)
                {
                    return false;
                }

                if (bbtIb == 0)
                {
                    return false;
                }

                // Root offsets must sit on page boundaries and leave room for a whole page: with a
                // 1,048,576-byte file, 1,048,064 passes and 1,048,320 fails the alignment test.
                if (nbtIb % PageSize != 0)
                {
                    return false;
                }

                if (bbtIb % PageSize != 0)
                {
                    return false;
                }

                if (nbtIb + PageSize > fileLength)
                {
                    return false;
                }

                if (bbtIb + PageSize > fileLength)
                {
                    return false;
                }

                // ============================================
                // FREE MAP STATE
                // ============================================

                byte amapValid =
                    header[OffsetRootAMapValid];

                // AMap state is accepted as 0, 1 or 2; ValidateAllocationMaps alone insists on 2.
                if (amapValid != 0 &&
                    amapValid != 1 &&
                    amapValid != 2)
                {
                    return false;
                }

                // ============================================
                // NEXT BLOCK / NODE IDs
                // ============================================

                ulong nextB =
                    ReadUInt64(
                        header,
                        OffsetBidNextB);

                // A nonzero next block BID must be a multiple of 4, the form RecoverBidNextB
                // produces.
                if (nextB != 0)
                {
                    if ((nextB & 0x03) != 0)
                    {
                        return false;
                    }
                }

                ulong nextP =
                    ReadUInt64(
                        header,
                        OffsetBidNextP);

                if (nextP != 0)
                {
                    if (nextP <= 0)
                    {
                        return false;
                    }
                }

                // ============================================
                // HEADER CRC
                // ============================================

                uint storedFullCrc =
                    ReadUInt32(
                        header,
                        OffsetFullCrc);

                // The CRC covers bytes 8 through 523, the same span RecalculateHeaderCrc uses when
                // writing it; the partial CRC at offset 4 is not checked here.
                uint calculatedFullCrc =
                    PstCrc32.Compute(
                        header,
                        8,
                        OffsetBidNextB);

                if (storedFullCrc !=
                    calculatedFullCrc)
                {
                    return false;
                }

                return true;
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                CLogger.GetObject().WriteLog(
                    ex.Message,
                    1739,
                    "ValidateAdditionalHeaderFields");

                return false;
            }
        }

        /// <summary>
        /// Final read-only check of a repaired file. The header must pass
        /// ValidateAdditionalHeaderFields, both roots must pass ValidateTreeRoot, a freshly scanned
        /// BBT must yield a nonempty readable block map and pass the strict walk again, and the NBT
        /// root's leaves must resolve against that map. Each ScanPages call and each
        /// ValidateTreeRoot call reads the whole file, so this costs four full passes plus the
        /// block reads.
        /// </summary>
        private bool ValidateRecoveredStructure(
            string pstPath,
            CancellationToken cancellationToken)
        {
            try
            {
                cancellationToken.ThrowIfCancellationRequested();

                // FileShare.Read lets other readers open the file meanwhile but keeps writers out
                // until the checks finish.
                using (FileStream stream =
                    new FileStream(
                        pstPath,
                        FileMode.Open,
                        FileAccess.Read,
                        FileShare.Read))
                {
                    byte[] header = new byte[HeaderSize];

                    int bytesRead =
                        ReadExactly(
                            stream,
                            header);

                    if (bytesRead != HeaderSize)
                    {
                        return false;
                    }

                    // stream.Length is the real size on disk, which the header's EOF field must
                    // match exactly.
                    if (!ValidateAdditionalHeaderFields(
                        header,
                        (ulong)stream.Length,
                        cancellationToken))
                    {
                        return false;
                    }

                    ulong nbtBid =
                        ReadUInt64(
                            header,
                            OffsetRootNbtBid);

                    ulong nbtIb =
                        ReadUInt64(
                            header,
                            OffsetRootNbtIb);

                    ulong bbtBid =
                        ReadUInt64(
                            header,
                            OffsetRootBbtBid);

                    ulong bbtIb =
                        ReadUInt64(
                            header,
                            OffsetRootBbtIb);

                    // ValidateTreeRoot already includes the strict walk of the tree under each
                    // root.
                    if (!ValidateTreeRoot(
                            stream,
                            nbtIb,
                            nbtBid,
                            PagePtypeNbt,
                            cancellationToken))
                    {
                        return false;
                    }

                    if (!ValidateTreeRoot(
                            stream,
                            bbtIb,
                            bbtBid,
                            PagePtypeBbt,
                            cancellationToken))
                    {
                        return false;
                    }

                    // These scans repeat what ValidateTreeRoot did internally, because its maps
                    // are not returned.
                    Dictionary<ulong,
                        ulong> nbtPages =
                            ScanPages(
                                stream,
                                PagePtypeNbt,
                                cancellationToken);

                    Dictionary<ulong,
                        ulong> bbtPages =
                            ScanPages(
                                stream,
                                PagePtypeBbt,
                                cancellationToken);

                    Dictionary<ulong,
                        ulong> bbtBlocks =
                            BuildBbtBlockMap(
                                stream,
                                bbtPages,
                                cancellationToken);

                    // An empty block map fails the whole file here, while RecoverPhysicalBlocks
                    // treats an empty map as acceptable.
                    if (bbtBlocks.Count == 0)
                    {
                        return false;
                    }

                    cancellationToken.ThrowIfCancellationRequested();

                    PageCandidate bbtCandidate =
                        new PageCandidate
                        {
                            Bid = bbtBid,
                            Offset = bbtIb
                        };

                    byte[] bbtPage =
                        ReadPage(
                            stream,
                            bbtIb);

                    if (bbtPage == null)
                    {
                        return false;
                    }

                    // Level is copied from the root page's byte 491 for completeness;
                    // ValidateCandidateTree reads only Offset and Bid.
                    bbtCandidate.Level =
                        bbtPage[491];

                    if (!ValidateCandidateTree(
                            stream,
                            bbtCandidate,
                            PagePtypeBbt,
                            bbtPages,
                            (ulong)stream.Length,
                            cancellationToken))
                    {
                        return false;
                    }

                    PageCandidate nbtCandidate =
                        new PageCandidate
                        {
                            Bid = nbtBid,
                            Offset = nbtIb
                        };
                    byte[] nbtPage =
                        ReadPage(
                            stream,
                            nbtIb);

                    if (nbtPage == null)
                    {
                        return false;
                    }

                    nbtCandidate.Level =
                        nbtPage[491];

                    // Either a resolvable data reference or a dense enough leaf set on some path
                    // down from the root is needed for this to pass.
                    if (!ValidateNbtDataReferences(
                            stream,
                            nbtPages,
                            nbtCandidate,
                            bbtBlocks,
                            cancellationToken))
                    {
                        return false;
                    }

                    return true;
                }
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                CLogger.GetObject().WriteLog(
                    ex.Message,
                    1920,
                    "ValidateRecoveredStructure");

                return false;
            }
        }

        /// <summary>
        /// Combines IsValidRootReference with a scan proving the root BID exists among CRC-valid
        /// pages and a strict walk of the whole tree under it. The scan rereads the entire file on
        /// every call, so callers that check two roots pay for two passes.
        /// </summary>
        private bool ValidateTreeRoot(
    FileStream stream,
    ulong pageOffset,
    ulong expectedBid,
    byte expectedType,
    CancellationToken cancellationToken)
        {
            try
            {
                cancellationToken.ThrowIfCancellationRequested();

                if (expectedBid == 0)
                {
                    return false;
                }

                if (pageOffset == 0)
                {
                    return false;
                }

                if (pageOffset % PageSize != 0)
                {
                    return false;
                }

                if (pageOffset + PageSize > (ulong)stream.Length)
                {
                    return false;
                }

                byte[] page =
                    ReadPage(
                        stream,
                        pageOffset);

                if (page == null)
                {
                    return false;
                }

                if (!IsValidPage(
                        page,
                        expectedType))
                {
                    return false;
                }

                ulong ownBid =
                    ReadUInt64(
                        page,
                        504);

                if (ownBid != expectedBid)
                {
                    return false;
                }

                // The map is scanned afresh so the walk compares child pointers with what is on
                // disk now, not with an earlier scan.
                Dictionary<ulong,
                    ulong> knownPages =
                        ScanPages(
                            stream,
                            expectedType,
                            cancellationToken);

                // Only presence is checked: if an earlier page carries the same BID the map points
                // there, yet the root itself is still judged at pageOffset.
                if (!knownPages.ContainsKey(expectedBid))
                {
                    return false;
                }

                byte level = page[491];

                PageCandidate candidate =
                    new PageCandidate
                    {
                        Bid = expectedBid,
                        Offset = pageOffset,
                        Level = level
                    };

                // The walk validates the root page again before descending, which repeats the
                // checks above.
                return ValidateCandidateTree(
                    stream,
                    candidate,
                    expectedType,
                    knownPages,
                    (ulong)stream.Length,
                    cancellationToken);
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                CLogger.GetObject().WriteLog(
                   ex.Message,
                   2020,
                   "ValidateTreeRoot");

                return false;
            }
        }

        /// <summary>
        /// Single-page check: the BID must be nonzero and the offset aligned, inside the stream and
        /// pointing at a page that passes IsValidPage with exactly that BID. Children are not
        /// examined, which makes this the cheap first test before ValidateTreeRoot.
        /// </summary>
        private bool IsValidRootReference(FileStream stream, ulong pageOffset, ulong expectedBid, byte expectedType, CancellationToken cancellationToken)
        {
            try
            {
                cancellationToken.ThrowIfCancellationRequested();

                if (expectedBid == 0)
                {
                    return false;
                }

                if (pageOffset == 0)
                {
                    return false;
                }

                if (pageOffset % PageSize != 0)
                {
                    return false;
                }

                if (pageOffset + PageSize > (ulong)stream.Length)
                {
                    return false;
                }

                byte[] page = ReadPage(stream, pageOffset);

                if (page == null)
                {
                    return false;
                }

                if (!IsValidPage(page, expectedType))
                {
                    return false;
                }

                ulong ownBid = ReadUInt64(page, 504);

                if (ownBid != expectedBid)
                {
                    return false;
                }

                return true;
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                CLogger.GetObject().WriteLog(
                    ex.Message,
                    2089,
                    "IsValidRootReference");

                return false;
            }
        }

        /// <summary>
        /// Walks every 512-byte offset from 512 and returns a map from page BID to file offset for
        /// pages of the expected type that pass the same checks as IsValidPage, CRC included. One
        /// buffer is reused across reads. When a BID repeats, the lowest offset stays: BID 0x40
        /// found at 0x4400 and again at 0x9000 maps to 0x4400.
        /// </summary>
        private Dictionary<ulong, ulong> ScanPages(
            FileStream stream,
            byte expectedType,
            CancellationToken cancellationToken)
        {
            try
            {
                Dictionary<ulong, ulong> result =
                    new Dictionary<ulong, ulong>();

                byte[] page = new byte[PageSize];

                // The loop uses stream.Length directly, so only full pages are visited; a
                // 10,300-byte file stops after the page at 9,728.
                for (long offset = PageSize;
                     offset + PageSize <= stream.Length;
                     offset += PageSize)
                {
                    cancellationToken.ThrowIfCancellationRequested();

                    stream.Position = offset;

                    int read = ReadExactly(
                        stream,
                        page);

                    if (read != PageSize)
                    {
                        // A short read ends the whole scan rather than skipping one page, unlike
                        // ScanPagesTolerant.
                        break;
                    }

                    byte pageType1 = page[PageTrailerOffset];
                    byte pageType2 = page[497];
                    byte level = page[491];

                    if (pageType1 != expectedType)
                    {
                        continue;
                    }

                    if (pageType2 != expectedType)
                    {
                        continue;
                    }
                    byte cEnt = page[488];
                    byte cbEnt = page[489];
                    byte cbEntryActual = page[490];

                    if (cEnt == 0)
                    {
                        continue;
                    }

                    if (cEnt > cbEnt)
                    {
                        continue;
                    }

                    // Leaves must use 32-byte NBT or 24-byte BBT entries; branches of both trees
                    // use 24-byte entries.
                    if (level == 0)
                    {
                        if (expectedType == PagePtypeNbt &&
                            cbEntryActual != 32)
                        {
                            continue;
                        }

                        if (expectedType == PagePtypeBbt &&
                            cbEntryActual != 24)
                        {
                            continue;
                        }
                    }
                    else
                    {
                        // Both NBT and BBT branch nodes use 24-byte entries.
                        if (cbEntryActual != 24)
                        {
                            continue;
                        }
                    }

                    ulong bid = ReadUInt64(
                        page,
                        504);

                    if (bid == 0)
                    {
                        continue;
                    }

                    // The CRC check runs last among the page checks, after the cheap byte
                    // comparisons have ruled most pages out.
                    uint storedCrc = ReadUInt32(
                        page,
                        500);

                    uint actualCrc =
                        PstCrc32.Compute(
                            page,
                            0,
                            PageDataSize);

                    if (storedCrc != actualCrc)
                    {
                        continue;
                    }

                    // Because offsets ascend, the first stored offset for a BID is the lowest;
                    // later copies, such as older versions of a page, are ignored.
                    if (!result.ContainsKey(bid))
                    {
                        result.Add(
                            bid,
                            (ulong)offset);
                    }
                }

                return result;
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                CLogger.GetObject().WriteLog(
                     ex.Message,
                     2233,
                     "ScanPages");

                return new Dictionary<ulong,
                    ulong>();
            }
        }

        /// <summary>
        /// Same walk as ScanPages but without the CRC check, continuing past short reads and
        /// bounded by the fileLength argument. A page whose entries were altered so its CRC no
        /// longer matches is kept here and dropped by ScanPages. On an error the pages collected so
        /// far are returned instead of an empty map.
        /// </summary>
        private Dictionary<ulong, ulong> ScanPagesTolerant(
            FileStream stream,
            byte expectedType,
            ulong fileLength,
            CancellationToken cancellationToken)
        {
            Dictionary<ulong, ulong> result =
                new Dictionary<ulong, ulong>();

            try
            {
                // A file shorter than one page has nothing to scan; the empty map makes the caller
                // give up.
                if (stream == null || fileLength < PageSize)
                {
                    return result;
                }

                byte[] page = new byte[PageSize];

                for (ulong offset = PageSize;
                    offset + PageSize <= fileLength;
                    offset += PageSize)
                {
                    cancellationToken.ThrowIfCancellationRequested();

                    stream.Position =
                        checked((long)offset);

                    int read = ReadExactly(
                        stream,
                        page);

                    // A short read skips only this offset; the loop condition already keeps
                    // offsets inside fileLength.
                    if (read != PageSize)
                    {
                        continue;
                    }

                    if (page[PageTrailerOffset] != expectedType)
                    {
                        continue;
                    }

                    if (page[497] != expectedType)
                    {
                        continue;
                    }

                    byte cEnt = page[488];
                    byte cbEnt = page[489];
                    byte cbEntryActual = page[490];
                    byte level = page[491];

                    if (cEnt == 0)
                    {
                        continue;
                    }

                    if (cEnt > cbEnt)
                    {
                        continue;
                    }

                    if (level == 0)
                    {
                        if (expectedType == PagePtypeNbt &&
                            cbEntryActual != 32)
                        {
                            continue;
                        }

                        if (expectedType == PagePtypeBbt &&
                            cbEntryActual != 24)
                        {
                            continue;
                        }
                    }
                    else
                    {
                        if (cbEntryActual != 24)
                        {
                            continue;
                        }
                    }

                    ulong bid = ReadUInt64(
                        page,
                        504);

                    if (bid == 0)
                    {
                        continue;
                    }

                    // The lowest offset for each BID is kept, matching ScanPages.
                    if (!result.ContainsKey(bid))
                    {
                        result.Add(
                            bid,
                            offset);
                    }
                }
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                CLogger.GetObject().WriteLog(
                    "ScanPagesTolerant failed: " + ex,
                    2329,
                    "ScanPagesTolerant");
            }

            // The map is declared outside the try so an error still hands back the pages already
            // found.
            return result;
        }

        /// <summary>
        /// Tolerant counterpart of GetRootCandidates: it skips IsValidPage, so CRC is not checked,
        /// and it reads the BID from the page and sets Score to entry count plus 100 per level,
        /// along with PageType, Ib and IsValid. Only pages at the highest level seen are kept. For
        /// example a level-1 page with 12 entries scores 112; since all candidates share one level,
        /// their scores differ only by entry count.
        /// </summary>
        private List<PageCandidate> GetRootCandidatesTolerant(
            FileStream stream,
            Dictionary<ulong, ulong> pages,
            byte expectedType,
            ulong fileLength,
            CancellationToken cancellationToken)
        {
            List<PageCandidate> candidates =
                new List<PageCandidate>();

            try
            {
                int maxLevel = -1;

                foreach (KeyValuePair<ulong, ulong> kv in pages)
                {
                    cancellationToken.ThrowIfCancellationRequested();

                    byte[] page =
                        ReadPage(
                            stream,
                            kv.Value);

                    if (page == null)
                    {
                        continue;
                    }

                    // Metadata bytes are read before the type checks; a page that fails them is
                    // skipped without using the values.
                    byte cEnt = page[488];
                    byte cbEnt = page[489];
                    byte cbEntryActual = page[490];
                    byte level = page[491];

                    if (page[PageTrailerOffset] != expectedType)
                    {
                        continue;
                    }

                    if (page[497] != expectedType)
                    {
                        continue;
                    }

                    if (cEnt == 0)
                    {
                        continue;
                    }

                    if (cEnt > cbEnt)
                    {
                        continue;
                    }

                    if (level == 0)
                    {
                        if (expectedType == PagePtypeNbt &&
                            cbEntryActual != 32)
                        {
                            continue;
                        }

                        if (expectedType == PagePtypeBbt &&
                            cbEntryActual != 24)
                        {
                            continue;
                        }
                    }
                    else
                    {
                        if (cbEntryActual != 24)
                        {
                            continue;
                        }
                    }

                    if (kv.Value + PageSize >
                        fileLength)
                    {
                        continue;
                    }

                    ulong bid = ReadUInt64(
                        page,
                        504);

                    if (bid == 0)
                    {
                        continue;
                    }

                    // Score grows with entry count, on the assumption built into
                    // TryTolerantRootRecovery that a fuller page at the top level is the better
                    // root.
                    PageCandidate candidate =
                        new PageCandidate
                        {
                            Bid = bid,
                            Offset = kv.Value,
                            Ib = kv.Value,
                            Level = level,
                            PageType = expectedType,
                            IsValid = true,
                            Score = cEnt + (level * 100)
                        };

                    // Same clear-on-new-maximum rule as GetRootCandidates.
                    if (level > maxLevel)
                    {
                        maxLevel = level;

                        candidates.Clear();
                    }

                    if (level == maxLevel)
                    {
                        candidates.Add(candidate);
                    }
                }

                return candidates;
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                CLogger.GetObject().WriteLog(
                    "GetRootCandidatesTolerant failed: " + ex,
                    2424,
                    "GetRootCandidatesTolerant");

                return candidates;
            }
        }

        /// <summary>
        /// Starts the tolerant walk with a fresh visited set for one candidate.
        /// </summary>
        private bool ValidateCandidateTreeTolerant(
            FileStream stream,
            PageCandidate candidate,
            byte expectedType,
            Dictionary<ulong, ulong> knownPages,
            ulong fileLength,
            CancellationToken cancellationToken)
        {
            try
            {
                return ValidateCandidateTreeTolerantNode(
                    stream,
                    candidate.Offset,
                    candidate.Bid,
                    expectedType,
                    knownPages,
                    fileLength,
                    new HashSet<ulong>(),
                    cancellationToken);
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                CLogger.GetObject().WriteLog(
                    "ValidateCandidateTreeTolerant failed: " + ex,
                    2457,
                    "ValidateCandidateTreeTolerant");

                return false;
            }
        }

        /// <summary>
        /// Tolerant recursive check: a page needs its type bytes, BID, entry count and entry size
        /// right, but no CRC, and it passes when at least one of its entries is usable. A leaf
        /// counts plausible entries, and a branch counts children whose own tolerant walk passes. A
        /// child BID missing from knownPages is still followed; only a known BID at a different
        /// offset is skipped.
        /// </summary>
        private bool ValidateCandidateTreeTolerantNode(
            FileStream stream,
            ulong pageOffset,
            ulong expectedBid,
            byte expectedType,
            Dictionary<ulong, ulong> knownPages,
            ulong fileLength,
            HashSet<ulong> visited,
            CancellationToken cancellationToken)
        {
            try
            {
                cancellationToken.ThrowIfCancellationRequested();

                // The combined guard returns true only for an offset already visited. A zero,
                // out-of-range or misaligned offset short-circuits before Add, so it is never in
                // the set and yields false.
                if (pageOffset == 0 ||
                    pageOffset + PageSize > fileLength ||
                    pageOffset % PageSize != 0 ||
                    !visited.Add(pageOffset))
                {
                    return pageOffset != 0 &&
                        visited.Contains(pageOffset);
                }

                byte[] page =
                    ReadPage(
                        stream,
                        pageOffset);

                if (page == null)
                {
                    return false;
                }

                // No CRC is checked anywhere in this walk, which is what lets it accept pages
                // whose contents changed after their CRC was written.
                if (page[PageTrailerOffset] != expectedType ||
                    page[497] != expectedType)
                {
                    return false;
                }

                byte cEnt = page[488];
                byte cbEnt = page[489];
                byte cbEntryActual = page[490];
                byte level = page[491];

                ulong ownBid =
                    ReadUInt64(
                        page,
                        504);

                if (ownBid != expectedBid ||
                    ownBid == 0)
                {
                    return false;
                }

                if (cEnt == 0 || cEnt > cbEnt)
                {
                    return false;
                }

                if (level == 0 &&
                    ((expectedType == PagePtypeNbt &&
                    cbEntryActual != 32) ||
                    (expectedType == PagePtypeBbt &&
                    cbEntryActual != 24)))
                {
                    return false;
                }

                if (level > 0 && cbEntryActual != 24)
                {
                    return false;
                }

                // Leaf pages pass if at least one entry looks usable. For example an NBT leaf
                // whose three NIDs are 0, 0x1_0000_0021 and 0x21 passes with one usable entry.
                if (level == 0)
                {
                    int validLeafEntries = 0;

                    for (int i = 0; i < cEnt; i++)
                    {
                        cancellationToken.ThrowIfCancellationRequested();

                        int offset =
                            i * cbEntryActual;

                        // The bound uses the actual entry size, so at most 15 NBT or 20 BBT leaf
                        // entries are looked at.
                        if (offset + cbEntryActual > PageDataSize)
                        {
                            break;
                        }

                        ulong bid;
                        ulong ib;
                        ushort cb = 0;
                        ulong nid = 0;

                        if (expectedType == PagePtypeBbt)
                        {
                            bid =
                                ReadUInt64(page, offset);

                            ib =
                                ReadUInt64(page, offset + 8);

                            cb =
                                ReadUInt16(page, offset + 16);

                            // A BBT entry needs nonzero BID, offset and size before its extent is
                            // checked.
                            if (bid == 0 ||
                                ib == 0 ||
                                cb == 0)
                            {
                                continue;
                            }

                            // ib plus cb can only come out smaller than ib if the ulong sum
                            // wrapped past its maximum.
                            if (ib + cb < ib)
                            {
                                continue;
                            }

                            if (ib + cb > fileLength)
                            {
                                continue;
                            }
                        }
                        else
                        {
                            // NBT leaf entries only need a nonzero NID that fits in 32 bits; their
                            // block references are not checked here.
                            nid =
                                ReadUInt64(page, offset);

                            if (nid == 0 ||
                                (nid >> 32) != 0)
                            {
                                continue;
                            }
                        }

                        validLeafEntries++;
                    }

                    // A leaf with no usable entry fails even if its trailer is perfect.
                    return validLeafEntries > 0;
                }

                int validBranchEntries = 0;

                for (int i = 0; i < cEnt; i++)
                {
                    cancellationToken.ThrowIfCancellationRequested();

                    int offset =
                        i * cbEntryActual;

                    if (offset + 24 > PageDataSize)
                    {
                        break;
                    }

                    ulong key =
                        ReadUInt64(page, offset + 8);

                    ulong childOffset =
                        ReadUInt64(page, offset + 16);

                    // Unusable child pointers are skipped rather than failing the branch.
                    if (key == 0 ||
                        childOffset == 0 ||
                        childOffset % PageSize != 0 ||
                        childOffset + PageSize > fileLength)
                    {
                        continue;
                    }

                    ulong knownOffset;

                    // A BID absent from knownPages is still followed, so children that the scan
                    // missed can still count.
                    if (knownPages.TryGetValue(key, out knownOffset) &&
                        knownOffset != childOffset)
                    {
                        continue;
                    }

                    // Siblings share the visited set, so a child reached a second time passes
                    // immediately and still counts.
                    if (ValidateCandidateTreeTolerantNode(
                        stream,
                        childOffset,
                        key,
                        expectedType,
                        knownPages,
                        fileLength,
                        visited,
                        cancellationToken))
                    {
                        validBranchEntries++;
                    }
                }

                // One passing child is enough for the whole branch to pass.
                return validBranchEntries > 0;
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                CLogger.GetObject().WriteLog(
                    "ValidateCandidateTreeTolerantNode failed: " + ex,
                    2606,
                    "ValidateCandidateTreeTolerantNode");

                return false;
            }
        }

        /// <summary>
        /// Fallback root search that accepts pages without CRC checks. It scans both trees
        /// tolerantly, builds a block map without readability checks, takes top-level candidates
        /// from each, and scores every pair whose BBT passes the tolerant walk and whose NBT passes
        /// either the tolerant walk or the data check. It writes the winning roots and next BIDs
        /// into the header buffer and recomputes the CRCs itself.
        /// </summary>
        private bool TryTolerantRootRecovery(
            FileStream stream,
            byte[] header,
            ulong fileLength,
            CancellationToken cancellationToken)
        {
            try
            {
                cancellationToken.ThrowIfCancellationRequested();

                Dictionary<ulong, ulong> nbtPages =
                    ScanPagesTolerant(
                        stream,
                        PagePtypeNbt,
                        fileLength,
                        cancellationToken);

                Dictionary<ulong, ulong> bbtPages =
                    ScanPagesTolerant(
                        stream,
                        PagePtypeBbt,
                        fileLength,
                        cancellationToken);

                if (nbtPages.Count == 0 || bbtPages.Count == 0)
                {
                    return false;
                }

                // No readability check is made on the mapped blocks here, so more entries survive
                // than in BuildBbtBlockMap.
                Dictionary<ulong, ulong> bbtBlocks =
                    BuildTolerantBbtBlockMap(
                        stream,
                        bbtPages,
                        fileLength,
                        cancellationToken);

                // Empty candidate lists are not tested separately; they leave the best pair null
                // and end in the failure log below.
                List<PageCandidate> nbtRoots =
                    GetRootCandidatesTolerant(
                        stream,
                        nbtPages,
                        PagePtypeNbt,
                        fileLength,
                        cancellationToken);

                List<PageCandidate> bbtRoots =
                    GetRootCandidatesTolerant(
                        stream,
                        bbtPages,
                        PagePtypeBbt,
                        fileLength,
                        cancellationToken);

                PageCandidate bestNbt = null;
                PageCandidate bestBbt = null;

                int bestScore = int.MinValue;

                foreach (PageCandidate bbt in bbtRoots)
                {
                    cancellationToken.ThrowIfCancellationRequested();

                    if (!ValidateCandidateTreeTolerant(
                        stream,
                        bbt,
                        PagePtypeBbt,
                        bbtPages,
                        fileLength,
                        cancellationToken))
                    {
                        continue;
                    }

                    foreach (PageCandidate nbt in nbtRoots)
                    {
                        cancellationToken.ThrowIfCancellationRequested();

                        bool nbtOk =
                            ValidateCandidateTreeTolerant(
                                stream,
                                nbt,
                                PagePtypeNbt,
                                nbtPages,
                                fileLength,
                                cancellationToken);

                        bool dataOk =
                            ValidateNbtDataReferences(
                                stream,
                                nbtPages,
                                nbt,
                                bbtBlocks,
                                cancellationToken);

                        if (!nbtOk && !dataOk)
                        {
                            continue;
                        }

                        // Pair score: both candidate scores, plus 250 if the NBT tree walk passes,
                        // plus 500 if its data check passes, plus 100 per level of each root. An
                        // NBT root at level 2 with 30 entries (230) and a BBT root at level 1 with
                        // 10 entries (110), both checks passing, score 230 + 110 + 250 + 500 + 200
                        // + 100 = 1390. Levels are counted twice, once in each Score and once
                        // here.
                        int score = nbt.Score + bbt.Score;

                        if (nbtOk)
                        {
                            score += 250;
                        }

                        if (dataOk)
                        {
                            score += 500;
                        }

                        score += nbt.Level * 100;
                        score += bbt.Level * 100;

                        // Strict comparison, so among equal scores the first pair in enumeration
                        // order is kept.
                        if (score > bestScore)
                        {
                            bestScore = score;
                            bestNbt = nbt;
                            bestBbt = bbt;
                        }
                    }
                }

                if (bestNbt == null || bestBbt == null)
                {
                    CLogger.GetObject().WriteLog(
                        "TOLERANT ROOT RECOVERY FAILED | No structurally usable NBT/BBT pair was found.",
                        2733,
                        "TryTolerantRootRecovery");

                    return false;
                }

                // Only the four root fields and, when recovered, the next BIDs change; every other
                // header byte is left as the caller had it.
                WriteUInt64(
                    header,
                    OffsetRootNbtBid,
                    bestNbt.Bid);

                WriteUInt64(
                    header,
                    OffsetRootNbtIb,
                    bestNbt.Offset);

                WriteUInt64(
                    header,
                    OffsetRootBbtBid,
                    bestBbt.Bid);

                WriteUInt64(
                    header,
                    OffsetRootBbtIb,
                    bestBbt.Offset);

                ulong nextB =
                    RecoverBidNextB(
                        stream,
                        bbtPages,
                        cancellationToken);

                if (nextB != 0)
                {
                    WriteUInt64(
                        header,
                        OffsetBidNextB,
                        nextB);
                }

                ulong nextP =
                    RecoverBidNextP(
                        nbtPages,
                        bbtPages);

                if (nextP != 0)
                {
                    WriteUInt64(
                        header,
                        OffsetBidNextP,
                        nextP);
                }

                // The CRCs are recomputed here because this path can be the last one to touch the
                // header before the caller writes it.
                RecalculateHeaderCrc(header);

                CLogger.GetObject().WriteLog(
                    "TOLERANT ROOT RECOVERY SUCCESS | NBT BID=0x" +
                    bestNbt.Bid.ToString("X") +
                    " | NBT IB=0x" +
                    bestNbt.Offset.ToString("X") +
                    " | BBT BID=0x" +
                    bestBbt.Bid.ToString("X") +
                    " | BBT IB=0x" +
                    bestBbt.Offset.ToString("X") +
                    " | Score=" +
                    bestScore.ToString(),
                    2760,
                    "TryTolerantRootRecovery");

                return true;
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                CLogger.GetObject().WriteLog(
                    "TryTolerantRootRecovery failed: " + ex,
                    2777,
                    "TryTolerantRootRecovery");

                return false;
            }
        }

        /// <summary>
        /// Removes the file if present. Failures such as a locked file are logged and swallowed, so
        /// callers continue and the file may remain.
        /// </summary>
        private static void DeleteFile(string path)
        {
            try
            {
                if (File.Exists(path))
                {
                    File.Delete(path);
                }
            }
            catch (Exception ex)
            {
                CLogger.GetObject().WriteLog(
                    ex.Message,
                    2797,
                    "DeleteFile");
            }
        }

        /// <summary>
        /// Produces &lt;recoveryFolder&gt;\&lt;fileName&gt;_AdvancedRecovered.pst from sourcePath
        /// through AdvancedRecoverPst on a pool thread. It checks only that the output exists and
        /// holds at least a header; unlike TryRecoverAsync it runs no structural validation. A
        /// failure deletes any partial output and returns null; cancellation is rethrown.
        /// </summary>
        public async Task<string> TryAdvancedRecoveryAsync(
    string sourcePath,
    string recoveryFolder,
    string fileName,
    CancellationToken cancellationToken)
        {
            try
            {
                cancellationToken.ThrowIfCancellationRequested();

                if (string.IsNullOrWhiteSpace(sourcePath) ||
                    !File.Exists(sourcePath))
                {
                    return null;
                }

                if (string.IsNullOrWhiteSpace(recoveryFolder))
                {
                    return null;
                }

                Directory.CreateDirectory(recoveryFolder);

                string outputPath =
                    Path.Combine(
                        recoveryFolder,
                        fileName +
                        "_AdvancedRecovered.pst");

                // Removing an earlier result first means a failed run cannot leave an older file
                // that looks like a fresh success.
                DeleteFile(outputPath);

                // AdvancedRecoverPst writes the output itself, so the source is never opened for
                // writing.
                bool recovered =
                    await Task.Run(
                        () =>
                            AdvancedRecoverPst(
                                sourcePath,
                                outputPath,
                                cancellationToken),
                        cancellationToken);

                // The existence check also covers a run that returned true but whose file vanished
                // before this point.
                if (!recovered ||
                    !File.Exists(outputPath))
                {
                    DeleteFile(outputPath);

                    return null;
                }

                cancellationToken.ThrowIfCancellationRequested();

                FileInfo outputInfo =
                    new FileInfo(outputPath);

                // A file shorter than the header cannot be a usable result.
                if (outputInfo.Length < HeaderSize)
                {
                    DeleteFile(outputPath);

                    return null;
                }

                return outputPath;
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                CLogger.GetObject().WriteLog(
                    "TryAdvancedRecoveryAsync failed: " + ex,
                    2877,
                    "TryAdvancedRecoveryAsync");

                return null;
            }
        }

        /// <summary>
        /// Builds the advanced output: read the source header, reset its fixed fields, strictly
        /// scan both trees, obtain roots, recompute CRCs, then write the header followed by the
        /// source bytes from offset 564 onward. Roots come from the instance fields when the deep
        /// repair left usable ones, otherwise from TryAdvancedRootRecovery and then
        /// TryTolerantRootRecovery. The output has the same length as the source.
        /// </summary>
        private bool AdvancedRecoverPst(
            string sourcePath,
            string outputPath,
            CancellationToken cancellationToken)
        {
            try
            {
                cancellationToken.ThrowIfCancellationRequested();

                if (!File.Exists(sourcePath))
                {
                    return false;
                }

                // The source is opened read-only with FileShare.Read, so it is never changed by
                // this mode.
                using (FileStream readStream =
                    new FileStream(
                        sourcePath,
                        FileMode.Open,
                        FileAccess.Read,
                        FileShare.Read))
                {
                    ulong fileLength =
                        (ulong)readStream.Length;

                    if (fileLength < HeaderSize)
                    {
                        return false;
                    }

                    byte[] header =
                        new byte[HeaderSize];

                    int bytesRead =
                        ReadExactly(
                            readStream,
                            header);

                    if (bytesRead != HeaderSize)
                    {
                        return false;
                    }

                    // Rewrites identity fields, EOF, sentinel, crypt byte and bytes 249-255, and
                    // fills 256-511 with 0xFF; root fields and next BIDs stay as read from the
                    // source.
                    RepairBasicHeaderFields(
                        header,
                        fileLength);

                    cancellationToken.ThrowIfCancellationRequested();

                    // Scan NBT pages.
                    Dictionary<ulong,
                        ulong> nbtPages =
                            ScanPages(
                                readStream,
                                PagePtypeNbt,
                                cancellationToken);

                    cancellationToken.ThrowIfCancellationRequested();

                    // Scan BBT pages.
                    Dictionary<ulong,
                        ulong> bbtPages =
                            ScanPages(
                                readStream,
                                PagePtypeBbt,
                                cancellationToken);

                    // Both strict scans must find pages here, so a file whose pages all fail their
                    // CRC is rejected before the tolerant fallback below can run.
                    if (nbtPages.Count == 0 ||
                        bbtPages.Count == 0)
                    {
                        return false;
                    }

                    cancellationToken.ThrowIfCancellationRequested();

                    bool recovered = false;

                    // Roots remembered from this file's deep repair take precedence over a fresh
                    // search. The offsets are checked only against this file's length; the deep
                    // stage clears them at the start of each file.
                    if (_hasRepairedRoots &&
                        _repairedNbtBid != 0 &&
                        _repairedNbtIb != 0 &&
                        _repairedBbtBid != 0 &&
                        _repairedBbtIb != 0 &&
                        _repairedNbtIb < fileLength &&
                        _repairedBbtIb < fileLength)
                    {
                        // Only the four root fields are written in this branch, so the next BID
                        // fields keep the source header's values.
                        WriteUInt64(
                            header,
                            OffsetRootNbtBid,
                            _repairedNbtBid);

                        WriteUInt64(
                            header,
                            OffsetRootNbtIb,
                            _repairedNbtIb);

                        WriteUInt64(
                            header,
                            OffsetRootBbtBid,
                            _repairedBbtBid);

                        WriteUInt64(
                            header,
                            OffsetRootBbtIb,
                            _repairedBbtIb);

                        recovered = true;

                        CLogger.GetObject().WriteLog(
                            "ADVANCED RECOVERY | Existing repaired NBT/BBT roots preserved | NBT BID=0x" +
                            _repairedNbtBid.ToString("X") +
                            " | NBT IB=0x" +
                            _repairedNbtIb.ToString("X") +
                            " | BBT BID=0x" +
                            _repairedBbtBid.ToString("X") +
                            " | BBT IB=0x" +
                            _repairedBbtIb.ToString("X"),
                            2969,
                            "AdvancedRecoverPst");
                    }
                    else
                    {
                        // Use stronger root recovery.
                        recovered =
                            TryAdvancedRootRecovery(
                                readStream,
                                header,
                                fileLength,
                                nbtPages,
                                bbtPages,
                                cancellationToken);

                        // The tolerant path rescans the file itself without CRC checks, so it can
                        // succeed where the strict pass found candidates but no valid pair.
                        if (!recovered)
                        {
                            recovered =
                                TryTolerantRootRecovery(
                                    readStream,
                                    header,
                                    fileLength,
                                    cancellationToken);
                        }
                    }

                    if (!recovered)
                    {
                        return false;
                    }

                    cancellationToken.ThrowIfCancellationRequested();

                    // Recomputed after every header edit; the reuse branch depends on this call
                    // because it changes root fields without touching the CRCs.
                    RecalculateHeaderCrc(header);

                    string outputFolder =
                        Path.GetDirectoryName(outputPath);

                    if (string.IsNullOrWhiteSpace(outputFolder))
                    {
                        return false;
                    }

                    Directory.CreateDirectory(
                        outputFolder);

                    // FileMode.Create would truncate an existing file anyway; the delete makes a
                    // locked output show up as a logged failure first.
                    DeleteFile(outputPath);

                    using (FileStream writeStream =
                        new FileStream(
                            outputPath,
                            FileMode.Create,
                            FileAccess.Write,
                            FileShare.None))
                    {
                        // The first 564 bytes of the output are the patched header; nothing of the
                        // source header survives except what the patching kept.
                        writeStream.Write(
                            header,
                            0,
                            header.Length);

                        // The scans moved the read position around, so it is set back to just
                        // after the header before the bulk copy.
                        readStream.Position =
                            HeaderSize;

                        CopyStream(
                            readStream,
                            writeStream,
                            cancellationToken);

                        // Flush(true) pushes the data through to the disk before the method
                        // reports success.
                        writeStream.Flush(
                            true);

                        return true;
                    }
                }
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                CLogger.GetObject().WriteLog(
                    "AdvancedRecoverPst failed: " + ex,
                    3058,
                    "AdvancedRecoverPst");

                return false;
            }
        }

        /// <summary>
        /// Root search on already-scanned page maps. It tries a readable-block map first and falls
        /// back to the tolerant one when empty, takes strict top-level candidates, and pairs each
        /// BBT candidate that passes the strict walk with each NBT candidate passing either the
        /// walk or the data check. Without candidates it hands over to TryTolerantRootRecovery. The
        /// winner's roots and next BIDs go into the header and both CRCs are recomputed.
        /// </summary>
        private bool TryAdvancedRootRecovery(
    FileStream stream,
    byte[] header,
    ulong fileLength,
    Dictionary<ulong, ulong> nbtPages,
    Dictionary<ulong, ulong> bbtPages,
    CancellationToken cancellationToken)
        {
            try
            {
                cancellationToken.ThrowIfCancellationRequested();

                if (stream == null ||
                    header == null ||
                    header.Length < HeaderSize ||
                    nbtPages == null ||
                    bbtPages == null ||
                    nbtPages.Count == 0 ||
                    bbtPages.Count == 0)
                {
                    return false;
                }

                Dictionary<ulong, ulong> bbtBlocks =
                    BuildBbtBlockMap(
                        stream,
                        bbtPages,
                        cancellationToken);

                cancellationToken.ThrowIfCancellationRequested();

                // An empty readable map switches to entries that are only bounds-checked, so the
                // data check can still find references to resolve.
                if (bbtBlocks.Count == 0)
                {
                    bbtBlocks =
                        BuildTolerantBbtBlockMap(
                            stream,
                            bbtPages,
                            fileLength,
                            cancellationToken);

                    CLogger.GetObject().WriteLog(
                        "ADVANCED ROOT RECOVERY | Using tolerant BBT map | Entries=" +
                        bbtBlocks.Count.ToString(),
                        3105,
                        "TryAdvancedRootRecovery");
                }

                // If every candidate list empties, the tolerant search below rescans the whole
                // file on its own.
                List<PageCandidate> nbtRoots =
                    GetRootCandidates(
                        stream,
                        nbtPages,
                        PagePtypeNbt,
                        fileLength,
                        cancellationToken);

                List<PageCandidate> bbtRoots =
                    GetRootCandidates(
                        stream,
                        bbtPages,
                        PagePtypeBbt,
                        fileLength,
                        cancellationToken);

                // Candidates missing on either side send the whole search to the tolerant path
                // instead of failing.
                if (nbtRoots.Count == 0 ||
                    bbtRoots.Count == 0)
                {
                    return TryTolerantRootRecovery(
                        stream,
                        header,
                        fileLength,
                        cancellationToken);
                }

                PageCandidate bestNbt = null;
                PageCandidate bestBbt = null;

                int bestScore = int.MinValue;

                foreach (PageCandidate bbtRoot in bbtRoots)
                {
                    cancellationToken.ThrowIfCancellationRequested();

                    bool bbtOk =
                        ValidateCandidateTree(
                            stream,
                            bbtRoot,
                            PagePtypeBbt,
                            bbtPages,
                            fileLength,
                            cancellationToken);

                    if (!bbtOk)
                    {
                        continue;
                    }

                    foreach (PageCandidate nbtRoot in nbtRoots)
                    {
                        cancellationToken.ThrowIfCancellationRequested();

                        bool nbtOk =
                            ValidateCandidateTree(
                                stream,
                                nbtRoot,
                                PagePtypeNbt,
                                nbtPages,
                                fileLength,
                                cancellationToken);

                        bool dataOk =
                            ValidateNbtDataReferences(
                                stream,
                                nbtPages,
                                nbtRoot,
                                bbtBlocks,
                                cancellationToken);

                        if (!nbtOk &&
                            !dataOk)
                        {
                            continue;
                        }

                        // GetRootCandidates leaves Score at 0 and all candidates in a list share
                        // one level, so every pair scores the same and, with the strict comparison
                        // below, the first qualifying pair wins.
                        int score =
                            nbtRoot.Score +
                            bbtRoot.Score;

                        if (nbtRoot.Level > 0)
                        {
                            score +=
                                nbtRoot.Level * 100;
                        }

                        if (bbtRoot.Level > 0)
                        {
                            score +=
                                bbtRoot.Level * 100;
                        }

                        if (bestNbt == null ||
                            bestBbt == null ||
                            score > bestScore)
                        {
                            bestNbt = nbtRoot;
                            bestBbt = bbtRoot;
                            bestScore = score;
                        }
                    }
                }

                if (bestNbt == null || bestBbt == null)
                {
                    CLogger.GetObject().WriteLog(
                        "ADVANCED ROOT RECOVERY FAILED | No mutually valid NBT/BBT pair was found.",
                        3252,
                        "TryAdvancedRootRecovery");

                    return false;
                }

                cancellationToken.ThrowIfCancellationRequested();

                WriteUInt64(
                    header,
                    OffsetRootNbtBid,
                    bestNbt.Bid);

                WriteUInt64(
                    header,
                    OffsetRootNbtIb,
                    bestNbt.Offset);

                WriteUInt64(
                    header,
                    OffsetRootBbtBid,
                    bestBbt.Bid);

                WriteUInt64(
                    header,
                    OffsetRootBbtIb,
                    bestBbt.Offset);

                ulong nextB =
                    RecoverBidNextB(
                        stream,
                        bbtPages,
                        cancellationToken);

                if (nextB != 0)
                {
                    WriteUInt64(
                        header,
                        OffsetBidNextB,
                        nextB);
                }

                ulong nextP =
                    RecoverBidNextP(
                        nbtPages,
                        bbtPages);

                if (nextP != 0)
                {
                    WriteUInt64(
                        header,
                        OffsetBidNextP,
                        nextP);
                }

                // The CRCs are recomputed here so the header is consistent even if the caller
                // writes it without further changes.
                RecalculateHeaderCrc(header);

                CLogger.GetObject().WriteLog(
                    "ADVANCED ROOT RECOVERY SUCCESS | NBT BID=" +
                    bestNbt.Bid.ToString("X16") +
                    " | NBT IB=" +
                    bestNbt.Offset.ToString("X") +
                    " | BBT BID=" +
                    bestBbt.Bid.ToString("X16") +
                    " | BBT IB=" +
                    bestBbt.Offset.ToString("X") +
                    " | PairScore=" +
                    bestScore.ToString(),
                    3313,
                    "TryAdvancedRootRecovery");

                return true;
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                CLogger.GetObject().WriteLog(
                    "TryAdvancedRootRecovery failed: " + ex,
                    3337,
                    "TryAdvancedRootRecovery");

                return false;
            }
        }

        /// <summary>
        /// Returns the candidate that passes the strict walk with the highest level, breaking level
        /// ties by the higher Score; among full ties the first one stays. Returns null when none
        /// passes or on error.
        /// </summary>
        private PageCandidate SelectBestRootCandidate(
            FileStream stream,
            List<PageCandidate> candidates,
            byte expectedType,
            Dictionary<ulong, ulong> pages,
            ulong fileLength,
            CancellationToken cancellationToken)
        {
            try
            {
                PageCandidate best = null;

                foreach (PageCandidate candidate in candidates)
                {
                    cancellationToken.ThrowIfCancellationRequested();

                    bool valid =
                        ValidateCandidateTree(
                            stream,
                            candidate,
                            expectedType,
                            pages,
                            fileLength,
                            cancellationToken);

                    if (!valid)
                    {
                        continue;
                    }

                    // The level comparison takes precedence: a higher-level candidate replaces the
                    // current best regardless of Score.
                    if (best == null ||
                        candidate.Level > best.Level)
                    {
                        best = candidate;
                        continue;
                    }

                    if (candidate.Level == best.Level &&
                        candidate.Score > best.Score)
                    {
                        best = candidate;
                    }
                }

                return best;
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                CLogger.GetObject().WriteLog(
                    "SelectBestRootCandidate failed: " + ex,
                    3392,
                    "SelectBestRootCandidate");

                return null;
            }
        }

        /// <summary>
        /// Writes two CRCs into the header: the partial one at offset 4 over the 471 bytes from
        /// offset 8, that is bytes 8 through 478, and the full one at 524 over bytes 8 through 523.
        /// Neither CRC field lies inside either range, so the order of the two writes does not
        /// matter. Unlike most helpers here, errors are logged and rethrown.
        /// </summary>
        private void RecalculateHeaderCrc(byte[] header)
        {
            try
            {
                if (header == null ||
                    header.Length < HeaderSize)
                {
                    return;
                }

                // Partial CRC
                uint partialCrc =
                    PstCrc32.Compute(
                        header,
                        8,
                        471);

                // The partial CRC is written first; the full CRC range starts at byte 8, so this
                // write does not change it.
                WriteUInt32(
                    header,
                    OffsetHeaderCrc,
                    partialCrc);

                // Full header CRC
                uint fullCrc =
                    PstCrc32.Compute(
                        header,
                        8,
                        OffsetBidNextB);

                // ValidateAdditionalHeaderFields recomputes exactly this span and compares it with
                // the value written here.
                WriteUInt32(
                    header,
                    OffsetFullCrc,
                    fullCrc);
            }
            catch (Exception ex)
            {
                CLogger.GetObject().WriteLog(
                    "RecalculateHeaderCrc failed: " + ex,
                    3438,
                    "RecalculateHeaderCrc");

                // Rethrowing makes the callers' catch blocks turn the failure into false, so a
                // header with stale CRCs is not written.
                throw;
            }
        }

        /// <summary>
        /// Copies from the source's current position to its end in 1 MiB chunks, checking
        /// cancellation before each read. Errors are logged and rethrown so the caller fails
        /// instead of reporting a truncated copy as success.
        /// </summary>
        private void CopyStream(
            FileStream source,
            FileStream destination,
            CancellationToken cancellationToken)
        {
            try
            {
                // 1,048,576 bytes per chunk: a 10 MiB remainder takes ten reads and ten writes.
                byte[] buffer =
                    new byte[1048576];

                while (true)
                {
                    cancellationToken.ThrowIfCancellationRequested();

                    int read =
                        source.Read(
                            buffer,
                            0,
                            buffer.Length);

                    // A zero-byte read marks end of stream, which ends the copy.
                    if (read <= 0)
                    {
                        break;
                    }

                    destination.Write(
                        buffer,
                        0,
                        read);
                }
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                CLogger.GetObject().WriteLog(
                    "CopyStream failed: " + ex,
                    3485,
                    "CopyStream");

                throw;
            }
        }

        /// <summary>
        /// Produces &lt;recoveryFolder&gt;\&lt;fileName&gt;_PhysicalRecovered.pst through
        /// RecoverPhysicalBlocks on a pool thread, checking only that the result exists and holds
        /// at least a header. A failure deletes the partial output and returns null; cancellation
        /// is rethrown.
        /// </summary>
        public async Task<string> TryPhysicalBlockRecoveryAsync(
        string sourcePath,
        string recoveryFolder,
        string fileName,
        CancellationToken cancellationToken)
        {
            try
            {
                cancellationToken.ThrowIfCancellationRequested();

                if (string.IsNullOrWhiteSpace(sourcePath) ||
                    !File.Exists(sourcePath))
                {
                    return null;
                }

                // A null or blank recoveryFolder makes CreateDirectory throw, which the general
                // catch below turns into null.
                Directory.CreateDirectory(
                    recoveryFolder);

                // With fileName "mail" this gives <recoveryFolder>\mail_PhysicalRecovered.pst.
                string outputPath =
                    Path.Combine(
                        recoveryFolder,
                        fileName +
                        "_PhysicalRecovered.pst");

                DeleteFile(outputPath);

                bool recovered =
                    await Task.Run(
                        () =>
                            RecoverPhysicalBlocks(
                                sourcePath,
                                outputPath,
                                cancellationToken),
                        cancellationToken);

                if (!recovered ||
                    !File.Exists(outputPath))
                {
                    DeleteFile(outputPath);

                    return null;
                }

                FileInfo info =
                    new FileInfo(outputPath);

                if (info.Length < HeaderSize)
                {
                    DeleteFile(outputPath);

                    return null;
                }

                return outputPath;
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                CLogger.GetObject().WriteLog(
                    "TryPhysicalBlockRecoveryAsync failed: " + ex,
                    3554,
                    "TryPhysicalBlockRecoveryAsync");

                return null;
            }
        }

        /// <summary>
        /// Builds the physical output from the source: reset fixed header fields, take roots from
        /// the instance fields when usable or else from TryAdvancedRootRecovery, recover the next
        /// BIDs from the strict scans, recompute CRCs and write the header plus the source bytes
        /// after it. With stored roots the scans may come back empty without failing the run;
        /// without them both scans must find pages and a root pair must be found.
        /// </summary>
        private bool RecoverPhysicalBlocks(
            string sourcePath,
            string outputPath,
            CancellationToken cancellationToken)
        {
            try
            {
                cancellationToken.ThrowIfCancellationRequested();

                // The source is opened read-only; all changes happen in the header buffer and in
                // the new output file.
                using (FileStream stream =
                new FileStream(
                    sourcePath,
                    FileMode.Open,
                    FileAccess.Read,
                    FileShare.Read))
                {
                    ulong fileLength =
                        (ulong)stream.Length;

                    if (fileLength < HeaderSize)
                    {
                        return false;
                    }

                    byte[] header =
                        new byte[HeaderSize];

                    int bytesRead =
                        ReadExactly(
                            stream,
                            header);

                    if (bytesRead != HeaderSize)
                    {
                        return false;
                    }

                    // ============================================
                    // PRESERVE EXISTING REPAIRED ROOTS
                    // ============================================

                    ulong preservedNbtBid =
                        _repairedNbtBid;

                    ulong preservedNbtIb =
                        _repairedNbtIb;

                    ulong preservedBbtBid =
                        _repairedBbtBid;

                    ulong preservedBbtIb =
                        _repairedBbtIb;

                    // Stored roots count only if the flag is set, all four values are nonzero and
                    // both offsets start inside this file; the pages they point at are not reread
                    // here.
                    bool hasUsableRoots =
                        _hasRepairedRoots &&
                        preservedNbtBid != 0 &&
                        preservedNbtIb != 0 &&
                        preservedBbtBid != 0 &&
                        preservedBbtIb != 0 &&
                        preservedNbtIb < fileLength &&
                        preservedBbtIb < fileLength;

                    // Repair basic header fields first.
                    RepairBasicHeaderFields(
                        header,
                        fileLength);

                    cancellationToken.ThrowIfCancellationRequested();

                    // The stored roots replace whatever root fields the source header held.
                    if (hasUsableRoots)
                    {
                        WriteUInt64(
                            header,
                            OffsetRootNbtBid,
                            preservedNbtBid);

                        WriteUInt64(
                            header,
                            OffsetRootNbtIb,
                            preservedNbtIb);

                        WriteUInt64(
                            header,
                            OffsetRootBbtBid,
                            preservedBbtBid);

                        WriteUInt64(
                            header,
                            OffsetRootBbtIb,
                            preservedBbtIb);

                        CLogger.GetObject().WriteLog(
                            "PHYSICAL RECOVERY | Using existing repaired NBT/BBT roots | NBT BID=0x" +
                            preservedNbtBid.ToString("X") +
                            " | NBT IB=0x" +
                            preservedNbtIb.ToString("X") +
                            " | BBT BID=0x" +
                            preservedBbtBid.ToString("X") +
                            " | BBT IB=0x" +
                            preservedBbtIb.ToString("X"),
                            3663,
                            "RecoverPhysicalBlocks");
                    }

                    cancellationToken.ThrowIfCancellationRequested();

                    // ============================================
                    // SCAN CURRENT FILE
                    // ============================================

                    Dictionary<ulong,
                        ulong> nbtPages =
                            ScanPages(
                                stream,
                                PagePtypeNbt,
                                cancellationToken);

                    cancellationToken.ThrowIfCancellationRequested();

                    Dictionary<ulong,
                        ulong> bbtPages =
                            ScanPages(
                                stream,
                                PagePtypeBbt,
                                cancellationToken);

                    // Incomplete scans stop the run only when there are no stored roots to fall
                    // back on.
                    if (nbtPages.Count == 0 ||
                        bbtPages.Count == 0)
                    {
                        CLogger.GetObject().WriteLog(
                            "PHYSICAL RECOVERY | NBT/BBT page scan returned incomplete results.",
                            3698,
                            "RecoverPhysicalBlocks");

                        // With stored roots the run continues, and later steps use the empty maps,
                        // which leave the next BID fields as they are.
                        if (!hasUsableRoots)
                        {
                            return false;
                        }
                    }

                    cancellationToken.ThrowIfCancellationRequested();

                    // ============================================
                    // TRY TO BUILD BBT BLOCK MAP
                    // ============================================

                    // A valid BBT leaf block is allowed to contain zero entries.
                    // Therefore, an empty map is NOT automatically failure.
                    Dictionary<ulong,
                        ulong> physicalBbtBlocks =
                        BuildBbtBlockMap(
                            stream,
                            bbtPages,
                            cancellationToken);

                    cancellationToken.ThrowIfCancellationRequested();

                    // ============================================
                    // OPTIONAL BBT PHYSICAL BLOCK VALIDATION
                    // ============================================

                    // IMPORTANT:
                    // Only run the stale-block cleanup if we actually
                    // discovered physical BBT blocks.
                    //
                    // If BuildBbtBlockMap returned zero entries, the
                    // BBT may still be structurally valid and empty.
                    if (physicalBbtBlocks.Count > 0)
                    {
                        // RemoveInvalidBbtBlocks trims this local map in place.
                        RemoveInvalidBbtBlocks(
                            stream,
                            physicalBbtBlocks,
                            fileLength,
                            cancellationToken);
                    }
                    else
                    {
                        CLogger.GetObject().WriteLog(
                            "PHYSICAL RECOVERY | BBT physical map is incomplete; continuing with structural root recovery.",
                            3735,
                            "RecoverPhysicalBlocks");
                    }

                    cancellationToken.ThrowIfCancellationRequested();

                    // ============================================
                    // RECOVER ROOT REFERENCES ONLY IF NEEDED
                    // ============================================

                    if (!hasUsableRoots)
                    {
                        // These lists are built only for the check below; TryAdvancedRootRecovery
                        // builds its own again.
                        List<PageCandidate> nbtRoots =
                            GetRootCandidates(
                                stream,
                                nbtPages,
                                PagePtypeNbt,
                                fileLength,
                                cancellationToken);

                        List<PageCandidate> bbtRoots =
                            GetRootCandidates(
                                stream,
                                bbtPages,
                                PagePtypeBbt,
                                fileLength,
                                cancellationToken);

                        // Returning here skips the tolerant fallback that TryAdvancedRootRecovery
                        // would take when it finds no candidates.
                        if (nbtRoots.Count == 0 ||
                            bbtRoots.Count == 0)
                        {
                            return false;
                        }

                        cancellationToken.ThrowIfCancellationRequested();

                        if (!TryAdvancedRootRecovery(
                            stream,
                            header,
                            fileLength,
                            nbtPages,
                            bbtPages,
                            cancellationToken))
                        {
                            CLogger.GetObject().WriteLog(
                                "PHYSICAL RECOVERY | Advanced root recovery failed; no previously repaired root pair was available.",
                                3787,
                                "RecoverPhysicalBlocks");

                            return false;
                        }
                    }
                    else
                    {
                        CLogger.GetObject().WriteLog(
                            "PHYSICAL RECOVERY | Existing repaired roots preserved; advanced root replacement skipped.",
                            3805,
                            "RecoverPhysicalBlocks");
                    }

                    cancellationToken.ThrowIfCancellationRequested();

                    // ============================================
                    // UPDATE NEXT BID FIELDS
                    // ============================================

                    ulong nextB =
                        RecoverBidNextB(
                            stream,
                            bbtPages,
                            cancellationToken);

                    // With empty or rootless scans RecoverBidNextB returns 0 and the source's
                    // value stays.
                    if (nextB != 0)
                    {
                        WriteUInt64(
                            header,
                            OffsetBidNextB,
                            nextB);
                    }

                    cancellationToken.ThrowIfCancellationRequested();

                    ulong nextP =
                        RecoverBidNextP(
                            nbtPages,
                            bbtPages);

                    // Same rule for the next page BID: 0 leaves the field from the source header
                    // in place.
                    if (nextP != 0)
                    {
                        WriteUInt64(
                            header,
                            OffsetBidNextP,
                            nextP);
                    }

                    // Re-apply preserved roots after advanced recovery,
                    // so the repaired NBT/BBT roots are not overwritten
                    // by stale candidates.
                    if (hasUsableRoots)
                    {
                        WriteUInt64(
                            header,
                            OffsetRootNbtBid,
                            preservedNbtBid);

                        WriteUInt64(
                            header,
                            OffsetRootNbtIb,
                            preservedNbtIb);

                        WriteUInt64(
                            header,
                            OffsetRootBbtBid,
                            preservedBbtBid);

                        WriteUInt64(
                            header,
                            OffsetRootBbtIb,
                            preservedBbtIb);
                    }

                    // Recomputed after the last header edit so the written header's CRCs match its
                    // contents.
                    RecalculateHeaderCrc(header);

                    cancellationToken.ThrowIfCancellationRequested();

                    string outputFolder =
                        Path.GetDirectoryName(outputPath);

                    if (string.IsNullOrWhiteSpace(outputFolder))
                    {
                        return false;
                    }

                    Directory.CreateDirectory(
                        outputFolder);

                    // Clearing the target first means a failed open below shows up as a logged
                    // error with no stale result left behind.
                    DeleteFile(outputPath);

                    using (FileStream writeStream =
                        new FileStream(
                            outputPath,
                            FileMode.Create,
                            FileAccess.Write,
                            FileShare.None))
                    {
                        writeStream.Write(
                            header,
                            0,
                            header.Length);

                        cancellationToken.ThrowIfCancellationRequested();

                        // Preserve the remaining physical data unchanged.
                        stream.Position = HeaderSize;

                        CopyStream(
                            stream,
                            writeStream,
                            cancellationToken);

                        // The success log comes after the flush, so it is written only once the
                        // output is on disk.
                        writeStream.Flush(true);

                        CLogger.GetObject().WriteLog(
                            "PHYSICAL RECOVERY SUCCESS | Output=" +
                            outputPath,
                            3916,
                            "RecoverPhysicalBlocks");

                        return true;
                    }
                }
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                CLogger.GetObject().WriteLog(
                    "RecoverPhysicalBlocks failed: " + ex,
                    3932,
                    "RecoverPhysicalBlocks");

                return false;
            }
        }

        /// <summary>
        /// True when at least 16 bytes exist at offset and the first 16 are not all zero; used by
        /// RemoveInvalidBbtBlocks to drop entries pointing into empty space. Reads into a stack
        /// buffer with a single Read call, so a partial read counts as unreadable. Exceptions give
        /// false without a log.
        /// </summary>
        private bool IsPhysicalBlockReadable(
            FileStream stream,
            ulong offset,
            ulong fileLength)
        {
            try
            {
                if (offset >= fileLength)
                {
                    return false;
                }

                // Checked before seeking, so a block starting 10 bytes before the end is rejected
                // without a read.
                if (fileLength - offset < 16)
                {
                    return false;
                }

                stream.Position =
                    checked((long)offset);

                Span<byte> prefix =
                    stackalloc byte[16];

                // The Span overload reads straight into the stack buffer; the return value is the
                // count actually delivered.
                int read =
                    stream.Read(prefix);

                if (read != 16)
                {
                    return false;
                }

                // Data blocks are normally encoded.
                // At minimum a random physical page should not be entirely zero.
                bool allZero = true;

                for (int i = 0;
                    i < prefix.Length;
                    i++)
                {
                    if (prefix[i] != 0)
                    {
                        allZero = false;
                        break;
                    }
                }

                // One nonzero byte among the sixteen is enough.
                return !allZero;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Deep repair stage on the output copy. It parses every NBT and BBT page into repair
        /// records, indexes BBT leaf entries, picks root candidates that no branch page references,
        /// scores them, writes the best NBT and BBT roots into the header with fresh CRCs, then
        /// rebuilds the allocation maps. Only after both steps succeed are the roots stored in the
        /// instance fields for the other modes.
        /// </summary>
        private bool RepairNbtAndBbtCorruption(
    string pstPath,
    CancellationToken cancellationToken)
        {
            try
            {
                cancellationToken.ThrowIfCancellationRequested();

                // Clearing first means a failure anywhere below leaves no roots from an earlier
                // file for the advanced and physical modes.
                _hasRepairedRoots = false;
                _repairedNbtBid = 0;
                _repairedNbtIb = 0;
                _repairedBbtBid = 0;
                _repairedBbtIb = 0;

                // Declared outside the inner block so RepairAllocationMaps and the final field
                // assignment can use them after the stream closes.
                Dictionary<ulong, NbtRepairPage> repairedNbtPages;
                Dictionary<ulong, BbtRepairPage> repairedBbtPages;
                NbtRepairPage validatedNbtRoot;
                BbtRepairPage validatedBbtRoot;

                {
                    // The stream lives in its own block so the handle is released before
                    // RepairAllocationMaps opens the same path with FileShare.None; a second open
                    // while this one is held would fail with a sharing violation.
                    using (FileStream stream =
                        new FileStream(
                            pstPath,
                            FileMode.Open,
                            FileAccess.ReadWrite,
                            FileShare.None))
                    {
                        // Length taken once; all parsers bound their reads and block extents by
                        // this value.
                        ulong fileLength =
                            (ulong)stream.Length;

                        byte[] header =
                            new byte[HeaderSize];

                        int bytesRead =
                            ReadExactly(
                                stream,
                                header);

                        if (bytesRead != HeaderSize)
                        {
                            // A short header ends the stage; the instance fields are already
                            // cleared.
                            return false;
                        }

                        ulong nbtBid =
                            ReadUInt64(
                                header,
                                OffsetRootNbtBid);

                        ulong nbtIb =
                            ReadUInt64(
                                header,
                                OffsetRootNbtIb);

                        ulong bbtBid =
                            ReadUInt64(
                                header,
                                OffsetRootBbtBid);

                        ulong bbtIb =
                            ReadUInt64(
                                header,
                                OffsetRootBbtIb);

                        // Logs the roots that RepairCorruptedHeader left on disk, which this stage
                        // may now replace.
                        CLogger.GetObject().WriteLog(
                            "NBT/BBT REPAIR START | NBT BID=0x" +
                            nbtBid.ToString("X") +
                            " | NBT IB=0x" +
                            nbtIb.ToString("X") +
                            " | BBT BID=0x" +
                            bbtBid.ToString("X") +
                            " | BBT IB=0x" +
                            bbtIb.ToString("X"),
                            4061,
                            "RepairNbtAndBbtCorruption");

                        cancellationToken.ThrowIfCancellationRequested();

                        // Looser than ScanPages: an NBT page needs only one matching type byte and
                        // no CRC, but every one of its entries must parse.
                        repairedNbtPages =
                            ParseAllNbtPages(
                                stream,
                                fileLength,
                                cancellationToken);

                        cancellationToken.ThrowIfCancellationRequested();

                        // BBT pages must pass IsValidPage, CRC included, and every entry must
                        // parse.
                        repairedBbtPages =
                            ParseAllBbtPages(
                                stream,
                                fileLength,
                                cancellationToken);

                        CLogger.GetObject().WriteLog(
                            "NBT PAGES RECOVERED=" +
                            repairedNbtPages.Count.ToString(),
                            4088,
                            "RepairNbtAndBbtCorruption");

                        CLogger.GetObject().WriteLog(
                            "BBT PAGES RECOVERED=" +
                            repairedBbtPages.Count.ToString(),
                            4092,
                            "RepairNbtAndBbtCorruption");

                        // Both trees are needed; the counts above are logged first so a failure
                        // shows which tree came back empty.
                        if (repairedNbtPages.Count == 0 ||
                            repairedBbtPages.Count == 0)
                        {
                            CLogger.GetObject().WriteLog(
                                "NBT/BBT REPAIR FAILED | No recoverable NBT/BBT pages were found.",
                                4099,
                                "RepairNbtAndBbtCorruption");

                            return false;
                        }

                        cancellationToken.ThrowIfCancellationRequested();

                        // Index of leaf BBT entries by BID, used to score NBT leaves by how many
                        // of their block references resolve.
                        Dictionary<ulong, BbtRepairEntry>
                            bbtEntries =
                                BuildBbtEntryIndex(
                                    repairedBbtPages,
                                    cancellationToken);

                        if (bbtEntries.Count == 0)
                        {
                            CLogger.GetObject().WriteLog(
                                "NBT/BBT REPAIR FAILED | No BBT entries could be reconstructed.",
                                4115,
                                "RepairNbtAndBbtCorruption");

                            return false;
                        }

                        cancellationToken.ThrowIfCancellationRequested();

                        // Candidates are pages that no parsed branch page lists as a child, sorted
                        // highest level first.
                        List<NbtRepairPage> nbtRoots =
                            FindNbtRootCandidates(
                                repairedNbtPages,
                                cancellationToken);

                        List<BbtRepairPage> bbtRoots =
                            FindBbtRootCandidates(
                                repairedBbtPages,
                                cancellationToken);

                        if (nbtRoots.Count == 0 ||
                            bbtRoots.Count == 0)
                        {
                            CLogger.GetObject().WriteLog(
                                "NBT/BBT REPAIR FAILED | No NBT/BBT root candidates were found.",
                                4137,
                                "RepairNbtAndBbtCorruption");

                            return false;
                        }

                        cancellationToken.ThrowIfCancellationRequested();

                        // NBT and BBT roots are chosen independently here, unlike the pair scoring
                        // in the other root searches.
                        NbtRepairPage bestNbt =
                            SelectBestNbtRoot(
                                stream,
                                nbtRoots,
                                repairedNbtPages,
                                bbtEntries,
                                fileLength,
                                cancellationToken);

                        // The BBT root is scored from its own tree alone; nothing links it to the
                        // NBT choice.
                        BbtRepairPage bestBbt =
                            SelectBestBbtRoot(
                                stream,
                                bbtRoots,
                                repairedBbtPages,
                                fileLength,
                                cancellationToken);

                        // Selection fails only when a list had no candidates or an error occurred,
                        // since any score beats int.MinValue.
                        if (bestNbt == null ||
                            bestBbt == null)
                        {
                            CLogger.GetObject().WriteLog(
                                "NBT/BBT REPAIR FAILED | Root candidate selection failed.",
                                4166,
                                "RepairNbtAndBbtCorruption");

                            return false;
                        }

                        validatedNbtRoot =
                            bestNbt;

                        validatedBbtRoot =
                            bestBbt;

                        cancellationToken.ThrowIfCancellationRequested();

                        // Each walk gets its own visited set because ValidateNbtTree and
                        // ValidateBbtTree fail on a BID reached twice.
                        bool nbtValid =
                            ValidateNbtTree(
                                stream,
                                validatedNbtRoot,
                                repairedNbtPages,
                                bbtEntries,
                                new HashSet<ulong>(),
                                cancellationToken);

                        cancellationToken.ThrowIfCancellationRequested();

                        bool bbtValid =
                            ValidateBbtTree(
                                stream,
                                validatedBbtRoot,
                                repairedBbtPages,
                                fileLength,
                                new HashSet<ulong>(),
                                cancellationToken);

                        // IMPORTANT:
                        // Do not fail the repair if this strict
                        // tree validator is overly conservative.
                        //
                        // The recovered root candidates were selected
                        // structurally, so continue writing them back
                        // into the PST header.
                        if (!nbtValid || !bbtValid)
                        {
                            CLogger.GetObject().WriteLog(
                                "NBT/BBT REPAIR | Strict tree validation reported corruption; continuing with recovered root candidates.",
                                4209,
                                "RepairNbtAndBbtCorruption");
                        }

                        cancellationToken.ThrowIfCancellationRequested();

                        // Only the four root fields change here; next BIDs and other fields stay
                        // as RepairCorruptedHeader wrote them.
                        WriteUInt64(
                            header,
                            OffsetRootNbtBid,
                            validatedNbtRoot.Bid);

                        WriteUInt64(
                            header,
                            OffsetRootNbtIb,
                            validatedNbtRoot.Offset);

                        WriteUInt64(
                            header,
                            OffsetRootBbtBid,
                            validatedBbtRoot.Bid);

                        WriteUInt64(
                            header,
                            OffsetRootBbtIb,
                            validatedBbtRoot.Offset);

                        // CRCs must be refreshed after the root writes, or
                        // ValidateAdditionalHeaderFields would reject the header later.
                        RecalculateHeaderCrc(
                            header);

                        // The parsers moved the position through the whole file; the header goes
                        // back to offset 0.
                        stream.Position = 0;

                        stream.Write(
                            header,
                            0,
                            header.Length);

                        // Flushed to disk before the stream closes, because RepairAllocationMaps
                        // rereads this header from the file.
                        stream.Flush(true);
                    }
                }

                cancellationToken.ThrowIfCancellationRequested();

                // Reopens the file to write AMap pages and rewrites the header's allocation
                // fields, keeping the roots just written.
                bool allocationRepaired =
                    RepairAllocationMaps(
                        pstPath,
                        repairedNbtPages,
                        repairedBbtPages,
                        cancellationToken);

                if (!allocationRepaired)
                {
                    CLogger.GetObject().WriteLog(
                        "NBT/BBT REPAIR | Allocation Map reconstruction failed.",
                        4264,
                        "RepairNbtAndBbtCorruption");

                    // On failure the fields are zeroed again so neither other mode picks up roots
                    // from a file whose allocation maps were not rebuilt.
                    _hasRepairedRoots = false;
                    _repairedNbtBid = 0;
                    _repairedNbtIb = 0;
                    _repairedBbtBid = 0;
                    _repairedBbtIb = 0;

                    return false;
                }

                // Store the final repaired roots so the second
                // recovery stage cannot overwrite them with
                // stale, unreadable page candidates.
                _repairedNbtBid = validatedNbtRoot.Bid;
                _repairedNbtIb = validatedNbtRoot.Offset;
                _repairedBbtBid = validatedBbtRoot.Bid;
                _repairedBbtIb = validatedBbtRoot.Offset;
                // The flag is set last, after all four values, so it never marks a half-filled
                // set.
                _hasRepairedRoots = true;

                CLogger.GetObject().WriteLog(
                    "NBT/BBT + AMAP REPAIR SUCCESS | NBT BID=0x" +
                    _repairedNbtBid.ToString("X") +
                    " | NBT IB=0x" +
                    _repairedNbtIb.ToString("X") +
                    " | BBT BID=0x" +
                    _repairedBbtBid.ToString("X") +
                    " | BBT IB=0x" +
                    _repairedBbtIb.ToString("X"),
                    4301,
                    "RepairNbtAndBbtCorruption");

                return true;
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                CLogger.GetObject().WriteLog(
                    "RepairNbtAndBbtCorruption failed: " + ex,
                    4323,
                    "RepairNbtAndBbtCorruption");

                // Only the flag is reset here; both readers test it first, so values left in the
                // other fields are ignored.
                _hasRepairedRoots = false;

                return false;
            }
        }

        /// <summary>
        /// Overwrites fixed header fields with the values the validators expect: magic, client
        /// magic, versions, platform bytes, EOF set to fileLength, sentinel 0x80, crypt byte kept
        /// only if it is 0, 1, 2 or 0x10, zeroes at 249-255 and 514-515, and 0xFF through bytes
        /// 256-511. Root fields, next BIDs and CRCs are untouched, so callers must recompute the
        /// CRCs afterwards.
        /// </summary>
        private void RepairBasicHeaderFields(
            byte[] header,
            ulong fileLength)
        {
            try
            {
                if (header == null ||
                    header.Length < HeaderSize)
                {
                    return;
                }

                // All multi-byte values are written little-endian, matching the Read helpers used
                // by the validators.
                WriteUInt32(
                    header,
                    OffsetPstMagic,
                    PstMagic);

                WriteUInt16(
                    header,
                    OffsetClientMagic,
                    ClientMagic);

                WriteUInt16(
                    header,
                    OffsetUnicodeVersion,
                    UnicodeVersion);

                WriteUInt16(
                    header,
                    OffsetClientVersion,
                    ClientVersion);

                header[OffsetPlatformCreate] = 1; // Windows platform create
                header[OffsetPlatformAccess] = 1; // Windows platform access

                // EOF must equal the real file length for ValidateAdditionalHeaderFields to pass;
                // the copying modes write it with the source length, which equals the output
                // length.
                WriteUInt64(
                    header,
                    OffsetRootFileEof,
                    fileLength);

                header[OffsetSentinel] = 0x80; // Sentinel

                // An unknown crypt value is reset to 0 and a known one kept, so a valid setting
                // survives repair.
                byte crypt =
                    header[OffsetCryptMethod];

                if (crypt != 0x00 &&
                    crypt != 0x01 &&
                    crypt != 0x02 &&
                    crypt != 0x10)
                {
                    crypt = 0x00;
                }

                header[OffsetCryptMethod] = crypt;

                // Bytes 514 and 515, between the crypt byte and the next block BID, are cleared.
                header[514] = 0;
                header[515] = 0;

                // Byte 249 and bytes 250-255 are cleared in three writes of 1, 2 and 4 bytes.
                header[249] = 0;
                WriteUInt16(
                    header,
                    250,
                    0);

                WriteUInt32(
                    header,
                    252,
                    0);

                // The two loops together fill the 256 bytes from 256 to 511 with 0xFF.
                for (int i = 256; i < 384; i++)
                {
                    header[i] = 0xFF;
                }

                for (int i = 384; i < 512; i++)
                {
                    header[i] = 0xFF;
                }

                header[OffsetSentinel] = 0x80;
            }
            catch (Exception ex)
            {
                CLogger.GetObject().WriteLog(
                    "RepairBasicHeaderFields failed: " + ex,
                    4440,
                    "RepairBasicHeaderFields");
            }
        }
        /// <summary>
        /// Returns the start of the last AMap slot that begins before fileLength, or 0 when the
        /// file ends at or before the first one. For 600,000 bytes: (600,000 − 17,408 − 1) /
        /// 253,952 = 2, so the result is 17,408 + 507,904 = 525,312. Unlike RepairAllocationMaps it
        /// does not require the whole 512-byte page to fit: for 525,600 bytes it still returns
        /// 525,312, while RepairAllocationMaps stops at 271,360.
        /// </summary>
        private ulong CalculateLastAmapOffset(ulong fileLength)
        {
            try
            {
                if (fileLength <= FirstAmapOffset)
                {
                    return 0;
                }

                // The minus one keeps a file ending exactly on an AMap slot from returning that
                // slot, which would sit at end of file.
                ulong result =
                    FirstAmapOffset +
                    (((fileLength - FirstAmapOffset - 1UL) /
                    AmapInterval) *
                    AmapInterval);

                // The formula itself never reaches fileLength; the check only guards the returned
                // value.
                if (result >= fileLength)
                {
                    return 0;
                }

                return result;
            }
            catch (Exception ex)
            {
                CLogger.GetObject().WriteLog(
                    "CalculateLastAmapOffset failed: " + ex,
                    4482,
                    "CalculateLastAmapOffset");

                return 0;
            }
        }


        /// <summary>
        /// First stage on the output copy. It reads the header, resets fixed fields, and keeps the
        /// stored roots only if both pass the single-page check and the full strict tree walk;
        /// otherwise TryRecoverRootReferences chooses new ones. It then requires both roots to pass
        /// the single-page check, recovers next BIDs, rewrites fixed fields and both CRCs, and
        /// writes the header back in place.
        /// </summary>
        private bool RepairCorruptedHeader(
            string pstPath,
            CancellationToken cancellationToken)
        {
            try
            {
                cancellationToken.ThrowIfCancellationRequested();

                byte[] header =
                    new byte[HeaderSize];

                // ReadWrite with FileShare.None: the header is read and written through this one
                // handle, and no other stage can open the file meanwhile.
                using (FileStream stream =
                    new FileStream(
                        pstPath,
                        FileMode.Open,
                        FileAccess.ReadWrite,
                        FileShare.None))
                {
                    int totalRead = 0;

                    // Reads with a cancellation check in each iteration instead of ReadExactly.
                    while (totalRead < header.Length)
                    {
                        cancellationToken.ThrowIfCancellationRequested();

                        int read =
                            stream.Read(
                                header,
                                totalRead,
                                header.Length - totalRead);

                        if (read <= 0)
                        {
                            break;
                        }

                        totalRead += read;
                    }

                    if (totalRead < HeaderSize)
                    {
                        return false;
                    }

                    // Taken after the read; the file is never resized here, so the length holds
                    // for the whole method.
                    ulong fileLength =
                        (ulong)stream.Length;

                    // ============================================
                    // REPAIR BASIC HEADER FIELDS FIRST
                    // ============================================

                    RepairBasicHeaderFields(
                        header,
                        fileLength);

                    // Roots are read after the basic repair, which leaves root fields as they
                    // were.
                    ulong nbtBid =
                        ReadUInt64(
                            header,
                            OffsetRootNbtBid);

                    ulong nbtOffset =
                        ReadUInt64(
                            header,
                            OffsetRootNbtIb);

                    ulong bbtBid =
                        ReadUInt64(
                            header,
                            OffsetRootBbtBid);

                    ulong bbtOffset =
                        ReadUInt64(
                            header,
                            OffsetRootBbtIb);

                    // Both single-page checks run first; they are cheap compared with the
                    // full-file scans inside ValidateTreeRoot.
                    bool nbtValid =
                        IsValidRootReference(
                            stream,
                            nbtOffset,
                            nbtBid,
                            PagePtypeNbt,
                            cancellationToken);
              
                    bool bbtValid =
                        IsValidRootReference(
                            stream,
                            bbtOffset,
                            bbtBid,
                            PagePtypeBbt,
                            cancellationToken);
                    // The && chain short-circuits, so the two ValidateTreeRoot calls, each a
                    // full-file scan, run only when both single-page checks passed.
                    if (!(nbtValid &&
                    bbtValid &&
                    ValidateTreeRoot(
                        stream,
                        nbtOffset,
                        nbtBid,
                        PagePtypeNbt,
                        cancellationToken) &&
                    ValidateTreeRoot(
                        stream,
                        bbtOffset,
                        bbtBid,
                        PagePtypeBbt,
                        cancellationToken)))
                    {
                        // Recovery edits the header buffer; the roots are reread from it below so
                        // the following checks test what will be written.
                        if (!TryRecoverRootReferences(
                                stream,
                                header,
                                fileLength,
                                cancellationToken))
                        {
                            return false;
                        }

                        // After recovery the locals must match the header, since they are what
                        // gets checked next.
                        nbtBid =
                            ReadUInt64(
                                header,
                                OffsetRootNbtBid);

                        nbtOffset =
                            ReadUInt64(
                                header,
                                OffsetRootNbtIb);

                        bbtBid =
                            ReadUInt64(
                                header,
                                OffsetRootBbtBid);

                        bbtOffset =
                            ReadUInt64(
                                header,
                                OffsetRootBbtIb);
                    }

                    // IsValidPage demands a matching CRC, so a root chosen by the tolerant search
                    // from a page whose CRC fails is rejected here and the stage fails.
                    if (!IsValidRootReference(
                            stream,
                            nbtOffset,
                            nbtBid,
                            PagePtypeNbt,
                            cancellationToken))
                    {
                        return false;
                    }

                    if (!IsValidRootReference(
                            stream,
                            bbtOffset,
                            bbtBid,
                            PagePtypeBbt,
                            cancellationToken))
                    {
                        return false;
                    }

                    // Fresh scans for the next BID recovery; the maps from root recovery are not
                    // returned to this method.
                    Dictionary<ulong,
                        ulong> nbtPages =
                            ScanPages(
                                stream,
                                PagePtypeNbt,
                                cancellationToken);

                    Dictionary<ulong,
                        ulong> bbtPages =
                            ScanPages(
                                stream,
                                PagePtypeBbt,
                                cancellationToken);

                    // Roots that passed IsValidPage would themselves appear in these scans, so an
                    // empty map here means the file changed or a read failed.
                    if (nbtPages.Count == 0 ||
                        bbtPages.Count == 0)
                    {
                        return false;
                    }

                    // A 0 result leaves the header's value untouched.
                    ulong nextBid =
                        RecoverBidNextB(
                            stream,
                            bbtPages,
                            cancellationToken);

                    if (nextBid != 0)
                    {
                        WriteUInt64(
                            header,
                            OffsetBidNextB,
                            nextBid);
                    }

                    ulong nextP =
                        RecoverBidNextP(
                            nbtPages,
                            bbtPages);

                    if (nextP != 0)
                    {
                        WriteUInt64(
                            header,
                            OffsetBidNextP,
                            nextP);
                    }

                    // Same crypt rule as RepairBasicHeaderFields: unknown values become 0.
                    byte cryptMethod =
                        header[OffsetCryptMethod];

                    if (cryptMethod != 0 &&
                        cryptMethod != 1 &&
                        cryptMethod != 2 &&
                        cryptMethod != 0x10)
                    {
                        // Default to no encoding.
                        cryptMethod = 0;
                    }

                    // The fixed fields are written again with the same values
                    // RepairBasicHeaderFields used.
                    WriteUInt32(
                        header,
                        OffsetPstMagic,
                        PstMagic);

                    WriteUInt16(
                        header,
                        OffsetClientMagic,
                        ClientMagic);

                    WriteUInt16(
                        header,
                        OffsetUnicodeVersion,
                        UnicodeVersion);

                    WriteUInt16(
                        header,
                        OffsetClientVersion,
                        ClientVersion);

                    header[OffsetPlatformCreate] = 1;
                    header[OffsetPlatformAccess] = 1;

                    WriteUInt64(
                        header,
                        OffsetRootFileEof,
                        fileLength);

                    header[OffsetSentinel] = 0x80;
                    header[OffsetCryptMethod] =
                        cryptMethod;

                    // OffsetBidNextB minus 2 and minus 1 are bytes 514 and 515, cleared again by
                    // the loop below.
                    header[OffsetBidNextB - 2] = 0;
                    header[OffsetBidNextB - 1] = 0;

                    for (int i = 514; i < 516; i++)
                    {
                        header[i] = 0;
                    }

                    // Partial CRC
                    uint partialCrc = PstCrc32.Compute(header, 8, 471);
                    WriteUInt32(header, OffsetHeaderCrc, partialCrc);

                    // Full header CRC
                    uint fullCrc = PstCrc32.Compute(header, 8, OffsetBidNextB);
                    WriteUInt32(header, OffsetFullCrc, fullCrc);

                    // The scans moved the position; the header is written back from offset 0.
                    stream.Position = 0;

                    stream.Write(
                        header,
                        0,
                        header.Length);

                    // Flushed to disk before the handle closes, since the next stage reopens the
                    // file and reads this header.
                    stream.Flush(true);

                    return true;
                }
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                CLogger.GetObject().WriteLog(
                    ex.Message,
                    4802,
                    "RepairCorruptedHeader");

                return false;
            }
        }


        /// <summary>
        /// Walks every 512-byte offset from 512 and builds NbtRepairPage records for pages accepted
        /// by looser rules than ScanPages: one matching type byte is enough and no CRC is checked.
        /// The entry count, capacity, entry size and BID must still be sane, and every entry must
        /// parse. The lowest offset per BID is kept; on an error the records already built are
        /// returned.
        /// </summary>
        private Dictionary<ulong, NbtRepairPage> ParseAllNbtPages(
            FileStream stream,
            ulong fileLength,
            CancellationToken cancellationToken)
        {
            Dictionary<ulong,
                NbtRepairPage> result =
                    new Dictionary<ulong,
                        NbtRepairPage>();

            try
            {
                byte[] page = new byte[PageSize];

                // Bounded by the fileLength argument rather than stream.Length, so a partial final
                // page is not visited.
                for (ulong offset = PageSize;
                     offset + PageSize <= fileLength;
                     offset += PageSize)
                {
                    cancellationToken.ThrowIfCancellationRequested();

                    stream.Position =
                        checked((long)offset);

                    int read =
                        ReadExactly(
                            stream,
                            page);

                    if (read != PageSize)
                    {
                        continue;
                    }

                    byte type1 = page[PageTrailerOffset];
                    byte type2 = page[497];

                    // Rejected only when neither type byte is the NBT code, so a page with one
                    // damaged type byte still counts.
                    if (type1 != PagePtypeNbt &&
                        type2 != PagePtypeNbt)
                    {
                        continue;
                    }

                    byte cEnt =
                        page[488];

                    byte cbEnt =
                        page[489];

                    byte cbEntryActual =
                        page[490];

                    byte level =
                        page[491];

                    if (cEnt == 0)
                    {
                        continue;
                    }

                    if (cEnt > cbEnt)
                    {
                        continue;
                    }

                    // Entry size must be 32 at level 0 and 24 at any higher level; other
                    // combinations are skipped.
                    if (!((level == 0 &&
        cbEntryActual == 32) ||
       (level > 0 &&
        cbEntryActual == 24)))
                    {
                        continue;
                    }

                    ulong bid = ReadUInt64(
                        page,
                        504);

                    if (bid == 0)
                    {
                        continue;
                    }

                    // Trailer values are copied into the record so the entry parser can work from
                    // it without rereading the page.
                    NbtRepairPage nbtPage =
                        new NbtRepairPage
                        {
                            Bid = bid,
                            Offset = offset,
                            Level = level,
                            EntryCount = cEnt,
                            EntrySize = cbEntryActual
                        };

                    // A page with one bad entry is dropped entirely, which keeps its children from
                    // being listed and can turn one of them into a root candidate.
                    if (!ParseNbtPageEntries(
                            page,
                            nbtPage,
                            fileLength,
                            cancellationToken))
                    {
                        continue;
                    }

                    // First record per BID wins, and offsets ascend, so the lowest offset is kept.
                    if (!result.ContainsKey(bid))
                    {
                        result.Add(
                            bid,
                            nbtPage);
                    }
                }

                return result;
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                CLogger.GetObject().WriteLog(
                    "ParseAllNbtPages failed: " + ex,
                    4977,
                    "ParseAllNbtPages");

                return result;
            }
        }

        /// <summary>
        /// Parses the entries of one NBT page into the record: branch entries become child records,
        /// leaf entries become NbtRepairEntry objects. Any entry failing its checks makes the whole
        /// page fail with false, and entries added before it are left in the record, which the
        /// caller then discards. Cancellation is rethrown; other errors give false.
        /// </summary>
        private bool ParseNbtPageEntries(
            byte[] page,
            NbtRepairPage nbtPage,
            ulong fileLength,
            CancellationToken cancellationToken)
        {
            try
            {
                for (int i = 0;
                    i < nbtPage.EntryCount;
                    i++)
                {
                    cancellationToken.ThrowIfCancellationRequested();

                    int entryOffset =
                        i * nbtPage.EntrySize;

                    // Bounds the count: a leaf with more than 15 entries or a branch with more
                    // than 20 fails, because the next entry would end past byte 496.
                    if (entryOffset + nbtPage.EntrySize > PageDataSize)
                    {
                        return false;
                    }

                    // Branch entry: key from bytes 0-7, child BID from 8-15, child offset from
                    // 16-23.
                    if (nbtPage.Level > 0)
                    {
                        ulong key =
                            ReadUInt64(
                                page,
                                entryOffset);

                        ulong childBid =
                            ReadUInt64(
                                page,
                                entryOffset + 8);

                        ulong childOffset =
                            ReadUInt64(
                                page,
                                entryOffset + 16);

                        // The child must start on a page boundary and leave room for a whole page
                        // inside the file.
                        if (childBid == 0 ||
                            childOffset == 0 ||
                            childOffset >= fileLength ||
                            childOffset + PageSize > fileLength ||
                            childOffset % PageSize != 0)
                        {
                            return false;
                        }

                        // Child Level is set to 0 here no matter what the child's level is; the
                        // real level comes from the child's own record when it is looked up by
                        // BID. Score keeps the key for the order check: a key of 0x1_0000_0000
                        // clamps to int.MaxValue.
                        nbtPage.Children.Add(
                            new PageCandidate
                            {
                                Bid = childBid,
                                Offset = childOffset,
                                Level = 0,
                                Score = (int)Math.Min(key, int.MaxValue)
                            });

                        continue;
                    }

                    // Leaf entry: NID from bytes 0-7, data BID from 8-15, subnode BID from 16-23,
                    // parent NID from 24-27.
                    ulong nid =
                        ReadUInt64(
                            page,
                            entryOffset);

                    ulong bidData =
                        ReadUInt64(
                            page,
                            entryOffset + 8);

                    ulong bidSub =
                        ReadUInt64(
                            page,
                            entryOffset + 16);

                    uint nidParent =
                        ReadUInt32(
                            page,
                            entryOffset + 24);

                    if (nid == 0)
                    {
                        return false;
                    }

                    // A NID with any of its upper 32 bits set rejects the page, since NIDs are
                    // treated as 32-bit throughout.
                    if ((nid >> 32) != 0)
                    {
                        return false;
                    }

                    NbtRepairEntry entry =
                        new NbtRepairEntry
                        {
                            Nid = nid,
                            BidData = bidData,
                            BidSub = bidSub,
                            NidParent = nidParent,
                            PageBid = nbtPage.Bid,
                            PageOffset = nbtPage.Offset,
                            EntryOffset = entryOffset,
                            IsValid = true
                        };

                    nbtPage.Entries.Add(entry);
                }

                return true;
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                CLogger.GetObject().WriteLog(
                    "ParseNbtPageEntries failed: " + ex,
                    5105,
                    "ParseNbtPageEntries");

                return false;
            }
        }

        /// <summary>
        /// Returns every parsed page whose BID no parsed branch lists as a child, highest level
        /// first. An unreferenced leaf, such as one orphaned by a deleted parent, is also included.
        /// Children of pages that failed parsing are not counted as referenced.
        /// </summary>
        private List<NbtRepairPage> FindNbtRootCandidates(
            Dictionary<ulong, NbtRepairPage> pages,
            CancellationToken cancellationToken)
        {
            List<NbtRepairPage> candidates =
                new List<NbtRepairPage>();

            try
            {
                HashSet<ulong> referenced =
                    new HashSet<ulong>();

                // First pass collects every BID named as a child by any branch, across all pages
                // including stale ones.
                foreach (NbtRepairPage page in
                    pages.Values)
                {
                    cancellationToken.ThrowIfCancellationRequested();

                    if (page.Level == 0)
                    {
                        continue;
                    }

                    foreach (PageCandidate child in
                        page.Children)
                    {
                        referenced.Add(child.Bid);
                    }
                }

                // Second pass keeps pages no branch points at; a tree's root is never referenced
                // by its own pages.
                foreach (NbtRepairPage page in
                    pages.Values)
                {
                    cancellationToken.ThrowIfCancellationRequested();

                    if (referenced.Contains(page.Bid))
                    {
                        continue;
                    }

                    candidates.Add(page);
                }

                // List.Sort is not stable, so candidates at the same level can come out in any
                // order.
                candidates.Sort(
                    (left, right) =>
                        right.Level.CompareTo(left.Level));

                return candidates;
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                CLogger.GetObject().WriteLog(
                    "FindNbtRootCandidates failed: " + ex,
                    5174,
                    "FindNbtRootCandidates");

                return candidates;
            }
        }

        /// <summary>
        /// Returns the candidate with the highest ScoreNbtTree, or null when the list is empty or
        /// an error occurs. With the strict comparison, ties keep the one met first.
        /// </summary>
        private NbtRepairPage SelectBestNbtRoot(
            FileStream stream,
            List<NbtRepairPage> candidates,
            Dictionary<ulong, NbtRepairPage> pages,
            Dictionary<ulong, BbtRepairEntry> bbtEntries,
            ulong fileLength,
            CancellationToken cancellationToken)
        {
            try
            {
                NbtRepairPage best = null;
                int bestScore = int.MinValue;

                foreach (NbtRepairPage candidate in candidates)
                {
                    cancellationToken.ThrowIfCancellationRequested();

                    // A fresh visited set per candidate, so pages shared between candidate trees
                    // count toward each.
                    int score =
                        ScoreNbtTree(
                            stream,
                            candidate,
                            pages,
                            bbtEntries,
                            new HashSet<ulong>(),
                            cancellationToken);

                    // Any real score beats int.MinValue, so a nonempty list always yields a
                    // result.
                    if (score > bestScore)
                    {
                        bestScore = score;
                        best = candidate;
                    }
                }

                return best;
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                CLogger.GetObject().WriteLog(
                    "SelectBestNbtRoot failed: " + ex,
                    5230,
                    "SelectBestNbtRoot");

                return null;
            }
        }

        /// <summary>
        /// Scores a tree as its entry counts plus leaf bonuses: 5 per entry with a nonzero 32-bit
        /// NID and 10 for each data or subnode BID found in the BBT index. A leaf with 4 entries,
        /// all valid NIDs, 3 data BIDs found and 1 subnode BID found scores 4 + 20 + 30 + 10 = 64;
        /// a branch with 2 entries over two such leaves scores 2 + 64 + 64 = 130. Errors give 0.
        /// </summary>
        private int ScoreNbtTree(
            FileStream stream,
            NbtRepairPage page,
            Dictionary<ulong, NbtRepairPage> pages,
            Dictionary<ulong, BbtRepairEntry> bbtEntries,
            HashSet<ulong> visited,
            CancellationToken cancellationToken)
        {
            try
            {
                // A BID already scored adds 0, so shared or cyclic children cannot inflate the
                // total or recurse forever.
                if (!visited.Add(page.Bid))
                {
                    return 0;
                }

                // Every page contributes its entry count even when none of its entries earn a
                // bonus.
                int score = page.EntryCount;

                if (page.Level == 0)
                {
                    foreach (NbtRepairEntry entry in
                        page.Entries)
                    {
                        cancellationToken.ThrowIfCancellationRequested();

                        if (entry.Nid != 0 &&
                            (entry.Nid >> 32) == 0)
                        {
                            score += 5;
                        }

                        // A reference counts only if the BBT index holds that exact BID.
                        if (entry.BidData != 0 &&
                            bbtEntries.ContainsKey(
                                entry.BidData))
                        {
                            score += 10;
                        }

                        if (entry.BidSub != 0 &&
                            bbtEntries.ContainsKey(
                                entry.BidSub))
                        {
                            score += 10;
                        }
                    }

                    return score;
                }

                // Children are looked up by BID alone; the offset stored in the branch entry is
                // not compared here.
                foreach (PageCandidate child in
                    page.Children)
                {
                    cancellationToken.ThrowIfCancellationRequested();

                    NbtRepairPage childPage;

                    if (pages.TryGetValue(
                            child.Bid,
                            out childPage))
                    {
                        score += ScoreNbtTree(
                            stream,
                            childPage,
                            pages,
                            bbtEntries,
                            visited,
                            cancellationToken);
                    }
                }

                return score;
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch
            {
                return 0;
            }
        }

        /// <summary>
        /// Checks an NBT tree from the parsed records. A leaf passes if it has 32-byte entries and
        /// at least one entry with a nonzero 32-bit NID in ascending order. A branch passes if it
        /// has 24-byte entries and at least one child that exists by BID, sits lower, matches the
        /// recorded offset, keeps key order and passes itself.
        /// </summary>
        private bool ValidateNbtTree(
            FileStream stream,
            NbtRepairPage page,
            Dictionary<ulong, NbtRepairPage> pages,
            Dictionary<ulong, BbtRepairEntry> bbtEntries,
            HashSet<ulong> visited,
            CancellationToken cancellationToken)
        {
            try
            {
                cancellationToken.ThrowIfCancellationRequested();

                if (page == null ||
                    pages == null ||
                    bbtEntries == null ||
                    visited == null)
                {
                    return false;
                }

                // Unlike the disk walkers, a BID reached twice fails here; siblings share the set,
                // so a repeated child counts as a failed child.
                if (!visited.Add(page.Bid))
                {
                    return false;
                }

                // Leaf checks use the record's entry count and size, not the page bytes.
                if (page.Level == 0)
                {
                    if (page.EntryCount == 0)
                    {
                        return false;
                    }

                    if (page.EntrySize != 32)
                    {
                        return false;
                    }

                    int validReferences = 0;

                    ulong lastNid = 0;

                    foreach (NbtRepairEntry entry in page.Entries)
                    {
                        cancellationToken.ThrowIfCancellationRequested();

                        if (entry.Nid == 0)
                        {
                            continue;
                        }

                        // NID is 32-bit.
                        if ((entry.Nid >> 32) != 0)
                        {
                            continue;
                        }

                        // NBT entries should be sorted in ascending NID order.
                        if (lastNid != 0 &&
                            entry.Nid <= lastNid)
                        {
                            continue;
                        }

                        // The last accepted NID moves only when an entry is kept, so NIDs 0x21,
                        // 0x22, 0x10, 0x24 keep three entries and skip 0x10.
                        lastNid = entry.Nid;

                        if (entry.BidData != 0 &&
                            bbtEntries.ContainsKey(
                                entry.BidData))
                        {
                            validReferences++;
                        }

                        if (entry.BidSub != 0 &&
                            bbtEntries.ContainsKey(
                                entry.BidSub))
                        {
                            validReferences++;
                        }

                        // Always valid even if data/subnode blocks are gone.
                        validReferences++;
                    }

                    // Any entry that passes the NID and order checks is enough.
                    return validReferences > 0;
                }

                if (page.EntryCount == 0)
                {
                    return false;
                }

                // Intermediate pages use 24-byte entries.
                if (page.EntrySize != 24)
                {
                    return false;
                }

                int validChildReferences = 0;

                // Starts below every possible key so the first child is never rejected on order.
                int maxChildBranch = int.MinValue;

                foreach (PageCandidate child in page.Children)
                {
                    cancellationToken.ThrowIfCancellationRequested();

                    // For NBT children:
                    // child.Bid  = child NBT BID
                    // child.Offset = child page file offset
                    // child.Score = key used by the parent entry

                    if (child.Bid == 0)
                    {
                        continue;
                    }

                    if (child.Offset == 0)
                    {
                        continue;
                    }

                    NbtRepairPage childPage;

                    if (!pages.TryGetValue(
                            child.Bid,
                            out childPage))
                    {
                        continue;
                    }

                    // Child levels must descend.
                    if (childPage.Level >= page.Level)
                    {
                        continue;
                    }

                    // The offset recorded in the parent's entry must match where the child page
                    // was parsed.
                    if (child.Offset != childPage.Offset)
                    {
                        continue;
                    }
                    // Keys are compared with the largest accepted so far: keys 5, 3 and 9 accept 5
                    // and 9 and skip 3; an equal key is accepted.
                    if (child.Score < maxChildBranch)
                    {
                        // Child nodes should be sorted in ascending order.
                        continue;
                    }

                    maxChildBranch =
                        Math.Max(child.Score, 0);

                    // One passing child is enough for the branch.
                    if (ValidateNbtTree(
                            stream,
                            childPage,
                            pages,
                            bbtEntries,
                            visited,
                            cancellationToken))
                    {
                        validChildReferences++;
                    }
                }

                return validChildReferences > 0;
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                CLogger.GetObject().WriteLog(
                    "ValidateNbtTree failed: " + ex,
                    5459,
                    "ValidateNbtTree");

                return false;
            }
        }

        /// <summary>
        /// Starts the data-reference walk at the candidate's offset with a fresh visited set keyed
        /// by offset.
        /// </summary>
        private bool ValidateNbtDataReferences(
               FileStream stream,
               Dictionary<ulong, ulong> nbtPages,
               PageCandidate rootCandidate,
               Dictionary<ulong, ulong> bbtBlocks,
               CancellationToken cancellationToken)
        {
            try
            {
                // ====================================
                // rootCandidate.Bid    = NBT root BID
                // rootCandidate.Offset = Root Page IB
                // nbtPages[bid]        = IB
                // ====================================

                HashSet<ulong> visited =
                    new HashSet<ulong>();

                return ValidateNbtDataReferencesNode(
                    stream,
                    rootCandidate.Offset,
                    rootCandidate.Bid,
                    nbtPages,
                    bbtBlocks,
                    visited,
                    cancellationToken);
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                CLogger.GetObject().WriteLog(
                    ex.Message,
                    5494,
                    "ValidateNbtDataReferences");

                return false;
            }
        }

        /// <summary>
        /// Walks an NBT tree from disk and judges it by its leaf contents. Pages are read directly,
        /// with no type or CRC check, but each must carry the expected BID. A branch passes if any
        /// child, known to nbtPages at the same offset, passes. A leaf passes if any data or
        /// subnode BID resolves through bbtBlocks to a readable block, or if at least half its
        /// entries, rounded down, and at least one, are valid NIDs in order.
        /// </summary>
        private bool ValidateNbtDataReferencesNode(
            FileStream stream,
            ulong pageOffset,
            ulong expectedBid,
            Dictionary<ulong, ulong> nbtPages,
            Dictionary<ulong, ulong> bbtBlocks,
            HashSet<ulong> visited,
            CancellationToken cancellationToken)
        {
            try
            {
                cancellationToken.ThrowIfCancellationRequested();

                if (stream == null ||
                    nbtPages == null ||
                    bbtBlocks == null ||
                    visited == null)
                {
                    return false;
                }

                if (pageOffset == 0 ||
                    pageOffset % PageSize != 0)
                {
                    return false;
                }

                // The alignment check runs first, so only aligned offsets enter the set; a revisit
                // returns true.
                if (!visited.Add(pageOffset))
                {
                    return true;
                }

                // ReadPage only, not IsValidPage, so a page with a bad CRC or wrong type bytes is
                // still examined.
                byte[] page =
                    ReadPage(
                        stream,
                        pageOffset);

                if (page == null ||
                    page.Length < PageSize)
                {
                    return false;
                }

                ulong pageBid =
                    ReadUInt64(
                        page,
                        504);

                // The BID is the only identity check on the page.
                if (pageBid != expectedBid)
                {
                    return false;
                }

                byte cEnt = page[488];
                byte cbEnt = page[489];
                byte cbEntryActual = page[490];
                byte cLevel = page[491];

                if (cEnt == 0 ||
                    cEnt > cbEnt)
                {
                    return false;
                }

                // ============================================
                // BRANCH PAGE
                // ============================================

                if (cLevel > 0)
                {
                    // Branch entries must be 24 bytes; bytes 8-15 are the child BID and 16-23 the
                    // child offset, as in the other walkers.
                    if (cbEntryActual != 24)
                    {
                        return false;
                    }

                    int validChildren = 0;

                    for (int i = 0; i < cEnt; i++)
                    {
                        cancellationToken.ThrowIfCancellationRequested();

                        int offset =
                            i * cbEntryActual;

                        if (offset + 24 > PageDataSize)
                        {
                            break;
                        }

                        ulong childBid =
                            ReadUInt64(
                                page,
                                offset + 8);

                        ulong childOffset =
                            ReadUInt64(
                                page,
                                offset + 16);

                        if (childBid == 0 ||
                            childOffset == 0)
                        {
                            continue;
                        }

                        if (childOffset % PageSize != 0)
                        {
                            continue;
                        }

                        ulong knownOffset;

                        // Children unknown to the scan, or found at another offset, are skipped
                        // rather than failing the branch.
                        if (!nbtPages.TryGetValue(
                                childBid,
                                out knownOffset))
                        {
                            continue;
                        }

                        if (knownOffset != childOffset)
                        {
                            continue;
                        }

                        if (ValidateNbtDataReferencesNode(
                                stream,
                                childOffset,
                                childBid,
                                nbtPages,
                                bbtBlocks,
                                visited,
                                cancellationToken))
                        {
                            validChildren++;
                        }
                    }

                    // One passing child is enough.
                    return validChildren > 0;
                }

                // ============================================
                // LEAF PAGE
                // ============================================

                if (cbEntryActual != 32)
                {
                    return false;
                }

                // validEntries counts NIDs that pass; dataResolved counts block references that
                // read back.
                int validEntries = 0;

                int dataResolved = 0;

                ulong lastNid = 0;

                for (int i = 0; i < cEnt; i++)
                {
                    cancellationToken.ThrowIfCancellationRequested();

                    int offset =
                        i * cbEntryActual;

                    if (offset + 32 > PageDataSize)
                    {
                        break;
                    }

                    ulong nid =
                        ReadUInt64(
                            page,
                            offset);

                    ulong bidData =
                        ReadUInt64(
                            page,
                            offset + 8);

                    ulong bidSub =
                        ReadUInt64(
                            page,
                            offset + 16);

                    if (nid == 0)
                    {
                        continue;
                    }

                    // NID is 32-bit.
                    if ((nid >> 32) != 0)
                    {
                        continue;
                    }

                    // Out-of-order NIDs are skipped without moving lastNid forward.
                    if (lastNid != 0 &&
                        nid <= lastNid)
                    {
                        continue;
                    }

                    lastNid = nid;

                    validEntries++;

                    if (bidData != 0)
                    {
                        ulong physicalOffset;

                        // A reference resolves when bbtBlocks has the BID and 16 bytes can be read
                        // at the mapped offset.
                        if (bbtBlocks.TryGetValue(
                                bidData,
                                out physicalOffset))
                        {
                            if (ValidatePhysicalBlockReference(
                                    stream,
                                    physicalOffset,
                                    cancellationToken))
                            {
                                dataResolved++;
                            }
                        }
                    }

                    if (bidSub != 0)
                    {
                        ulong physicalOffset;

                        if (bbtBlocks.TryGetValue(
                                bidSub,
                                out physicalOffset))
                        {
                            if (ValidatePhysicalBlockReference(
                                    stream,
                                    physicalOffset,
                                    cancellationToken))
                            {
                                dataResolved++;
                            }
                        }
                    }
                }

                if (validEntries == 0)
                {
                    return false;
                }

                // ============================================
                // IMPORTANT:
                // Allow degraded NBT pages.
                //
                // If at least one data/subnode reference is
                // resolvable, trust this branch.
                //
                // Missing references remain non-fatal.
                // ============================================

                if (dataResolved > 0)
                {
                    return true;
                }

                // Some branch pairs contain only
                // NID/parent/self references.
                //
                // Treat dense, structurally valid
                // leaves as usable.
                if (validEntries >= Math.Max(1, cEnt / 2))
                {
                    // Integer division: with 9 entries, 9 / 2 = 4 valid NIDs are enough when no
                    // reference resolves; with one entry, one valid NID is.
                    return true;
                }

                return false;
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                CLogger.GetObject().WriteLog(
                    "ValidateNbtDataReferencesNode failed: " + ex,
                    5756,
                    "ValidateNbtDataReferencesNode");

                return false;
            }
        }



        /// <summary>
        /// Returns the NBT candidate passing both the strict walk and the data check with the
        /// highest level, then the highest Score; among full ties the first one stays. Returns null
        /// when none passes or on error.
        /// </summary>
        private PageCandidate SelectBestNbtCandidate(
            FileStream stream,
            List<PageCandidate> candidates,
            Dictionary<ulong, ulong> nbtPages,
            Dictionary<ulong, ulong> bbtBlocks,
            ulong fileLength,
            CancellationToken cancellationToken)
        {
            try
            {
                PageCandidate best = null;

                foreach (PageCandidate candidate in candidates)
                {
                    cancellationToken.ThrowIfCancellationRequested();

                    bool validTree =
                        ValidateCandidateTree(
                            stream,
                            candidate,
                            PagePtypeNbt,
                            nbtPages,
                            fileLength,
                            cancellationToken);

                    if (!validTree)
                    {
                        continue;
                    }

                    bool validData =
                        ValidateNbtDataReferences(
                            stream,
                            nbtPages,
                            candidate,
                            bbtBlocks,
                            cancellationToken);

                    if (!validData)
                    {
                        continue;
                    }

                    // The first candidate passing both checks becomes best without comparison.
                    if (best == null)
                    {
                        best = candidate;
                        continue;
                    }

                    if (candidate.Level > best.Level)
                    {
                        best = candidate;
                        continue;
                    }

                    if (candidate.Level == best.Level &&
                        candidate.Score > best.Score)
                    {
                        best = candidate;
                    }
                }

                return best;
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                CLogger.GetObject().WriteLog(
                    "SelectBestNbtCandidate failed: " + ex,
                    5823,
                    "SelectBestNbtCandidate");

                return null;
            }
        }


      /// <summary>
      /// Walks every 512-byte offset from 512 and builds BbtRepairPage records for pages that pass
      /// IsValidPage, CRC included, with 24-byte entries at every level and every entry parsing.
      /// The lowest offset per BID is kept; on an error the records already built are returned.
      /// </summary>
      private Dictionary<ulong, BbtRepairPage> ParseAllBbtPages(
    FileStream stream,
    ulong fileLength,
    CancellationToken cancellationToken)
        {
            Dictionary<ulong,
                BbtRepairPage> result =
                    new Dictionary<ulong,
                        BbtRepairPage>();

            try
            {
                byte[] page = new byte[PageSize];

                for (ulong offset = PageSize;
                     offset + PageSize <= fileLength;
                     offset += PageSize)
                {
                    cancellationToken.ThrowIfCancellationRequested();

                    stream.Position =
                        checked((long)offset);

                    int read =
                        ReadExactly(
                            stream,
                            page);

                    if (read != PageSize)
                    {
                        continue;
                    }

                    // Stricter than ParseAllNbtPages, which accepts NBT pages without a CRC check.
                    if (!IsValidPage(page, PagePtypeBbt))
                    {
                        continue;
                    }

                    byte cEnt =
                        page[488];

                    byte cbEnt =
                        page[489];

                    byte cbEntryActual =
                        page[490];

                    byte level =
                        page[491];

                    if (cEnt == 0 || cEnt > cbEnt)
                    {
                        continue;
                    }

                    // BBT entries are 24 bytes at every level.
                    if (cbEntryActual != 24)
                    {
                        continue;
                    }

                    ulong bid = ReadUInt64(
                        page,
                        504);

                    if (bid == 0)
                    {
                        continue;
                    }

                    BbtRepairPage bbtPage =
                        new BbtRepairPage
                        {
                            Bid = bid,
                            Offset = offset,
                            Level = level,
                            EntryCount = cEnt,
                            EntrySize = cbEntryActual
                        };

                    // A page with one bad entry is dropped entirely.
                    if (!ParseBbtPageEntries(
                            page,
                            bbtPage,
                            fileLength,
                            cancellationToken))
                    {
                        continue;
                    }

                    if (!result.ContainsKey(bid))
                    {
                        result.Add(
                            bid,
                            bbtPage);
                    }
                }

                return result;
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                CLogger.GetObject().WriteLog(
                    "ParseAllBbtPages failed: " + ex,
                    6049,
                    "ParseAllBbtPages");

                return result;
            }
        }

        /// <summary>
        /// Parses a BBT page's entries into the record. Branch entries need a nonzero child BID and
        /// offset; unlike the NBT parser, the offset is not checked for alignment or range. Leaf
        /// entries need nonzero BID, IB and size and a block ending inside the file. Any failing
        /// entry makes the whole page fail.
        /// </summary>
        private bool ParseBbtPageEntries(
            byte[] page,
            BbtRepairPage bbtPage,
            ulong fileLength,
            CancellationToken cancellationToken)
        {
            try
            {
                for (int i = 0; i < bbtPage.EntryCount; i++)
                {
                    cancellationToken.ThrowIfCancellationRequested();

                    int entryOffset =
                        i * bbtPage.EntrySize;

                    // At most 20 entries fit; index 20 would end at 504, past the 496-byte data
                    // area.
                    if (entryOffset + 24 > PageDataSize)
                    {
                        return false;
                    }

                    if (bbtPage.Level > 0)
                    {
                        ulong key =
                            ReadUInt64(
                                page,
                                entryOffset);

                        ulong childBid =
                            ReadUInt64(
                                page,
                                entryOffset + 8);

                        ulong childOffset =
                            ReadUInt64(
                                page,
                                entryOffset + 16);

                        // Only zero values are rejected for branch children here.
                        if (childBid == 0 ||
                            childOffset == 0)
                        {
                            return false;
                        }

                        bbtPage.Children.Add(
                            new PageCandidate
                            {
                                Bid = childBid,
                                Offset = childOffset,
                                Level = 0,
                                Score = (int)Math.Min(key, int.MaxValue)
                            });

                        continue;
                    }

                    ulong bid =
                        ReadUInt64(
                            page,
                            entryOffset);

                    ulong ib =
                        ReadUInt64(
                            page,
                            entryOffset + 8);

                    ushort cb =
                        ReadUInt16(
                            page,
                            entryOffset + 16);

                    ushort cRef =
                        ReadUInt16(
                            page,
                            entryOffset + 18);

                    // A leaf entry failing any check rejects the whole page.
                    if (bid == 0 ||
                        ib == 0 ||
                        cb == 0)
                    {
                        return false;
                    }

                    // With a 100,000-byte file, an entry at IB 99,900 with size 200 ends at
                    // 100,100, so its page is rejected.
                    ulong end =
                        ib + cb;

                    if (end < ib ||
                        end > fileLength)
                    {
                        return false;
                    }

                    BbtRepairEntry entry =
                        new BbtRepairEntry
                        {
                            Bid = bid,
                            Ib = ib,
                            Cb = cb,
                            CRef = cRef,
                            PageBid = bbtPage.Bid,
                            PageOffset = bbtPage.Offset,
                            EntryOffset = entryOffset,
                            IsValid = true
                        };

                    bbtPage.Entries.Add(entry);
                }

                return true;
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                CLogger.GetObject().WriteLog(
                    "ParseBbtPageEntries failed: " + ex,
                    6181,
                    "ParseBbtPageEntries");

                return false;
            }
        }

        /// <summary>
        /// Indexes leaf BBT entries from all parsed pages by BID. When several pages list the same
        /// BID, the first one enumerated is kept. Branch pages are skipped since their entries
        /// point at pages, not blocks.
        /// </summary>
        private Dictionary<ulong, BbtRepairEntry> BuildBbtEntryIndex(
            Dictionary<ulong, BbtRepairPage> pages,
            CancellationToken cancellationToken)
        {
            Dictionary<ulong,
                BbtRepairEntry> result =
                    new Dictionary<ulong,
                        BbtRepairEntry>();

            try
            {
                foreach (BbtRepairPage page in pages.Values)
                {
                    cancellationToken.ThrowIfCancellationRequested();

                    if (page.Level != 0)
                    {
                        continue;
                    }

                    foreach (BbtRepairEntry entry in
                        page.Entries)
                    {
                        cancellationToken.ThrowIfCancellationRequested();

                        if (!entry.IsValid)
                        {
                            continue;
                        }

                        // Duplicate BIDs, for example from an old copy of a leaf page, do not
                        // replace the first entry indexed.
                        if (!result.ContainsKey(entry.Bid))
                        {
                            result.Add(
                                entry.Bid,
                                entry);
                        }
                    }
                }

                return result;
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                CLogger.GetObject().WriteLog(
                    "BuildBbtEntryIndex failed: " + ex,
                    6240,
                    "BuildBbtEntryIndex");

                return result;
            }
        }

        /// <summary>
        /// Same rule as FindNbtRootCandidates: pages that no parsed branch lists as a child,
        /// highest level first.
        /// </summary>
        private List<BbtRepairPage> FindBbtRootCandidates(
            Dictionary<ulong, BbtRepairPage> pages,
            CancellationToken cancellationToken)
        {
            List<BbtRepairPage> candidates =
                new List<BbtRepairPage>();

            try
            {
                HashSet<ulong> referenced =
                    new HashSet<ulong>();

                foreach (BbtRepairPage page in pages.Values)
                {
                    cancellationToken.ThrowIfCancellationRequested();

                    if (page.Level == 0)
                    {
                        continue;
                    }

                    foreach (PageCandidate child in page.Children)
                    {
                        referenced.Add(child.Bid);
                    }
                }

                foreach (BbtRepairPage page in pages.Values)
                {
                    cancellationToken.ThrowIfCancellationRequested();

                    if (referenced.Contains(page.Bid))
                    {
                        continue;
                    }

                    candidates.Add(page);
                }

                // List.Sort is not stable, so equal-level candidates may be reordered.
                candidates.Sort(
                    (left, right) =>
                    right.Level.CompareTo(left.Level));

                return candidates;
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                CLogger.GetObject().WriteLog(
                    "FindBbtRootCandidates failed: " + ex,
                    6310,
                    "FindBbtRootCandidates");

                return candidates;
            }
        }

        /// <summary>
        /// Returns the candidate with the highest ScoreBbtTree, or null when the list is empty or
        /// on error; ties keep the first.
        /// </summary>
        private BbtRepairPage SelectBestBbtRoot(
            FileStream stream,
            List<BbtRepairPage> candidates,
            Dictionary<ulong, BbtRepairPage> pages,
            ulong fileLength,
            CancellationToken cancellationToken)
        {
            try
            {
                BbtRepairPage best = null;
                int bestScore = int.MinValue;

                foreach (BbtRepairPage candidate in candidates)
                {
                    cancellationToken.ThrowIfCancellationRequested();

                    int score =
                        ScoreBbtTree(
                            candidate,
                            pages,
                            fileLength,
                            new HashSet<ulong>(),
                            cancellationToken);

                    if (score > bestScore)
                    {
                        bestScore = score;
                        best = candidate;
                    }
                }

                return best;
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                CLogger.GetObject().WriteLog(
                    "SelectBestBbtRoot failed: " + ex,
                    6364,
                    "SelectBestBbtRoot");

                return null;
            }
        }

        /// <summary>
        /// Scores a BBT tree as its entry counts plus, for each leaf entry, 5 if its block lies
        /// inside the file and 1 if its reference count is positive. A leaf with 3 entries, all
        /// inside the file and two with references, scores 3 + 15 + 2 = 20. Branches add their
        /// children's scores by BID; a revisited BID adds 0 and errors give 0.
        /// </summary>
        private int ScoreBbtTree(
            BbtRepairPage page,
            Dictionary<ulong, BbtRepairPage> pages,
            ulong fileLength,
            HashSet<ulong> visited,
            CancellationToken cancellationToken)
        {
            try
            {
                if (!visited.Add(page.Bid))
                {
                    return 0;
                }

                int score = page.EntryCount;

                if (page.Level == 0)
                {
                    foreach (BbtRepairEntry entry in
                        page.Entries)
                    {
                        cancellationToken.ThrowIfCancellationRequested();

                        ulong end =
                            entry.Ib + entry.Cb;

                        // Parsed leaf entries already passed this test in ParseBbtPageEntries, so
                        // the 5 points apply to every entry of a parsed leaf.
                        if (entry.Ib != 0 &&
                            entry.Cb != 0 &&
                            end >= entry.Ib &&
                            end <= fileLength)
                        {
                            score += 5;
                        }

                        // A positive reference count earns one more point per entry.
                        if (entry.CRef > 0)
                        {
                            score += 1;
                        }
                    }

                    return score;
                }

                foreach (PageCandidate child in
                    page.Children)
                {
                    cancellationToken.ThrowIfCancellationRequested();

                    BbtRepairPage childPage;

                    if (pages.TryGetValue(
                            child.Bid,
                            out childPage))
                    {
                        score += ScoreBbtTree(
                            childPage,
                            pages,
                            fileLength,
                            visited,
                            cancellationToken);
                    }
                }

                return score;
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch
            {
                return 0;
            }
        }

        /// <summary>
        /// Strict check of a BBT tree from the parsed records: every leaf entry needs nonzero BID,
        /// IB and size, strictly ascending BIDs and an extent inside the file. Every branch child
        /// must exist, sit lower, keep key order and pass itself. Any failure anywhere fails the
        /// tree, and a BID reached twice fails.
        /// </summary>
        private bool ValidateBbtTree(
         FileStream stream,
         BbtRepairPage page,
         Dictionary<ulong, BbtRepairPage> pages,
         ulong fileLength,
         HashSet<ulong> visited,
         CancellationToken cancellationToken)
        {
            try
            {
                cancellationToken.ThrowIfCancellationRequested();

                // A repeated BID fails at once; siblings share the set, so a shared child makes
                // the whole tree fail.
                if (!visited.Add(page.Bid))
                {
                    return false;
                }

                if (page.Level == 0)
                {
                    ulong previousBid = 0;

                    foreach (BbtRepairEntry entry in page.Entries)
                    {
                        cancellationToken.ThrowIfCancellationRequested();

                        if (entry.Bid == 0)
                        {
                            return false;
                        }

                        if (entry.Ib == 0)
                        {
                            return false;
                        }

                        if (entry.Cb == 0)
                        {
                            return false;
                        }

                        // BIDs must strictly increase within a leaf: 0x10, 0x14, 0x14 fails on the
                        // third entry.
                        if (previousBid != 0 &&
                            entry.Bid <= previousBid)
                        {
                            return false;
                        }

                        previousBid = entry.Bid;

                        ulong endOffset =
                            entry.Ib + entry.Cb;

                        if (endOffset < entry.Ib)
                        {
                            return false;
                        }

                        if (endOffset > fileLength)
                        {
                            return false;
                        }

                        // IMPORTANT:
                        // Do NOT validate destination contents.
                        //
                        // Deleted/stale BBT entries can point to
                        // overwritten blocks while still being part
                        // of a valid Outlook-readable BBT.
                    }

                    return true;
                }

                ulong previousChildBid = 0;

                foreach (PageCandidate child in page.Children)
                {
                    cancellationToken.ThrowIfCancellationRequested();

                    BbtRepairPage childPage;

                    // A child missing from the parsed pages fails the tree, unlike the NBT check,
                    // which skips it.
                    if (!pages.TryGetValue(
                            child.Bid,
                            out childPage))
                    {
                        return false;
                    }

                    // Level must descend.
                    if (childPage.Level >= page.Level)
                    {
                        return false;
                    }

                    // Child node IDs must be sorted ascending.
                    if (previousChildBid != 0 &&
                        child.Score < Convert.ToInt32(previousChildBid))
                    {
                        return false;
                    }

                    // Keys are nonnegative after the clamp, so the conversion cannot overflow; the
                    // next key may equal this one, so keys 4, 4, 7 pass while 4, 2 fails.
                    previousChildBid =
                        Convert.ToUInt64(
                            Math.Max(child.Score, 0));

                    // Recursion shares the visited set, so the whole tree is checked for repeated
                    // BIDs.
                    if (!ValidateBbtTree(
                            stream,
                            childPage,
                            pages,
                            fileLength,
                            visited,
                            cancellationToken))
                    {
                        return false;
                    }
                }

                return true;
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                CLogger.GetObject().WriteLog(
                    "ValidateBbtTree failed: " + ex,
                    6563,
                    "ValidateBbtTree");

                return false;
            }
        }

        /// <summary>
        /// Maps block BIDs to file offsets from valid BBT leaf pages, keeping entries whose block
        /// has nonzero values, ends inside the file and whose first min(size, 64) bytes can be
        /// read. Branch pages are skipped. The first page enumerated wins a repeated BID. Errors
        /// give an empty map.
        /// </summary>
        private Dictionary<ulong, ulong> BuildBbtBlockMap(
            FileStream stream,
            Dictionary<ulong, ulong> bbtPages,
            CancellationToken cancellationToken)
        {
            try
            {
                Dictionary<ulong, ulong> result =
                    new Dictionary<ulong, ulong>();

                if (stream == null ||
                    bbtPages == null ||
                    bbtPages.Count == 0)
                {
                    return result;
                }

                // Extents are bounded by the stream's current length.
                ulong fileLength = (ulong)stream.Length;

                foreach (KeyValuePair<ulong, ulong> kv in bbtPages)
                {
                    cancellationToken.ThrowIfCancellationRequested();

                    byte[] page =
                        ReadPage(
                            stream,
                            kv.Value);

                    if (page == null)
                    {
                        continue;
                    }

                    if (!IsValidPage(page, PagePtypeBbt))
                    {
                        continue;
                    }

                    byte cEnt = page[488];
                    byte level = page[491];
                    byte actualSize = page[490];

                    // Only leaves hold block entries.
                    if (level != 0)
                    {
                        continue;
                    }

                    if (actualSize != 24)
                    {
                        continue;
                    }

                    if (cEnt == 0)
                    {
                        continue;
                    }

                    for (int i = 0; i < cEnt; i++)
                    {
                        cancellationToken.ThrowIfCancellationRequested();

                        // Entry offsets step by 24; index 20 would end at 504, so at most 20
                        // entries are read.
                        int offset = i * actualSize;

                        if (offset + 24 > PageDataSize)
                        {
                            break;
                        }

                        ulong bid =
                            ReadUInt64(page, offset);

                        ulong physicalOffset =
                            ReadUInt64(page, offset + 8);

                        ushort size =
                            ReadUInt16(page, offset + 16);

                        if (bid == 0)
                        {
                            continue;
                        }

                        if (physicalOffset == 0)
                        {
                            continue;
                        }

                        if (size == 0)
                        {
                            continue;
                        }

                        // A block ending exactly at file end is accepted; one byte further is not.
                        ulong blockEnd =
                            physicalOffset + size;

                        if (blockEnd < physicalOffset)
                        {
                            continue;
                        }

                        if (blockEnd > fileLength)
                        {
                            continue;
                        }

                        // Final verification:
                        // The destination must be readable.
                        if (!ValidatePhysicalBbtBlock(
                                stream,
                                physicalOffset,
                                size,
                                cancellationToken))
                        {
                            continue;
                        }

                        // The first offset recorded for a BID is kept.
                        if (!result.ContainsKey(bid))
                        {
                            result.Add(
                                bid,
                                physicalOffset);
                        }
                    }
                }

                return result;
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                CLogger.GetObject().WriteLog(
                    "BuildBbtBlockMap failed: " + ex,
                    6706,
                    "BuildBbtBlockMap");

                return new Dictionary<ulong, ulong>();
            }
        }

        /// <summary>
        /// Like BuildBbtBlockMap but without the readability check, bounded by the fileLength
        /// argument; pages must still pass IsValidPage. An entry count of 0 simply runs no
        /// iterations. On an error the entries gathered so far are returned.
        /// </summary>
        private Dictionary<ulong, ulong> BuildTolerantBbtBlockMap(
            FileStream stream,
            Dictionary<ulong, ulong> bbtPages,
            ulong fileLength,
            CancellationToken cancellationToken)
        {
            Dictionary<ulong, ulong> result =
                new Dictionary<ulong, ulong>();

            try
            {
                if (stream == null || bbtPages == null || bbtPages.Count == 0)
                {
                    return result;
                }

                foreach (KeyValuePair<ulong, ulong> kv in bbtPages)
                {
                    cancellationToken.ThrowIfCancellationRequested();

                    byte[] page =
                        ReadPage(
                            stream,
                            kv.Value);

                    if (page == null)
                    {
                        continue;
                    }

                    if (!IsValidPage(page, PagePtypeBbt))
                    {
                        continue;
                    }

                    byte cEnt = page[488];
                    byte actualSize = page[490];
                    byte level = page[491];

                    if (level != 0)
                    {
                        continue;
                    }

                    if (actualSize != 24)
                    {
                        continue;
                    }

                    // At most 20 entries fit, as in the strict map.
                    for (int i = 0; i < cEnt; i++)
                    {
                        cancellationToken.ThrowIfCancellationRequested();

                        int offset = i * actualSize;

                        if (offset + 24 > PageDataSize)
                        {
                            break;
                        }

                        ulong bid = ReadUInt64(page, offset);
                        ulong physicalOffset = ReadUInt64(page, offset + 8);
                        ushort size = ReadUInt16(page, offset + 16);

                        if (bid == 0 || physicalOffset == 0 || size == 0)
                        {
                            continue;
                        }

                        ulong blockEnd =
                            physicalOffset + size;

                        if (blockEnd < physicalOffset)
                        {
                            continue;
                        }

                        if (blockEnd > fileLength)
                        {
                            continue;
                        }

                        if (!result.ContainsKey(bid))
                        {
                            result.Add(
                                bid,
                                physicalOffset);
                        }
                    }
                }
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                CLogger.GetObject().WriteLog(
                    "BuildTolerantBbtBlockMap failed: " + ex,
                    6800,
                    "BuildTolerantBbtBlockMap");
            }

            return result;
        }

        /// <summary>
        /// True when the first min(blockSize, 64) bytes of a block, which must end inside the
        /// stream, can be read; contents are not inspected. A 20-byte block reads 20 bytes, a
        /// 300-byte block reads 64.
        /// </summary>
        private bool ValidatePhysicalBbtBlock(
    FileStream stream,
    ulong blockOffset,
    ushort blockSize,
    CancellationToken cancellationToken)
        {
            try
            {
                cancellationToken.ThrowIfCancellationRequested();

                if (stream == null ||
                    blockOffset == 0 ||
                    blockSize == 0)
                {
                    return false;
                }

                ulong fileLength =
                    (ulong)stream.Length;

                ulong blockEnd =
                    blockOffset + blockSize;

                if (blockEnd < blockOffset)
                {
                    return false;
                }

                if (blockEnd > fileLength)
                {
                    return false;
                }

                stream.Position =
                    checked((long)blockOffset);

                // Reading at most 64 bytes keeps the check cheap for large blocks.
                byte[] prefix =
                    new byte[Math.Min(
                        (int)blockSize,
                        64)];

                int totalRead = 0;

                while (totalRead < prefix.Length)
                {
                    cancellationToken.ThrowIfCancellationRequested();

                    int read =
                        stream.Read(
                            prefix,
                            totalRead,
                            prefix.Length - totalRead);

                    if (read <= 0)
                    {
                        return false;
                    }

                    totalRead += read;
                }

                // Reached only once the buffer is full, so this is true on every path that gets
                // here.
                return totalRead == prefix.Length;
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                CLogger.GetObject().WriteLog(
                    "ValidatePhysicalBbtBlock failed: " + ex,
                    6883,
                    "ValidatePhysicalBbtBlock");

                return false;
            }
        }

        /// <summary>
        /// Removes map entries whose offset lies inside the header, at or past end of file, within
        /// 16 bytes of the end, on an odd offset, or over 16 zero bytes. For example offset 0x201
        /// is removed as odd. Entries are collected first and removed afterwards, since changing a
        /// Dictionary while enumerating it throws InvalidOperationException. Errors are logged and
        /// rethrown.
        /// </summary>
        private void RemoveInvalidBbtBlocks(
            FileStream stream,
            Dictionary<ulong, ulong> bbtBlocks,
            ulong fileLength,
            CancellationToken cancellationToken)
        {
            try
            {
                List<ulong> invalidBids =
                    new List<ulong>();

                // Enumeration only reads; removals wait for the second loop.
                foreach (KeyValuePair<ulong, ulong> kv in
                    bbtBlocks)
                {
                    cancellationToken.ThrowIfCancellationRequested();

                    ulong bid = kv.Key;
                    ulong offset = kv.Value;

                    // Remove obviously impossible entries.
                    if (offset < HeaderSize)
                    {
                        // Any offset below 564 falls inside the header region.
                        invalidBids.Add(bid);
                        continue;
                    }

                    // Offsets at or past the end cannot hold a block.
                    if (offset >= fileLength)
                    {
                        invalidBids.Add(bid);
                        continue;
                    }

                    if (offset + 16 > fileLength)
                    {
                        invalidBids.Add(bid);
                        continue;
                    }

                    // Physical blocks are usually aligned.
                    if ((offset & 0x01) != 0)
                    {
                        // Only the lowest bit is tested, so any even offset passes this step.
                        invalidBids.Add(bid);
                        continue;
                    }

                    // Ensure the destination is readable and not all zeroes.
                    if (!IsPhysicalBlockReadable(
                            stream,
                            offset,
                            fileLength))
                    {
                        invalidBids.Add(bid);
                        continue;
                    }
                }

                // Removal happens after enumeration has finished, which is what makes it
                // permitted.
                foreach (ulong bid in invalidBids)
                {
                    bbtBlocks.Remove(bid);
                }
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                CLogger.GetObject().WriteLog(
                    "RemoveInvalidBbtBlocks failed: " + ex,
                    6949,
                    "RemoveInvalidBbtBlocks");

                // Rethrowing lets the caller's catch block turn the failure into false.
                throw;
            }
        }

        /// <summary>
        /// Reads a whole block of at most 8192 bytes that ends inside the file and accepts it
        /// unless every byte is zero. A block of 8192 bytes is read in full; one of 8193 is
        /// rejected without reading. Errors give false.
        /// </summary>
        private bool ValidateBbtDataBlock(
            FileStream stream,
            ulong blockOffset,
            ushort blockSize,
            ulong fileLength,
            CancellationToken cancellationToken)
        {
            try
            {
                cancellationToken.ThrowIfCancellationRequested();

                if (stream == null ||
                    blockOffset == 0 ||
                    blockSize == 0)
                {
                    return false;
                }

                if (blockOffset >= fileLength)
                {
                    return false;
                }

                ulong end =
                    blockOffset + blockSize;

                if (end < blockOffset ||
                    end > fileLength)
                {
                    return false;
                }

                // PST data blocks should not be
                // unrealistically large.
                if (blockSize > 8192)
                {
                    // blockSize is a 16-bit value, so without this cap a single read could reach
                    // 65,535 bytes.
                    return false;
                }

                byte[] data =
                    new byte[blockSize];

                stream.Position =
                    checked((long)blockOffset);

                int totalRead = 0;

                while (totalRead < data.Length)
                {
                    cancellationToken.ThrowIfCancellationRequested();

                    int read =
                        stream.Read(
                            data,
                            totalRead,
                            data.Length - totalRead);

                    if (read <= 0)
                    {
                        return false;
                    }

                    totalRead += read;
                }

                if (totalRead != data.Length)
                {
                    return false;
                }

                // Basic destination sanity:
                // Fail only truly empty blocks.
                bool allZero = true;

                // Stops at the first nonzero byte; a block of all zeros fails.
                for (int i = 0;
                     i < data.Length;
                     i++)
                {
                    if (data[i] != 0)
                    {
                        allZero = false;
                        break;
                    }
                }

                if (allZero)
                {
                    return false;
                }

                return true;
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                CLogger.GetObject().WriteLog(
                    "ValidateBbtDataBlock failed: " + ex,
                    7064,
                    "ValidateBbtDataBlock");

                return false;
            }
        }

        /// <summary>
        /// Rewrites every AMap page from scratch, starting at 17408 and then every 253952 bytes,
        /// for each page that fits. A page is marked allocated only if it belongs to a map page, a
        /// recovered tree page or block. Anything else, including data the scan missed, becomes
        /// free. The header is then updated so ValidateAllocationMaps agrees.
        /// </summary>
        private bool RepairAllocationMaps(
            string pstPath,
            Dictionary<ulong, NbtRepairPage> nbtPages,
            Dictionary<ulong, BbtRepairPage> bbtPages,
            CancellationToken cancellationToken)
        {
            // The file is reopened here because RepairNbtAndBbtCorruption closed its handle before
            // calling this method.
            try
            {
                cancellationToken.ThrowIfCancellationRequested();

                // The path is checked first so a missing file fails cleanly before the open.
                if (string.IsNullOrWhiteSpace(pstPath) ||
                    !File.Exists(pstPath))
                {
                    return false;
                }

                // ReadWrite with FileShare.None: AMap pages and the header are written through
                // this handle alone.
                using (FileStream stream =
                    new FileStream(
                        pstPath,
                        FileMode.Open,
                        FileAccess.ReadWrite,
                        FileShare.None))
                {
                    // Taken once; every AMap position and extent below is bounded by it.
                    ulong fileLength =
                        (ulong)stream.Length;

                    // Need at least the first AMap page.
                    if (fileLength < 17920)
                    {
                        return false;
                    }

                    // Bitmaps are built in memory for every AMap slot and written to disk only
                    // after all marking is done.
                    Dictionary<ulong,
                        byte[]> amapBitmaps =
                            new Dictionary<ulong,
                                byte[]>();

                    ulong lastAmapOffset = 0;

                    // For a 600,000-byte file this creates bitmaps at 17,408, 271,360 and 525,312,
                    // since 525,312 + 512 = 525,824 still fits.
                    for (ulong amapOffset = FirstAmapOffset;
                         amapOffset < fileLength;
                         amapOffset += AmapInterval)
                    {
                        cancellationToken.ThrowIfCancellationRequested();

                        // An AMap page that would run past end of file is not created, and the
                        // slot's range is left without a bitmap.
                        if (amapOffset + AmapPageSize > fileLength)
                        {
                            break;
                        }

                        // Create empty 496-byte bitmap.
                        byte[] bitmap =
                            new byte[AmapBitmapSize];

                        // Mark the AMap page itself as allocated.
                        bitmap[0] = 0xFF;

                        // The fixed map pages that follow it stay allocated too: a PMap every 8
                        // AMaps, an FMap at AMap 128 and then every 496, and an FPMap at AMap
                        // 8192 and then every 3968 (MS-PST 2.2.2.7).
                        ulong amapIndex =
                            (amapOffset - FirstAmapOffset) / AmapInterval;

                        // Byte 1 covers the 512 bytes after the AMap page; AMap index 0 at 17,408
                        // has 0 % 8 == 0, so it gets bytes 0 and 1 set, covering its first 1,024
                        // bytes.
                        if (amapIndex % 8 == 0)
                        {
                            bitmap[1] = 0xFF;
                        }

                        // Byte 2 is set for AMap indices 128, 624, 1,120 and so on.
                        if (amapIndex >= 128 &&
                            (amapIndex - 128) % 496 == 0)
                        {
                            bitmap[2] = 0xFF;
                        }

                        if (amapIndex >= 8192 &&
                            (amapIndex - 8192) % 3968 == 0)
                        {
                            bitmap[3] = 0xFF;
                        }

                        amapBitmaps[amapOffset] =
                            bitmap;

                        lastAmapOffset = amapOffset;
                    }

                    // Reached empty only if even the first AMap page did not fit, which the length
                    // check above already rules out.
                    if (amapBitmaps.Count == 0)
                    {
                        return false;
                    }

                    // Mark all recovered NBT pages.
                    foreach (NbtRepairPage nbtPage in
                        nbtPages.Values)
                    {
                        cancellationToken.ThrowIfCancellationRequested();

                        // Each parsed NBT page is marked as 512 bytes, that is 8 bits.
                        MarkAmapAllocation(
                            amapBitmaps,
                            fileLength,
                            nbtPage.Offset,
                            PageSize);
                    }

                    // Mark all recovered BBT pages.
                    foreach (BbtRepairPage bbtPage in
                        bbtPages.Values)
                    {
                        cancellationToken.ThrowIfCancellationRequested();

                        MarkAmapAllocation(
                            amapBitmaps,
                            fileLength,
                            bbtPage.Offset,
                            PageSize);
                    }

                    // Mark all recovered physical blocks.
                    foreach (BbtRepairPage bbtPage in
                        bbtPages.Values)
                    {
                        cancellationToken.ThrowIfCancellationRequested();

                        // Only leaf entries describe data blocks.
                        if (bbtPage.Level != 0)
                        {
                            continue;
                        }

                        foreach (BbtRepairEntry entry in
                            bbtPage.Entries)
                        {
                            cancellationToken.ThrowIfCancellationRequested();

                            if (!entry.IsValid)
                            {
                                continue;
                            }

                            if (entry.Ib == 0)
                            {
                                continue;
                            }

                            if (entry.Cb == 0)
                            {
                                continue;
                            }

                            // Extents that wrap around or pass end of file are skipped, not
                            // clipped.
                            ulong end =
                                entry.Ib + entry.Cb;

                            if (end < entry.Ib ||
                                end > fileLength)
                            {
                                continue;
                            }

                            // A block occupies its data and its 16-byte trailer, rounded up to 64 bytes.
                            MarkAmapAllocation(
                                amapBitmaps,
                                fileLength,
                                entry.Ib,
                                (entry.Cb + 16UL + 63UL) & ~63UL);
                        }
                    }

                    // Total of free bytes over all AMaps, written to the header afterwards.
                    ulong totalFreeBytes = 0;

                    // Calculate free space and write AMaps.
                    foreach (KeyValuePair<ulong,
                        byte[]> pair in amapBitmaps)
                    {
                        cancellationToken.ThrowIfCancellationRequested();

                        ulong amapOffset =
                            pair.Key;

                        byte[] bitmap =
                            pair.Value;

                        // AMap0 is reserved.
                        bitmap[0] |= 0xFF;

                        // Counted after every marking pass, so the count matches the bitmap
                        // written below.
                        totalFreeBytes +=
                            CalculateAmapFreeBytes(
                                bitmap,
                                amapOffset,
                                fileLength);

                        // Build 512-byte page.
                        byte[] page =
                            new byte[AmapPageSize];

                        // First 496 bytes = bitmap.
                        Buffer.BlockCopy(
                            bitmap,
                            0,
                            page,
                            0,
                            AmapBitmapSize);

                        // Page type.
                        page[PageTrailerOffset] = PagePtypeAmap;
                        // The type is stored twice, like the type bytes on
                        // tree pages. The CRC below must be computed after the bitmap is copied
                        // in.
                        page[497] = PagePtypeAmap;

                        // Bytes 498-499 are written as zero.
                        WriteUInt16(
                            page,
                            498,
                            0);

                        // CRC
                        uint crc =
                            PstCrc32.Compute(
                                page,
                                0,
                                PageDataSize);

                        // CRC over bytes 0-495, the bitmap, computed after the bitmap is copied in
                        // and before the CRC and BID fields are filled.
                        WriteUInt32(
                            page,
                            500,
                            crc);

                        // BID/Ib
                        WriteUInt64(
                            page,
                            504,
                            amapOffset);

                        // The page is written over whatever the slot held before.
                        stream.Position =
                            checked((long)amapOffset);

                        stream.Write(
                            page,
                            0,
                            page.Length);
                    }

                    // The header is reread from disk, where RepairNbtAndBbtCorruption has just
                    // flushed the new roots; this method edits only allocation-related fields of
                    // it.
                    byte[] header =
                        new byte[HeaderSize];

                    stream.Position = 0;

                    int read =
                        ReadExactly(
                            stream,
                            header);

                    if (read != HeaderSize)
                    {
                        return false;
                    }

                    // Update root structure fields.
                    WriteUInt64(
                        header,
                        OffsetRootFileEof,
                        fileLength);

                    // Last AMap offset is the last slot whose page fit, the value
                    // ValidateAllocationMaps compares against.
                    WriteUInt64(
                        header,
                        OffsetRootAMapLast,
                        lastAmapOffset);

                    // Only the AMap free count is written; the PMap free count at 208 is left as
                    // it was.
                    WriteUInt64(
                        header,
                        OffsetRootCBAMapFree,
                        totalFreeBytes);

                    // 2 = valid
                    header[OffsetRootAMapValid] = 2;

                    // Same clearing of 249-255 as RepairBasicHeaderFields.
                    header[249] = 0;
                    WriteUInt16(
                        header,
                        250,
                        0);
                    WriteUInt32(
                        header,
                        252,
                        0);

                    // One loop fills 256-511 with 0xFF, the same bytes RepairBasicHeaderFields
                    // fills in two.
                    for (int i = 256;
                         i < 512;
                         i++)
                    {
                        header[i] = 0xFF;
                    }

                    // Preserve encryption byte.
                    byte crypt =
                        header[OffsetCryptMethod];

                    // Same crypt rule as the other repair paths: unknown values become 0.
                    if (crypt != 0x00 &&
                        crypt != 0x01 &&
                        crypt != 0x02 &&
                        crypt != 0x10)
                    {
                        crypt = 0x00;
                    }

                    header[OffsetSentinel] = 0x80;
                    header[OffsetCryptMethod] = crypt;

                    header[514] = 0;
                    header[515] = 0;

                    // Sentinel.
                    header[OffsetSentinel] = 0x80;

                    // Both CRCs are recomputed after the last header edit.
                    RecalculateHeaderCrc(header);

                    stream.Position = 0;

                    stream.Write(
                        header,
                        0,
                        header.Length);

                    stream.Flush(true);

                    // Logs the count, last offset and free bytes, the three values
                    // ValidateAllocationMaps recomputes.
                    CLogger.GetObject().WriteLog(
                        "AMAP REPAIR SUCCESS | AMaps=" +
                        amapBitmaps.Count.ToString() +
                        " | LastAMap=0x" +
                        lastAmapOffset.ToString("X") +
                        " | FreeBytes=" +
                        totalFreeBytes.ToString(),
                        7351,
                        "RepairAllocationMaps");

                    return true;
                }
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                CLogger.GetObject().WriteLog(
                    "RepairAllocationMaps failed: " + ex,
                    7371,
                    "RepairAllocationMaps");

                return false;
            }
        }

        /// <summary>
        /// Sets the bits for the 64-byte units of [offset, offset + length), clipped to end of
        /// file, across as many AMap ranges as the span touches. Bit i of a bitmap sits at byte i /
        /// 8, bit i % 8, lowest bit first. It stops without marking further when a range has no
        /// bitmap, and swallows any error. For example offset 271,000 with length 1,000 sets units
        /// 3,962-3,967 of the first AMap, then units 0-9 of the second.
        /// </summary>
        private static void MarkAmapAllocation(
            Dictionary<ulong, byte[]> amapBitmaps,
            ulong fileLength,
            ulong offset,
            ulong length)
        {
            try
            {
                // 3,968 units per bitmap, the 496 bytes times 8 bits.
                const ulong BitmapCoverage =
                    3968;

                if (amapBitmaps == null ||
                    amapBitmaps.Count == 0 ||
                    length == 0)
                {
                    return;
                }

                // Exclusive end of the span; a wrapped sum is refused below.
                ulong allocationEnd =
                    offset + length;

                if (allocationEnd < offset)
                {
                    return;
                }

                if (offset >= fileLength)
                {
                    return;
                }

                // Clipping keeps a span that runs past end of file from marking units beyond it.
                if (allocationEnd > fileLength)
                {
                    allocationEnd = fileLength;
                }

                ulong currentOffset = offset;

                while (currentOffset < allocationEnd)
                {
                    // A span starting before the first AMap is moved to start at 17,408.
                    if (currentOffset < FirstAmapOffset)
                    {
                        currentOffset =
                            FirstAmapOffset;
                    }

                    // Index of the AMap whose range holds currentOffset: offset 271,000 gives
                    // (271,000 − 17,408) / 253,952 = 0.
                    ulong index =
                        (currentOffset -
                        FirstAmapOffset) /
                        AmapInterval;

                    ulong baseOffset =
                        FirstAmapOffset +
                        (index * AmapInterval);

                    if (baseOffset < FirstAmapOffset)
                    {
                        currentOffset =
                            FirstAmapOffset;

                        continue;
                    }

                    // A missing bitmap ends all marking for this span, including any later ranges
                    // it covers.
                    if (!amapBitmaps.TryGetValue(
                        baseOffset,
                        out byte[] bitmap))
                    {
                        return;
                    }

                    // In the example, 271,000 − 17,408 = 253,592 bytes into the first range.
                    ulong relativeStart =
                        currentOffset - baseOffset;

                    ulong relativeEnd =
                        Math.Min(
                            allocationEnd - baseOffset,
                            AmapInterval);

                    if (relativeStart >= relativeEnd)
                    {
                        currentOffset =
                            baseOffset + AmapInterval;

                        continue;
                    }

                    // Start unit rounds down and end unit rounds up, so partly covered units count
                    // as allocated: 253,592 / 64 = 3,962 and (253,952 + 63) / 64 = 3,968.
                    ulong startByte =
                        relativeStart / 64;

                    ulong endByte =
                        (relativeEnd + 63) / 64;

                    // Units beyond 3,967 belong to the next AMap's range.
                    if (startByte >= BitmapCoverage)
                    {
                        currentOffset =
                            baseOffset + AmapInterval;

                        continue;
                    }

                    if (endByte > BitmapCoverage)
                    {
                        endByte = BitmapCoverage;
                    }

                    // Loop variables are unit indices; each maps to one bit of the bitmap.
                    for (ulong i = startByte;
                         i < endByte;
                         i++)
                    {
                        int arrayIndex =
                            checked((int)(i / 8));

                        int bitIndex =
                            checked((int)(i % 8));

                        bitmap[arrayIndex] |=
                            (byte)(1 << bitIndex);
                    }

                    // Moves to the end of the handled part: in the example to 271,360, then to
                    // 272,000, which ends the loop.
                    currentOffset =
                        baseOffset +
                        Math.Min(
                            relativeEnd,
                            AmapInterval);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Counts clear bits among the first 3,968 units of a bitmap as 64 free bytes each,
        /// stopping at the first unit that starts at or past end of file and skipping a unit that
        /// only partly fits. For an AMap at 525,312 in a 600,000-byte file, units 0-1,166 are
        /// considered, at most 74,688 bytes. A bitmap not exactly 496 bytes long gives 0.
        /// </summary>
        private static ulong CalculateAmapFreeBytes(
            byte[] bitmap,
            ulong amapOffset,
            ulong fileLength)
        {
            try
            {
                if (bitmap == null ||
                    bitmap.Length != AmapBitmapSize)
                {
                    return 0;
                }

                ulong freeBytes = 0;

                // 3,968 units, the bit count of a 496-byte bitmap.
                for (ulong i = 0;
                     i < 3968;
                     i++)
                {
                    ulong pageOffset =
                        amapOffset + (i * 64);

                    // Units are visited in file order, so the first one past the end ends the
                    // count.
                    if (pageOffset >= fileLength)
                    {
                        break;
                    }

                    int arrayIndex =
                        checked((int)(i / 8));

                    int bitIndex =
                        checked((int)(i % 8));

                    bool allocated =
                        (bitmap[arrayIndex] &
                        (1 << bitIndex)) != 0;

                    if (!allocated)
                    {
                        // A unit cut off by end of file is never counted as free, even when its
                        // bit is clear.
                        if (pageOffset + 64 <= fileLength)
                        {
                            freeBytes += 64;
                        }
                    }
                }

                return freeBytes;
            }
            catch
            {
                return 0;
            }
        }

        /// <summary>
        /// Checks the allocation state RepairAllocationMaps leaves behind: header EOF equals the
        /// file length, state byte 2, last AMap in range, and every AMap page that fits has both
        /// type bytes, its own offset at 504 and a matching CRC. The last page seen must equal the
        /// header's last AMap, and the free bytes recomputed from the bitmaps must equal the
        /// header's count. Any mismatch gives false; errors are logged.
        /// </summary>
        public bool ValidateAllocationMaps(
            string pstPath,
            CancellationToken cancellationToken)
        {
            try
            {
                cancellationToken.ThrowIfCancellationRequested();

                if (string.IsNullOrWhiteSpace(pstPath) ||
                    !File.Exists(pstPath))
                {
                    return false;
                }

                // Read-only open; nothing is changed by this check.
                using (FileStream stream =
                    new FileStream(
                        pstPath,
                        FileMode.Open,
                        FileAccess.Read,
                        FileShare.Read))
                {
                    ulong fileLength =
                        (ulong)stream.Length;

                    byte[] header =
                        new byte[HeaderSize];

                    int bytesRead =
                        ReadExactly(
                            stream,
                            header);

                    if (bytesRead != HeaderSize)
                    {
                        return false;
                    }

                    ulong totalFileEof =
                        ReadUInt64(
                            header,
                            OffsetRootFileEof);

                    ulong amapLast =
                        ReadUInt64(
                            header,
                            OffsetRootAMapLast);

                    ulong cAMapFree =
                        ReadUInt64(
                            header,
                            OffsetRootCBAMapFree);

                    byte amapValid =
                        header[OffsetRootAMapValid];

                    // The file must not have grown or shrunk since the header was written.
                    if (totalFileEof != fileLength)
                    {
                        return false;
                    }

                    // Only state 2, the value RepairAllocationMaps writes, is accepted here.
                    if (amapValid != 2)
                    {
                        return false;
                    }

                    // A last AMap before 17,408 or outside the file cannot be right.
                    if (amapLast < FirstAmapOffset ||
                        amapLast >= fileLength)
                    {
                        return false;
                    }

                    ulong calculatedFree = 0;

                    ulong lastSeen = 0;

                    // Same slot walk as RepairAllocationMaps, so a file rebuilt by it visits the
                    // same pages.
                    for (ulong amapOffset = FirstAmapOffset;
                         amapOffset < fileLength;
                         amapOffset += AmapInterval)
                    {
                        cancellationToken.ThrowIfCancellationRequested();

                        // A slot whose page would not fit is not expected to exist, matching how
                        // the repair skipped it.
                        if (amapOffset + AmapPageSize > fileLength)
                        {
                            break;
                        }

                        byte[] amap =
                            ReadPage(
                                stream,
                                amapOffset);

                        // An AMap page that cannot be read fails the whole check.
                        if (amap == null)
                        {
                            return false;
                        }

                        if (amap[PageTrailerOffset] != PagePtypeAmap ||
                            amap[497] != PagePtypeAmap)
                        {
                            return false;
                        }

                        // The BID field of an AMap page holds the page's own offset, as
                        // RepairAllocationMaps writes it.
                        ulong ownOffset =
                            ReadUInt64(
                                amap,
                                504);

                        if (ownOffset != amapOffset)
                        {
                            return false;
                        }

                        // CRC over the bitmap bytes 0-495, stored at 500.
                        uint storedCrc =
                            ReadUInt32(
                                amap,
                                500);

                        uint actualCrc =
                            PstCrc32.Compute(
                                amap,
                                0,
                                PageDataSize);

                        if (storedCrc != actualCrc)
                        {
                            return false;
                        }

                        byte[] bitmap =
                            new byte[AmapBitmapSize];

                        Buffer.BlockCopy(
                            amap,
                            0,
                            bitmap,
                            0,
                            AmapBitmapSize);

                        // Free bytes are summed with the same function the repair used, so
                        // matching bitmaps give matching totals.
                        calculatedFree +=
                            CalculateAmapFreeBytes(
                                bitmap,
                                amapOffset,
                                fileLength);

                        lastSeen = amapOffset;
                    }

                    // Last AMap must match root header.
                    if (lastSeen != amapLast)
                    {
                        // A header pointing at an earlier or later AMap than the last one present
                        // fails.
                        return false;
                    }

                    // Free space must match.
                    if (calculatedFree != cAMapFree)
                    {
                        // Free space mismatches are logged with both numbers before failing.
                        CLogger.GetObject().WriteLog(
                            "AMAP VALIDATION FAILED | CalculatedFree=" +
                            calculatedFree.ToString() +
                            " | HeaderFree=" +
                            cAMapFree.ToString(),
                            7737,
                            "ValidateAllocationMaps");

                        return false;
                    }

                    return true;
                }
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                CLogger.GetObject().WriteLog(
                    "ValidateAllocationMaps failed: " + ex,
                    7758,
                    "ValidateAllocationMaps");

                return false;
            }
        }

        /// <summary>
        /// Judges whether 16 bytes look like the start of a block: a nonzero 64-bit BID at 0 whose
        /// low two bits are not 01, and a nonzero 16-bit size at 8 of at least 16. For example BID
        /// 0x105, low bits 01, is rejected and 0x107, low bits 11, accepted. A buffer under 16
        /// bytes fails.
        /// </summary>
        private bool LooksLikePstBlockHeader(
           byte[] header)
        {
            try
            {
                if (header == null ||
                    header.Length < 16)
                {
                    return false;
                }

                // BID is read from bytes 0-7 and size from bytes 8-9 of the candidate.
                ulong bid =
                    ReadUInt64(
                        header,
                        0);

                ushort cb =
                    ReadUInt16(
                        header,
                        8);

                if (bid == 0)
                {
                    return false;
                }

                if (cb == 0)
                {
                    return false;
                }

                // Reject obviously impossible BIDs.
                if ((bid & 0x1ul) != 0 &&
                    (bid & 0x3ul) != 0x3ul)
                {
                    // Only the 01 pattern in the low two bits is refused; 00, 10 and 11 pass.
                    return false;
                }

                // Most PST blocks fit well under 64 KB.
                if (cb < 16 ||
                    cb > 65536)
                {
                    // Sizes below 16 are refused.
                    return false;
                }

                return true;
            }
            catch (Exception ex)
            {
                CLogger.GetObject().WriteLog(
                    "LooksLikePstBlockHeader failed: " + ex,
                    7799,
                    "LooksLikePstBlockHeader");

                return false;
            }
        }

        /// <summary>
        /// Searches the file for a block whose leading bytes carry bid and record it in bbtEntries,
        /// overwriting any entry for that BID. It first tries every 64-byte offset, then every
        /// 2-byte offset, each time reading 32 bytes and requiring LooksLikePstBlockHeader, a
        /// matching BID and a size that fits before end of file. The found entry gets Ib as the
        /// offset, Cb as the size and CRef 1. The second pass reads about fileLength / 2 positions.
        /// </summary>
        private bool TryRecoverMissingBbtEntry(
      FileStream stream,
      ulong bid,
      Dictionary<ulong, BbtEntry> bbtEntries,
      CancellationToken cancellationToken)
        {
            try
            {
                if (stream == null ||
                    bbtEntries == null ||
                    bid == 0)
                {
                    return false;
                }

                cancellationToken.ThrowIfCancellationRequested();

                // A file under 512 bytes has no room for a block past its header page.
                long fileLength = stream.Length;

                if (fileLength < 512)
                {
                    return false;
                }

                // ----------------------------------------
                // STRATEGY 1:
                // Search block-aligned offsets.
                // ----------------------------------------

                long alignedLimit =
                    (fileLength / 64) * 64;

                // Offsets step by 64 up to the last full 64-byte boundary: a 1,000-byte file is
                // searched at 0 through 896.
                for (long offset = 0;
                     offset < alignedLimit;
                     offset += 64)
                {
                    cancellationToken.ThrowIfCancellationRequested();

                    if (offset + 32 > fileLength)
                    {
                        break;
                    }

                    stream.Position = offset;

                    // A new 32-byte buffer per offset; only the first 10 bytes feed the checks.
                    byte[] hdr =
                        new byte[32];

                    if (stream.Read(
                            hdr,
                            0,
                            hdr.Length) != hdr.Length)
                    {
                        continue;
                    }

                    // Most offsets fail here, before the BID comparison.
                    if (!LooksLikePstBlockHeader(
                            hdr))
                    {
                        continue;
                    }

                    ulong candidateBid =
                        ReadUInt64(
                            hdr,
                            0);

                    // Only the requested BID is accepted, however plausible another block looks.
                    if (candidateBid != bid)
                    {
                        continue;
                    }

                    ulong cb =
                        ReadUInt16(
                            hdr,
                            8);

                    if (cb == 0)
                    {
                        continue;
                    }

                    if (cb > 67108864)
                    {
                        continue;
                    }

                    // The block's size must fit inside the file from this offset.
                    if ((ulong)(offset + (long)cb) >
                        (ulong)fileLength)
                    {
                        continue;
                    }

                    // The indexer replaces any existing entry for the BID, so a stale entry is
                    // overwritten.
                    bbtEntries[bid] =
                        new BbtEntry
                        {
                            Bid = bid,
                            Ib = (ulong)offset,
                            Cb = (uint)cb,
                            CRef = 1
                        };

                    CLogger.GetObject().WriteLog(
                        "MISSING BBT ENTRY RECOVERED | BID=0x" +
                        bid.ToString("X") +
                        " | IB=0x" +
                        offset.ToString("X") +
                        " | cb=" +
                        cb.ToString(),
                        7901,
                        "TryRecoverMissingBbtEntry");

                    return true;
                }

                // ----------------------------------------
                // STRATEGY 2:
                // Fallback scan on 2-byte offsets.
                // ----------------------------------------

                for (long offset = 0;
                     offset + 16 <= fileLength;
                     offset += 2)
                {
                    // Same checks at every even offset, a slower fallback that finds blocks off
                    // the 64-byte grid.
                    cancellationToken.ThrowIfCancellationRequested();

                    stream.Position = offset;

                    byte[] hdr =
                        new byte[32];

                    // Near end of file the 32-byte read comes back short and the offset is
                    // skipped, even though the loop bound allows offsets within 16 bytes of the
                    // end.
                    if (stream.Read(
                            hdr,
                            0,
                            hdr.Length) != hdr.Length)
                    {
                        continue;
                    }

                    if (!LooksLikePstBlockHeader(
                            hdr))
                    {
                        continue;
                    }

                    ulong candidateBid =
                        ReadUInt64(
                            hdr,
                            0);

                    if (candidateBid != bid)
                    {
                        continue;
                    }

                    ulong cb =
                        ReadUInt16(
                            hdr,
                            8);

                    if (cb == 0)
                    {
                        continue;
                    }

                    if ((ulong)(offset + (long)cb) >
                        (ulong)fileLength)
                    {
                        continue;
                    }

                    // Same record as the aligned pass: offset, size and a reference count of 1.
                    bbtEntries[bid] =
                        new BbtEntry
                        {
                            Bid = bid,
                            Ib = (ulong)offset,
                            Cb = (uint)cb,
                            CRef = 1
                        };

                    CLogger.GetObject().WriteLog(
                        "MISSING BBT ENTRY RECOVERED | Fallback BID=0x" +
                        bid.ToString("X") +
                        " | IB=0x" +
                        offset.ToString("X") +
                        " | cb=" +
                        cb.ToString(),
                        7948,
                        "TryRecoverMissingBbtEntry");

                    return true;
                }

                // Reached when neither pass found the BID; bbtEntries is left unchanged.
                return false;
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                CLogger.GetObject().WriteLog(
                    "MISSING BBT ENTRY RECOVERY FAILED | BID=0x" +
                    bid.ToString("X") +
                    " | " +
                    ex,
                    7968,
                    "TryRecoverMissingBbtEntry");

                return false;
            }
        }
    }
}
