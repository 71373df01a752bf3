// Stand-in for Aspose.Email (paid library, not available here): MS-PST node database (NDB) layer, written from the MS-PST specification.
using System.Buffers.Binary;

namespace Aspose.Email.Storage.Pst.Ndb;

/// <summary>512-byte pages (MS-PST 2.2.2.7): the PAGETRAILER, and reading and building the NBT and BBT (BTPAGE).</summary>
internal static class BTree
{
    public const int PageSize = 512;
    public const byte PtypeBbt = 0x80;
    public const byte PtypeNbt = 0x81;
    public const byte PtypeFMap = 0x82;
    public const byte PtypePMap = 0x83;
    public const byte PtypeAMap = 0x84;
    public const byte PtypeFPMap = 0x85;
    private const int EntryBytes = 488;
    private const int MaxLevel = 8;

    /// <summary>ComputeSig (MS-PST 5.5).</summary>
    public static ushort ComputeSig(ulong ib, ulong bid)
    {
        ulong x = ib ^ bid;
        return (ushort)((ushort)(x >> 16) ^ (ushort)x);
    }

    /// <summary>Fills the PAGETRAILER: ptype twice, wSig (zero for map pages), dwCRC over bytes 0..495, bid.</summary>
    public static void SealPage(byte[] page, byte ptype, ulong ib, ulong bid)
    {
        page[496] = ptype;
        page[497] = ptype;
        bool signed = ptype is PtypeBbt or PtypeNbt;
        BinaryPrimitives.WriteUInt16LittleEndian(page.AsSpan(498), signed ? ComputeSig(ib, bid) : (ushort)0);
        BinaryPrimitives.WriteUInt32LittleEndian(page.AsSpan(500), Crc32.Compute(page.AsSpan(0, 496)));
        BinaryPrimitives.WriteUInt64LittleEndian(page.AsSpan(504), bid);
    }

    /// <summary>Walks a B-tree from its root, validating every page, and passes each leaf entry to <paramref name="onLeafEntry"/>.</summary>
    public static void Read(Stream file, BRef root, byte ptype, Action<ReadOnlySpan<byte>> onLeafEntry)
    {
        Walk(file, root, ptype, -1, new HashSet<ulong>(), onLeafEntry);
    }

    private static void Walk(Stream file, BRef bref, byte ptype, int expectedLevel, HashSet<ulong> seen, Action<ReadOnlySpan<byte>> onLeafEntry)
    {
        string tree = ptype == PtypeNbt ? "node B-tree" : "block B-tree";
        if (bref.Bid == 0 || bref.Ib % PageSize != 0 || bref.Ib < PageSize || bref.Ib + PageSize > (ulong)file.Length)
        {
            throw new InvalidDataException($"Invalid {tree}: page reference (bid 0x{bref.Bid:X}, offset 0x{bref.Ib:X}) is outside the file.");
        }
        if (!seen.Add(bref.Ib))
        {
            throw new InvalidDataException($"Invalid {tree}: page at offset 0x{bref.Ib:X} is referenced twice.");
        }
        var page = new byte[PageSize];
        file.Position = (long)bref.Ib;
        file.ReadExactly(page);
        if (page[496] != ptype || page[497] != ptype)
        {
            throw new InvalidDataException($"Invalid {tree}: page at offset 0x{bref.Ib:X} has page type 0x{page[496]:X2}/0x{page[497]:X2}.");
        }
        if (BinaryPrimitives.ReadUInt32LittleEndian(page.AsSpan(500)) != Crc32.Compute(page.AsSpan(0, 496)))
        {
            throw new InvalidDataException($"Invalid {tree}: page at offset 0x{bref.Ib:X} fails its CRC check.");
        }
        if (BinaryPrimitives.ReadUInt64LittleEndian(page.AsSpan(504)) != bref.Bid)
        {
            throw new InvalidDataException($"Invalid {tree}: page at offset 0x{bref.Ib:X} does not carry the expected bid 0x{bref.Bid:X}.");
        }
        int count = page[488];
        int entrySize = page[490];
        int level = page[491];
        int expectedSize = level > 0 || ptype == PtypeBbt ? 24 : 32;
        if (level > MaxLevel || (expectedLevel >= 0 && level != expectedLevel) || entrySize != expectedSize || count * entrySize > EntryBytes)
        {
            throw new InvalidDataException($"Invalid {tree}: page at offset 0x{bref.Ib:X} has an inconsistent layout.");
        }
        for (int i = 0; i < count; i++)
        {
            var entry = page.AsSpan(i * entrySize, entrySize);
            if (level == 0)
            {
                onLeafEntry(entry);
            }
            else
            {
                Walk(file, PstHeaderData.ReadBRef(entry[8..]), ptype, level - 1, seen, onLeafEntry);
            }
        }
    }

    /// <summary>
    /// Builds a complete B-tree bottom-up from leaf entries sorted by key (the first 8 bytes of each entry).
    /// <paramref name="writePage"/> places a page body, seals and writes it, and returns its reference. Returns the root.
    /// </summary>
    public static BRef Build(IReadOnlyList<byte[]> leafEntries, int leafEntrySize, byte ptype, Func<byte[], byte, BRef> writePage)
    {
        var entries = leafEntries;
        int entrySize = leafEntrySize;
        int level = 0;
        while (true)
        {
            int perPage = EntryBytes / entrySize;
            var parents = new List<byte[]>();
            for (int start = 0; start < entries.Count || start == 0; start += perPage)
            {
                int count = Math.Min(perPage, entries.Count - start);
                var page = new byte[PageSize];
                for (int i = 0; i < count; i++)
                {
                    entries[start + i].CopyTo(page, i * entrySize);
                }
                page[488] = (byte)count;
                page[489] = (byte)perPage;
                page[490] = (byte)entrySize;
                page[491] = (byte)level;
                BRef bref = writePage(page, ptype);
                if (entries.Count <= perPage)
                {
                    return bref;
                }
                var branch = new byte[24];
                entries[start].AsSpan(0, 8).CopyTo(branch);
                PstHeaderData.WriteBRef(branch.AsSpan(8), bref);
                parents.Add(branch);
            }
            entries = parents;
            entrySize = 24;
            level++;
        }
    }
}
