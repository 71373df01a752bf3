// Stand-in for Aspose.Email (paid library, not available here): MS-PST node database (NDB) layer, written from the MS-PST specification.
using System.Buffers.Binary;

namespace Aspose.Email.Storage.Pst.Ndb;

/// <summary>
/// Writes a complete Unicode PST file front to back: blocks, then the NBT and BBT pages, then the allocation map
/// pages at their fixed offsets, then the header. Space is handed out sequentially after the first AMap and PMap,
/// skipping the map pages that start every AMap interval; nothing is shared and every block is written once.
/// </summary>
internal sealed class PstFileWriter : IDisposable
{
    public const long FirstAMap = 0x4400;
    public const long AMapInterval = 0x3E000;   // 496 bytes * 8 bits * 64 bytes
    private const int BitmapBytes = 496;
    private const int XBlockFanout = (NodeDatabase.MaxBlockData - 8) / 8;     // 1021 BIDs per XBLOCK/XXBLOCK
    private const int SlBlockFanout = (NodeDatabase.MaxBlockData - 8) / 24;   // 340 SLENTRYs per SLBLOCK
    private const int SiBlockFanout = (NodeDatabase.MaxBlockData - 8) / 16;   // 510 SIENTRYs per SIBLOCK

    private readonly FileStream _out;
    private readonly byte _crypt;
    private readonly List<byte[]> _amaps = new();
    private readonly List<byte[]> _bbtEntries = new();
    private long _pos = FirstAMap;
    private ulong _nextBid = 4;
    private ulong _nextPageBid = 1;

    public PstFileWriter(string path, byte crypt)
    {
        _out = new FileStream(path, FileMode.Create, FileAccess.ReadWrite, FileShare.None, 1 << 16);
        _crypt = crypt;
        EnsureSlot(0);
    }

    /// <summary>Writes a node's data blocks (with an XBLOCK or XXBLOCK above them when there is more than one); returns bidData.</summary>
    public ulong WriteData(IReadOnlyList<byte[]> blocks)
    {
        var leaves = new List<(ulong Bid, long Bytes)>();
        foreach (byte[] block in blocks)
        {
            if (block.Length > 0)
            {
                leaves.Add((WriteBlock(block, false), block.Length));
            }
        }
        if (leaves.Count <= 1)
        {
            return leaves.Count == 0 ? 0 : leaves[0].Bid;
        }
        var xblocks = leaves.Chunk(XBlockFanout).Select(c => WriteXBlock(1, c)).ToList();
        if (xblocks.Count == 1)
        {
            return xblocks[0].Bid;
        }
        if (xblocks.Count > XBlockFanout)
        {
            throw new NotSupportedException("The node's data is too large for an XXBLOCK.");
        }
        return WriteXBlock(2, xblocks).Bid;
    }

    /// <summary>Writes a subnode tree (SLBLOCKs, with an SIBLOCK above them when needed); returns bidSub.</summary>
    public ulong WriteSubnodes(IReadOnlyDictionary<uint, SubnodeEntry> subnodes)
    {
        if (subnodes.Count == 0)
        {
            return 0;
        }
        var entries = subnodes.OrderBy(kv => kv.Key)
            .Select(kv => (Nid: kv.Key, Data: WriteData(kv.Value.Blocks), Sub: WriteSubnodes(kv.Value.Subnodes)))
            .ToList();
        var leaves = new List<(uint Nid, ulong Bid)>();
        foreach (var chunk in entries.Chunk(SlBlockFanout))
        {
            var block = new byte[8 + 24 * chunk.Length];
            block[0] = 0x02;
            BinaryPrimitives.WriteUInt16LittleEndian(block.AsSpan(2), (ushort)chunk.Length);
            for (int i = 0; i < chunk.Length; i++)
            {
                var e = block.AsSpan(8 + 24 * i);
                BinaryPrimitives.WriteUInt64LittleEndian(e, chunk[i].Nid);
                BinaryPrimitives.WriteUInt64LittleEndian(e[8..], chunk[i].Data);
                BinaryPrimitives.WriteUInt64LittleEndian(e[16..], chunk[i].Sub);
            }
            leaves.Add((chunk[0].Nid, WriteBlock(block, true)));
        }
        if (leaves.Count == 1)
        {
            return leaves[0].Bid;
        }
        if (leaves.Count > SiBlockFanout)
        {
            throw new NotSupportedException("The node has too many subnodes for an SIBLOCK.");
        }
        var si = new byte[8 + 16 * leaves.Count];
        si[0] = 0x02;
        si[1] = 0x01;
        BinaryPrimitives.WriteUInt16LittleEndian(si.AsSpan(2), (ushort)leaves.Count);
        for (int i = 0; i < leaves.Count; i++)
        {
            BinaryPrimitives.WriteUInt64LittleEndian(si.AsSpan(8 + 16 * i), leaves[i].Nid);
            BinaryPrimitives.WriteUInt64LittleEndian(si.AsSpan(16 + 16 * i), leaves[i].Bid);
        }
        return WriteBlock(si, true);
    }

    /// <summary>Writes both B-trees, the map pages and the header. <paramref name="nbtEntries"/> are 32-byte NBTENTRYs in nid order.</summary>
    public void Finish(IReadOnlyList<byte[]> nbtEntries, PstHeaderData header)
    {
        header.NbtRoot = BTree.Build(nbtEntries, 32, BTree.PtypeNbt, WritePage);
        header.BbtRoot = BTree.Build(_bbtEntries, 24, BTree.PtypeBbt, WritePage);
        long eof = _pos;
        ulong free = 0;
        for (int slot = 0; slot < _amaps.Count; slot++)
        {
            long start = FirstAMap + slot * AMapInterval;
            byte[] bitmap = _amaps[slot];
            for (int unit = 0; unit < BitmapBytes * 8 && start + unit * 64 + 64 <= eof; unit++)
            {
                free += (bitmap[unit >> 3] & (1 << (unit & 7))) == 0 ? 64u : 0u;
            }
            WriteMapPage(start, BTree.PtypeAMap, bitmap);
            if (slot % 8 == 0)
            {
                WriteMapPage(start + 0x200, BTree.PtypePMap, Enumerable.Repeat((byte)0xFF, BitmapBytes).ToArray());
            }
            if (IsFMapSlot(slot))
            {
                // One byte per AMap from this one on: the longest run of free 64-byte units in it (capped at 255).
                var fmap = new byte[BitmapBytes];
                for (int i = 0; i < BitmapBytes && slot + i < _amaps.Count; i++)
                {
                    fmap[i] = LongestFreeRun(_amaps[slot + i]);
                }
                WriteMapPage(start + 0x400, BTree.PtypeFMap, fmap);
            }
            if (IsFPMapSlot(slot))
            {
                WriteMapPage(start + 0x600, BTree.PtypeFPMap, new byte[BitmapBytes]);   // the PMaps show no free pages
            }
        }
        header.FileEof = (ulong)eof;
        header.AMapLast = (ulong)(FirstAMap + (_amaps.Count - 1) * AMapInterval);
        header.AMapFree = free;
        header.BidNextB = _nextBid;
        header.BidNextP = _nextPageBid;
        _out.SetLength(eof);
        Write(0, header.ToBytes());
        _out.Flush(true);
    }

    public void Dispose() => _out.Dispose();

    private (ulong Bid, long Bytes) WriteXBlock(byte level, IReadOnlyList<(ulong Bid, long Bytes)> children)
    {
        var block = new byte[8 + 8 * children.Count];
        block[0] = 0x01;
        block[1] = level;
        BinaryPrimitives.WriteUInt16LittleEndian(block.AsSpan(2), (ushort)children.Count);
        long total = children.Sum(c => c.Bytes);
        BinaryPrimitives.WriteUInt32LittleEndian(block.AsSpan(4), checked((uint)total));
        for (int i = 0; i < children.Count; i++)
        {
            BinaryPrimitives.WriteUInt64LittleEndian(block.AsSpan(8 + 8 * i), children[i].Bid);
        }
        return (WriteBlock(block, true), total);
    }

    /// <summary>Writes one block with its BLOCKTRAILER; external (data) blocks are encoded with the file's crypt method.</summary>
    private ulong WriteBlock(byte[] data, bool isInternal)
    {
        ulong bid = _nextBid | (isInternal ? 2ul : 0ul);
        _nextBid += 4;
        int size = (data.Length + 16 + 63) & ~63;
        long ib = Allocate(size, 64);
        var buffer = new byte[size];
        data.CopyTo(buffer, 0);
        if (!isInternal)
        {
            Crypt.Encode(buffer.AsSpan(0, data.Length), _crypt, bid);
        }
        var trailer = buffer.AsSpan(size - 16);
        BinaryPrimitives.WriteUInt16LittleEndian(trailer, (ushort)data.Length);
        BinaryPrimitives.WriteUInt16LittleEndian(trailer[2..], BTree.ComputeSig((ulong)ib, bid));
        BinaryPrimitives.WriteUInt32LittleEndian(trailer[4..], Crc32.Compute(buffer.AsSpan(0, data.Length)));
        BinaryPrimitives.WriteUInt64LittleEndian(trailer[8..], bid);
        Write(ib, buffer);

        var entry = new byte[24];
        PstHeaderData.WriteBRef(entry, new BRef(bid, (ulong)ib));
        BinaryPrimitives.WriteUInt16LittleEndian(entry.AsSpan(16), (ushort)data.Length);
        BinaryPrimitives.WriteUInt16LittleEndian(entry.AsSpan(18), 2);   // cRef: the one reference from its node, plus the BBT's own
        _bbtEntries.Add(entry);
        return bid;
    }

    private BRef WritePage(byte[] page, byte ptype)
    {
        ulong bid = _nextPageBid++;
        long ib = Allocate(BTree.PageSize, BTree.PageSize);
        BTree.SealPage(page, ptype, (ulong)ib, bid);
        Write(ib, page);
        return new BRef(bid, (ulong)ib);
    }

    private void WriteMapPage(long ib, byte ptype, byte[] bitmap)
    {
        var page = new byte[BTree.PageSize];
        bitmap.CopyTo(page, 0);
        BTree.SealPage(page, ptype, (ulong)ib, (ulong)ib);
        Write(ib, page);
    }

    /// <summary>Hands out the next free range, never crossing into the map pages at the start of an AMap interval.</summary>
    private long Allocate(int size, int align)
    {
        while (true)
        {
            long p = (_pos + align - 1) & ~(long)(align - 1);
            int slot = (int)((p - FirstAMap) / AMapInterval);
            long start = FirstAMap + slot * AMapInterval;
            if (p < start + ReservedBytes(slot))
            {
                _pos = start + ReservedBytes(slot);
                continue;
            }
            if (p + size > start + AMapInterval)
            {
                _pos = start + AMapInterval;
                continue;
            }
            EnsureSlot(slot);
            for (long unit = (p - start) / 64; unit < (p + size - start + 63) / 64; unit++)
            {
                _amaps[slot][unit >> 3] |= (byte)(1 << (int)(unit & 7));
            }
            _pos = p + size;
            return p;
        }
    }

    private void EnsureSlot(int slot)
    {
        while (_amaps.Count <= slot)
        {
            var bitmap = new byte[BitmapBytes];
            Array.Fill(bitmap, (byte)0xFF, 0, ReservedBytes(_amaps.Count) / 512);   // the map pages themselves
            _amaps.Add(bitmap);
        }
    }

    // The map pages at the start of an interval: the AMap, a PMap every 8 AMaps, an FMap at AMap 128 and then every
    // 496 AMaps, an FPMap at AMap 8192 and then every 3968 AMaps (the slot before an FPMap stays allocated and zero).
    private static int ReservedBytes(int slot) =>
        IsFPMapSlot(slot) ? 0x800 : IsFMapSlot(slot) ? 0x600 : slot % 8 == 0 ? 0x400 : 0x200;

    private static bool IsFMapSlot(int slot) => slot >= 128 && (slot - 128) % 496 == 0;

    private static bool IsFPMapSlot(int slot) => slot >= 8192 && (slot - 8192) % 3968 == 0;

    private static byte LongestFreeRun(byte[] bitmap)
    {
        int best = 0;
        int run = 0;
        for (int unit = 0; unit < BitmapBytes * 8; unit++)
        {
            run = (bitmap[unit >> 3] & (1 << (unit & 7))) == 0 ? run + 1 : 0;
            best = Math.Max(best, run);
        }
        return (byte)Math.Min(best, 255);
    }

    private void Write(long ib, byte[] data)
    {
        if (_out.Position != ib)
        {
            _out.Position = ib;
        }
        _out.Write(data);
    }
}
