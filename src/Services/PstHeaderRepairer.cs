/*
 * Repairs the header of a copy of a PST file, and can also write one candidate copy per header
 * version. Repair copies the source to the working path; a header PstHeader reports as
 * structurally invalid goes to RepairDamagedHeader, which tries the versions from
 * BuildVersionOrder in turn, while a valid one is patched by RepairStructuralFields and RepairCrcs
 * and finished by RepairFinalHeaderForFile. All patching happens on an in-memory copy of the first
 * 564 bytes and reaches disk only through WriteHeader. Structural edits come before CRC work
 * because both CRC ranges include patched bytes. The source is only read; writes go to working or
 * candidate paths.
 */
using System;
using System.Collections.Generic;
using System.IO;
using IxsaTra.loggers;
using IxsaTra.Models;

namespace IxsaTra.Services
{
    public sealed class PstHeaderRepairer
    {
        /// <summary>
        /// Only this many leading bytes are read and rewritten; RepairStructuralFields and
        /// RepairFinalHeaderForFile do nothing useful with fewer.
        /// </summary>
        private const int HeaderSize = 564;
        /// <summary>
        /// 479 is 8 + 471, the end of the partial-CRC range, so a buffer this long can at least
        /// have its partial CRC computed and stored.
        /// </summary>
        private const int MinimumHeaderSize = 479;
        private const uint PstMagic = 0x4E444221;
        private const ushort PstClientMagic = 0x4D53;
        private const byte PlatformCreateValue = 1;
        private const byte PlatformAccessValue = 1;
        private const int RootFileEofOffset = 184;
        private const int SentinelOffset = 512;
        private const int CryptMethodOffset = 513;

        /// <summary>
        /// Returns Failed with a message for a missing source, a blank working path or any
        /// exception. The working path is overwritten with a fresh copy of the source on each call,
        /// so earlier repairs there are lost. On success WasRepaired reports only whether a CRC was
        /// rewritten in the first pass.
        /// </summary>
        public HeaderValidationResult Repair(
            string sourcePath,
            string workingPath)
        {
            try
            {
                if (!File.Exists(sourcePath))
                {
                    return Failed("Source PST file was not found.");
                }

                if (string.IsNullOrWhiteSpace(workingPath))
                {
                    return Failed("Repair path is empty.");
                }

                string? folder =
                    Path.GetDirectoryName(
                        workingPath);

                // GetDirectoryName gives an empty string for a bare file name, in which case
                // nothing is created and the copy lands in the current directory.
                if (!string.IsNullOrWhiteSpace(folder))
                {
                    Directory.CreateDirectory(
                        folder);
                }

                File.Copy(
                    sourcePath,
                    workingPath,
                    true);

                byte[] buffer =
                    ReadHeader(
                        workingPath);

                // Buffers of 479 to 563 bytes pass this check, but RepairStructuralFields leaves
                // them untouched and RepairFinalHeaderForFile rejects them, so on the valid-header
                // path they end in a failure result.
                if (buffer.Length < MinimumHeaderSize)
                {
                    return Failed(
                        "PST header is incomplete.");
                }

                PstHeader initialHeader =
                    PstHeader.FromBytes(
                        buffer,
                        buffer.Length);

                if (!initialHeader.IsStructurallyValid)
                {
                    return
                        RepairDamagedHeader(
                            sourcePath,
                            workingPath,
                            initialHeader);
                }

                // The header's own version is passed, and RepairStructuralFields writes it only if
                // the version field is flagged invalid.
                RepairStructuralFields(
                    buffer,
                    initialHeader,
                    initialHeader.Version);

                // The header is parsed again because initialHeader's flags describe the bytes
                // before the structural patch; WriteHeader runs only when RepairCrcs reports a
                // change.
                bool crcChanged =
                    RepairCrcs(
                        buffer,
                        PstHeader.FromBytes(
                            buffer,
                            buffer.Length));

                if (crcChanged)
                {
                    WriteHeader(
                        workingPath,
                        buffer);
                }

                PstHeader repairedHeader =
                    PstHeader.FromBytes(
                        buffer,
                        buffer.Length);

                // These checks read the in-memory buffer, so they confirm the bytes that were
                // meant to be written rather than the file itself.
                if (!repairedHeader.IsStructurallyValid)
                {
                    return Failed(
                        "Repaired PST header is structurally invalid.");
                }

                if (!repairedHeader.PartialCrcValid)
                {
                    return Failed(
                        "Repaired PST partial CRC is invalid.");
                }

                // Only Unicode headers are held to the full CRC, matching RepairCrcs, which only
                // computes it for them.
                if (repairedHeader.IsUnicode &&
                    !repairedHeader.FullCrcValid)
                {
                    return Failed(
                        "Repaired PST full CRC is invalid.");
                }

                // RepairFinalHeaderForFile rereads the working file from disk, stores its length,
                // recomputes the CRCs and writes again, reporting any problem as false rather than
                // throwing.
                if (!RepairFinalHeaderForFile(
                        workingPath))
                {
                    return Failed(
                        "Final PST header synchronization failed.");
                }

                // The header is read back, so the result carries the EOF and CRCs just stored.
                byte[] finalBuffer =
                    ReadHeader(
                        workingPath);

                return new HeaderValidationResult
                {
                    Success = true,
                    WasRepaired = crcChanged,
                    WorkingPath = workingPath,
                    Header = PstHeader.FromBytes(
                        finalBuffer,
                        finalBuffer.Length)
                };
            }
            catch (Exception exception)
            {
                return Failed(
                    "Header repair failed: " +
                    exception.Message);
            }
        }

        /// <summary>
        /// For each version from BuildVersionOrder it copies the whole source to baseName +
        /// "_HeaderRecovery_" + version + ".pst", for example mail_HeaderRecovery_23.pst, patches a
        /// fresh clone of the source header and overwrites the copy's first bytes. Only copies
        /// whose patched header passes the structural and CRC checks are kept and returned. An
        /// empty list comes back for a missing source, a blank folder, a header under 479 bytes, or
        /// when no version passes.
        /// </summary>
        public
            IReadOnlyList<string>
            CreateRecoveryCandidates(
                string sourcePath,
                string candidateFolder,
                string baseName)
        {
            try
            {
                List<string> result =
                    new List<string>();

                if (!File.Exists(
                        sourcePath))
                {
                    return result;
                }

                if (string.IsNullOrWhiteSpace(
                        candidateFolder))
                {
                    return result;
                }

                Directory.CreateDirectory(
                    candidateFolder);

                byte[] original =
                    ReadHeader(
                        sourcePath);

                if (original.Length <
                    MinimumHeaderSize)
                {
                    return result;
                }

                PstHeader baseHeader =
                    PstHeader.FromBytes(
                        original,
                        original.Length);

                foreach (ushort version
                         in
                         BuildVersionOrder(
                             baseHeader))
                {
                    try
                    {
                        string path =
                            Path.Combine(
                                candidateFolder,
                                baseName +
                                "_HeaderRecovery_" +
                                version +
                                ".pst");

                        File.Copy(
                            sourcePath,
                            path,
                            true);

                        // Cloning keeps each attempt independent, so patches made for one version
                        // never carry into the next.
                        byte[] buffer =
                            (byte[])
                            original.Clone();

                        // version is written only when the base header's version field is flagged
                        // invalid; with a valid stored version every candidate gets the same
                        // header bytes and differs only by file name.
                        RepairStructuralFields(
                            buffer,
                            baseHeader,
                            version);

                        PstHeader header =
                            PstHeader.FromBytes(
                                buffer,
                                buffer.Length);

                        // The return value is not needed here because the candidate is written
                        // whether or not a CRC changed.
                        RepairCrcs(
                            buffer,
                            header);

                        WriteHeader(
                            path,
                            buffer);

                        PstHeader validated =
                            PstHeader.FromBytes(
                                buffer,
                                buffer.Length);

                        // The check reads the patched buffer, the same bytes WriteHeader has just
                        // stored.
                        if (validated
                            .IsStructurallyValid &&
                            validated
                            .PartialCrcValid &&
                            (!validated.IsUnicode ||
                             validated
                             .FullCrcValid))
                        {
                            result.Add(
                                path);
                        }
                        else
                        {
                            DeleteFile(
                                path);
                        }
                    }
                    catch (Exception exception)
                    {
                        // The failure is logged and the loop moves on to the next version; a file
                        // already copied for this version is not deleted here.
                        CLogger
                            .GetObject()
                            .WriteLog(
                                exception
                                    .Message,
                                232,
                                "CreateRecoveryCandidates");
                    }
                }

                return result;
            }
            catch (Exception)
            {
                return
                    new List<string>();
            }
        }

        /// <summary>
        /// Tries each version in BuildVersionOrder order; the first whose patched header passes the
        /// structural, partial-CRC and, for Unicode, full-CRC checks is written over the start of
        /// the working file and returned. The returned header is the in-memory parse, and this path
        /// does not call RepairFinalHeaderForFile. If every version fails, a generic Failed result
        /// comes back.
        /// </summary>
        private
            HeaderValidationResult
            RepairDamagedHeader(
                string sourcePath,
                string workingPath,
                PstHeader header)
        {
            try
            {
                string? folder =
                    Path.GetDirectoryName(
                        workingPath);

                if (!string.IsNullOrWhiteSpace(
                        folder))
                {
                    Directory.CreateDirectory(
                        folder);
                }

                foreach (ushort version
                         in
                         BuildVersionOrder(
                             header))
                {
                    try
                    {
                        // The source header is reread on every attempt, so each version starts
                        // from the original bytes rather than from the previous attempt's patches.
                        byte[] buffer =
                            ReadHeader(
                                sourcePath);

                        if (buffer.Length <
                            MinimumHeaderSize)
                        {
                            continue;
                        }

                        // header holds the flags from the initial parse, so the same fields are
                        // rewritten on every attempt and the version value is the only input that
                        // changes.
                        RepairStructuralFields(
                            buffer,
                            header,
                            version);

                        PstHeader candidateHeader =
                            PstHeader.FromBytes(
                                buffer,
                                buffer.Length);

                        RepairCrcs(
                            buffer,
                            candidateHeader);

                        PstHeader repairedHeader =
                            PstHeader.FromBytes(
                                buffer,
                                buffer.Length);

                        if (!repairedHeader
                            .IsStructurallyValid)
                        {
                            continue;
                        }

                        if (!repairedHeader
                            .PartialCrcValid)
                        {
                            continue;
                        }

                        if (repairedHeader
                            .IsUnicode &&
                            !repairedHeader
                            .FullCrcValid)
                        {
                            continue;
                        }

                        WriteHeader(
                            workingPath,
                            buffer);

                        return new HeaderValidationResult
                        {
                            Success = true,
                            WasRepaired = true,
                            WorkingPath = workingPath,
                            Header = repairedHeader
                        };
                    }
                    catch (Exception exception)
                    {
                        CLogger
                            .GetObject()
                            .WriteLog(
                                exception
                                    .Message,
                                322,
                                "RepairDamagedHeader");
                    }
                }

                return Failed(
                    "PST header structural recovery failed.");
            }
            catch (Exception exception)
            {
                return Failed(
                    "PST header structural recovery failed: " +
                    exception.Message);
            }
        }

        /// <summary>
        /// Puts the header's own version first, then its partner, then the other pair: 24 gives 24,
        /// 23, 15, 14 and 15 gives 15, 14, 23, 24. Any other version gives 23, 24, 15, 14, as does
        /// the catch, which a null header reaches through header.Version.
        /// </summary>
        private static List<ushort> BuildVersionOrder(
            PstHeader header)
        {
            try
            {
                List<ushort> result =
                    new List<ushort>();

                if (header.Version
                    ==
                    23
                    ||
                    header.Version
                    ==
                    24)
                {
                    result.Add(
                        header.Version);

                    result.Add(
                        header.Version ==
                        23
                            ? (ushort)24
                            : (ushort)23);

                    result.Add(
                        15);

                    result.Add(
                        14);

                    return result;
                }

                if (header.Version
                    ==
                    14
                    ||
                    header.Version
                    ==
                    15)
                {
                    result.Add(
                        header.Version);

                    result.Add(
                        header.Version ==
                        14
                            ? (ushort)15
                            : (ushort)14);

                    result.Add(
                        23);

                    result.Add(
                        24);

                    return result;
                }

                result.Add(
                    23);

                result.Add(
                    24);

                result.Add(
                    15);

                result.Add(
                    14);

                return result;
            }
            catch
            {
                return
                    new List<ushort>
                    {
                        23,

                        24,

                        15,

                        14
                    };
            }
        }

        /// <summary>
        /// Patches only the fields the passed header flags as invalid, and does nothing for a
        /// buffer under 564 bytes or a null header. Magic, client magic, version and both platform
        /// bytes come from the constants or the version argument; the sentinel at 512 is forced to
        /// 128, a crypt method other than 0, 1, 2 or 16 becomes 0, and bytes 514 and 515 are always
        /// zeroed. The header object is not refreshed, so callers reparse the buffer before
        /// RepairCrcs.
        /// </summary>
        private static void RepairStructuralFields(
            byte[] buffer,
            PstHeader header,
            ushort version)
        {
            try
            {
                if (buffer == null ||
                    buffer.Length <
                    HeaderSize ||
                    header == null)
                {
                    return;
                }

                if (!header.MagicValid)
                {
                    WriteUInt32(
                        buffer,
                        0,
                        PstMagic);
                }

                if (!header
                    .ClientMagicValid)
                {
                    WriteUInt16(
                        buffer,
                        8,
                        PstClientMagic);
                }

                if (!header
                    .VersionValid)
                {
                    WriteUInt16(
                        buffer,
                        10,
                        version);
                }

                if (!header
                    .PlatformValid)
                {
                    buffer[
                        14] =
                        PlatformCreateValue;

                    buffer[
                        15] =
                        PlatformAccessValue;
                }

                if (buffer[
                        SentinelOffset] !=
                    128)
                {
                    buffer[
                        SentinelOffset] =
                        128;
                }

                byte cryptMethod =
                    buffer[
                        CryptMethodOffset];

                if (cryptMethod != 0 &&
                    cryptMethod != 1 &&
                    cryptMethod != 2 &&
                    cryptMethod != 16)
                {
                    buffer[
                        CryptMethodOffset] =
                        0;
                }

                buffer[514] = 0;
                buffer[515] = 0;
            }
            catch (Exception exception)
            {
                CLogger
                    .GetObject()
                    .WriteLog(
                        "RepairStructuralFields failed: " +
                        exception,
                        518,
                        "RepairStructuralFields");
            }
        }

        /// <summary>
        /// Rewrites the partial CRC at offset 4 only when the passed header says it is invalid, so
        /// that header must describe the buffer as it is now. It then reparses to get IsUnicode and
        /// StoredFullCrc, and for a Unicode buffer of at least 528 bytes computes the full CRC over
        /// offsets 8 to 523 and stores it at 524 when it is missing or different. The full range
        /// excludes offsets 4 to 7, so the partial write does not change it. Returns true if either
        /// CRC was written.
        /// </summary>
        private static bool RepairCrcs(
            byte[] buffer,
            PstHeader header)
        {
            try
            {
                bool changed =
                    false;

                if (buffer == null)
                {
                    return false;
                }

                if (buffer.Length <
                    MinimumHeaderSize)
                {
                    return false;
                }

                if (!header
                    .PartialCrcValid)
                {
                    uint partialCrc =
                        PstCrc32.Compute(
                            buffer,
                            8,
                            471);

                    WriteUInt32(
                        buffer,
                        4,
                        partialCrc);

                    changed =
                        true;
                }

                PstHeader currentHeader =
                    PstHeader.FromBytes(
                        buffer,
                        buffer.Length);

                if (currentHeader
                        .IsUnicode &&
                    buffer.Length >=
                    528)
                {
                    uint fullCrc =
                        PstCrc32.Compute(
                            buffer,
                            8,
                            516);

                    if (!currentHeader
                            .StoredFullCrc
                            .HasValue ||
                        currentHeader
                            .StoredFullCrc
                            .Value !=
                        fullCrc)
                    {
                        WriteUInt32(
                            buffer,
                            524,
                            fullCrc);

                        changed =
                            true;
                    }
                }

                return changed;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Reads up to the first 564 bytes; FileShare.Read makes the open fail while another handle
        /// has write access, and any failure yields an empty array, which callers treat as too
        /// short.
        /// </summary>
        private static byte[]
            ReadHeader(
                string path)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(
                        path))
                {
                    return
                        Array.Empty<byte>();
                }

                if (!File.Exists(path))
                {
                    return
                        Array.Empty<byte>();
                }

                using FileStream stream =
                    new FileStream(
                        path,
                        FileMode.Open,
                        FileAccess.Read,
                        FileShare.Read);

                int count =
                    (int)
                    Math.Min(
                        HeaderSize,
                        stream.Length);

                if (count <= 0)
                {
                    return
                        Array.Empty<byte>();
                }

                byte[] buffer =
                    new byte[count];

                int position =
                    0;

                // Loops because Stream.Read can return fewer bytes than requested; a file that
                // ends early leaves the array trimmed to what was read.
                while (position <
                       buffer.Length)
                {
                    int read =
                        stream.Read(
                            buffer,
                            position,
                            buffer.Length -
                            position);

                    if (read <= 0)
                    {
                        break;
                    }

                    position +=
                        read;
                }

                if (position !=
                    buffer.Length)
                {
                    Array.Resize(
                        ref buffer,
                        position);
                }

                return buffer;
            }
            catch
            {
                return
                    Array.Empty<byte>();
            }
        }

        /// <summary>
        /// Opens the existing file without truncation and overwrites only its first buffer.Length
        /// bytes, so the rest of the file and its length stay as they were. FileShare.None keeps
        /// other handles out during the write; a blank path or empty buffer returns without
        /// writing, and FileMode.Open throws for a missing file.
        /// </summary>
        private static void WriteHeader(
            string path,
            byte[] buffer)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(
                        path))
                {
                    return;
                }

                if (buffer == null ||
                    buffer.Length == 0)
                {
                    return;
                }

                using FileStream stream =
                    new FileStream(
                        path,
                        FileMode.Open,
                        FileAccess.Write,
                        FileShare.None);

                stream.Position =
                    0L;

                stream.Write(
                    buffer,
                    0,
                    buffer.Length);

                // Errors are logged and rethrown, so a header that did not reach the disk fails
                // the caller's attempt.
                stream.Flush(true);
            }
            catch (Exception exception)
            {
                CLogger
                    .GetObject()
                    .WriteLog(
                        exception.Message,
                        692,
                        "WriteHeader");

                throw;
            }
        }

        /// <summary>
        /// Little-endian mirror of a four-byte read: 0x12345678 at offset 4 becomes 78 56 34 12 at
        /// offsets 4 to 7. An offset that would not fit leaves the buffer unchanged without raising
        /// an error.
        /// </summary>
        private static void WriteUInt32(
            byte[] buffer,
            int offset,
            uint value)
        {
            try
            {
                if (buffer == null ||
                    offset < 0 ||
                    offset + 4 >
                    buffer.Length)
                {
                    return;
                }

                buffer[offset] =
                    (byte)value;

                buffer[offset + 1] =
                    (byte)(value >> 8);

                buffer[offset + 2] =
                    (byte)(value >> 16);

                buffer[offset + 3] =
                    (byte)(value >> 24);
            }
            catch (Exception exception)
            {
                CLogger
                    .GetObject()
                    .WriteLog(
                        exception.Message,
                        722,
                        "WriteUInt32");
            }
        }

        /// <summary>
        /// Two-byte little-endian write: 0x1234 stores 34 then 12. Out-of-range offsets leave the
        /// buffer unchanged.
        /// </summary>
        private static void WriteUInt16(
            byte[] buffer,
            int offset,
            ushort value)
        {
            try
            {
                if (buffer == null ||
                    offset < 0 ||
                    offset + 2 >
                    buffer.Length)
                {
                    return;
                }

                buffer[offset] =
                    (byte)value;

                buffer[offset + 1] =
                    (byte)(value >> 8);
            }
            catch (Exception exception)
            {
                CLogger
                    .GetObject()
                    .WriteLog(
                        exception.Message,
                        746,
                        "WriteUInt16");
            }
        }

        /// <summary>
        /// Discards candidates that fail validation; a missing file is ignored and delete errors
        /// are logged rather than thrown, so the caller's loop continues.
        /// </summary>
        private static void DeleteFile(
            string path)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(
                        path))
                {
                    return;
                }

                if (File.Exists(path))
                {
                    File.Delete(path);
                }
            }
            catch (Exception exception)
            {
                CLogger
                    .GetObject()
                    .WriteLog(
                        exception.Message,
                        767,
                        "DeleteFile");
            }
        }

        /// <summary>
        /// WorkingPath is empty and Header is a fresh default PstHeader even when a working copy
        /// was already made, so Success, not WorkingPath, tells whether a file is usable. A null
        /// message falls back to a generic text.
        /// </summary>
        private static HeaderValidationResult
            Failed(
                string message)
        {
            try
            {
                return new HeaderValidationResult
                {
                    Success = false,

                    WasRepaired = false,

                    WorkingPath =
                        string.Empty,

                    Header =
                        new PstHeader(),

                    ErrorMessage =
                        message ??
                        "Header repair failed."
                };
            }
            catch
            {
                return new HeaderValidationResult
                {
                    Success =
                        false,

                    ErrorMessage =
                        "Header repair failed."
                };
            }
        }

        /// <summary>
        /// Brings the header on disk in line with the file's current size, requiring both the file
        /// and its header buffer to be at least 564 bytes. It stores the length, reapplies the
        /// sentinel, crypt-method and bytes 514 to 515 rules, recomputes the CRCs and writes the
        /// header back. Any exception, including one rethrown by WriteHeader, is logged and returns
        /// false.
        /// </summary>
        private static bool RepairFinalHeaderForFile(
            string pstPath)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(
                        pstPath) ||
                    !File.Exists(pstPath))
                {
                    return false;
                }

                FileInfo info =
                    new FileInfo(
                        pstPath);

                if (info.Length < HeaderSize)
                {
                    return false;
                }

                byte[] buffer =
                    ReadHeader(
                        pstPath);

                if (buffer.Length < HeaderSize)
                {
                    return false;
                }

                // checked is used so that the conversion of a file length into the field throws
                // instead of wrapping. A negative length would fail here. ibFileEof is eight bytes
                // at 184 in a Unicode header; an ANSI header keeps four bytes at 168 and its NBT
                // root at 184.
                if (PstHeader.FromBytes(
                        buffer,
                        buffer.Length).IsUnicode)
                {
                    WriteUInt64(
                        buffer,
                        RootFileEofOffset,
                        checked(
                            (ulong)
                            info.Length));
                }
                else
                {
                    // For example an ANSI file of 5,000,000,000 bytes exceeds uint.MaxValue
                    // (4,294,967,295), so the checked cast throws, this method returns false and
                    // Repair reports that synchronization failed.
                    WriteUInt32(
                        buffer,
                        168,
                        checked(
                            (uint)
                            info.Length));
                }

                buffer[SentinelOffset] =
                    128;

                byte crypt =
                    buffer[
                        CryptMethodOffset];

                if (crypt != 0 &&
                    crypt != 1 &&
                    crypt != 2 &&
                    crypt != 16)
                {
                    crypt = 0;
                }

                buffer[
                    CryptMethodOffset] =
                    crypt;

                buffer[514] = 0;
                buffer[515] = 0;

                // The header is parsed after the edits so RepairCrcs judges the bytes about to be
                // written, not the file's old header.
                PstHeader header =
                    PstHeader.FromBytes(
                        buffer,
                        buffer.Length);

                RepairCrcs(
                    buffer,
                    header);

                WriteHeader(
                    pstPath,
                    buffer);

                return true;
            }
            catch (Exception exception)
            {
                CLogger
                    .GetObject()
                    .WriteLog(
                        "RepairFinalHeaderForFile failed: " +
                        exception,
                        877,
                        "RepairFinalHeaderForFile");

                return false;
            }
        }

        /// <summary>
        /// Writes the lowest byte first, one byte per eight-bit shift. Unlike the other writers it
        /// has no bounds check; its only caller passes offset 184 on a buffer of at least 564
        /// bytes, so all eight bytes fit.
        /// </summary>
        private static void WriteUInt64(
            byte[] buffer,
            int offset,
            ulong value)
        {
            try
            {
                for (int i = 0;
                     i < 8;
                     i++)
                {
                    buffer[
                        offset + i] =
                        (byte)
                        (value >> (i * 8));
                }
            }
            catch (Exception exception)
            {
                CLogger
                    .GetObject()
                    .WriteLog(
                        exception.Message,
                        904,
                        "WriteUInt64");
            }
        }
    }
}
