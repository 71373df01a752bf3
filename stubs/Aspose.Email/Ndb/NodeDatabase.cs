// Stand-in for Aspose.Email (paid library, not available here): MS-PST node database (NDB) layer, written from the MS-PST specification.
using System.Buffers.Binary;

namespace Aspose.Email.Storage.Pst.Ndb;

/// <summary>
/// The node database of a Unicode PST file: nodes by nid with their data blocks and subnode trees. Open reads and
/// validates the header and both B-trees into memory; node data is read (and checked) on demand. Writes are kept in
/// memory, and Flush writes the whole database as a new file that replaces the old one.
/// </summary>
internal sealed class NodeDatabase : IDisposable
{
    public const int MaxBlockData = 8176;
    private const int MaxNesting = 32;

    private readonly Dictionary<uint, Node> _nodes = new();
    private readonly Dictionary<ulong, BlockEntry> _blocks = new();
    private readonly uint[] _nextIndex = new uint[32];
    private PstHeaderData _header;
    private FileStream? _file;
    private long _blockBytes;
    private long _blockCount;
    private bool _dirty;
    private bool _disposed;

    private NodeDatabase(string path, bool writable, PstHeaderData header)
    {
        FilePath = path;
        IsWritable = writable;
        _header = header;
    }

    public string FilePath { get; }

    public bool IsWritable { get; }

    public byte CryptMethod => _header.CryptMethod;

    public static NodeDatabase Open(string path, bool writable)
    {
        var db = new NodeDatabase(Path.GetFullPath(path), writable, PstHeaderData.CreateNew());
        db.Load(OpenFile(db.FilePath, writable));
        return db;
    }

    /// <summary>A new, empty database (permute-encoded, as Outlook creates it); the file is written on Flush or Dispose.</summary>
    public static NodeDatabase Create(string path)
    {
        var db = new NodeDatabase(Path.GetFullPath(path), true, PstHeaderData.CreateNew()) { _dirty = true };
        Array.Copy(db._header.NidCounters, db._nextIndex, 32);
        return db;
    }

    public bool Contains(uint nid) => _nodes.ContainsKey(nid);

    public IEnumerable<uint> GetNodeIds() => _nodes.Keys.Order().ToArray();

    public uint GetParentNid(uint nid) => GetNode(nid).Parent;

    public IReadOnlyList<byte[]> ReadBlocks(uint nid)
    {
        Node node = GetNode(nid);
        return node.Blocks ?? ReadDataTree(node.BidData);
    }

    public byte[] ReadData(uint nid)
    {
        IReadOnlyList<byte[]> blocks = ReadBlocks(nid);
        var data = new byte[blocks.Sum(b => b.Length)];
        int offset = 0;
        foreach (byte[] block in blocks)
        {
            block.CopyTo(data, offset);
            offset += block.Length;
        }
        return data;
    }

    public IReadOnlyDictionary<uint, SubnodeEntry> ReadSubnodes(uint nid)
    {
        Node node = GetNode(nid);
        return node.Subnodes ?? ReadSubnodeTree(node.BidSub, 0);
    }

    /// <summary>Adds or replaces a node in memory. Zero-length blocks are dropped when written.</summary>
    public void WriteNode(uint nid, uint parentNid, IReadOnlyList<byte[]> blocks, IReadOnlyDictionary<uint, SubnodeEntry> subnodes)
    {
        EnsureWritable();
        ArgumentNullException.ThrowIfNull(blocks);
        ArgumentNullException.ThrowIfNull(subnodes);
        if (nid == 0)
        {
            throw new ArgumentException("Nid 0 is not a valid node id.", nameof(nid));
        }
        Validate(blocks, subnodes);
        var node = new Node
        {
            Parent = parentNid,
            Blocks = blocks.ToArray(),
            Subnodes = subnodes.ToDictionary(kv => kv.Key, kv => kv.Value),
        };
        if (_nodes.TryGetValue(nid, out Node? old))
        {
            AddCost(old, -1);
        }
        AddCost(node, 1);
        _nodes[nid] = node;
        _nextIndex[nid & 0x1F] = Math.Max(_nextIndex[nid & 0x1F], (nid >> 5) + 1);
        _dirty = true;
    }

    public void DeleteNode(uint nid)
    {
        EnsureWritable();
        if (_nodes.Remove(nid, out Node? old))
        {
            AddCost(old, -1);
            _dirty = true;
        }
    }

    /// <summary>A new unused nid of the given type (0..31): the next index from the rgnid counter, which is advanced.</summary>
    public uint AllocateNid(uint nidType)
    {
        EnsureWritable();
        ArgumentOutOfRangeException.ThrowIfGreaterThan(nidType, 0x1Fu);
        uint index = _nextIndex[nidType];
        if (index >= 1u << 27)
        {
            throw new InvalidOperationException($"No node ids of type 0x{nidType:X2} are left.");
        }
        _nextIndex[nidType] = index + 1;
        _dirty = true;
        return (index << 5) | nidType;
    }

    public static IReadOnlyList<byte[]> SplitIntoBlocks(byte[] data)
    {
        ArgumentNullException.ThrowIfNull(data);
        return data.Chunk(MaxBlockData).ToArray();
    }

    /// <summary>Roughly the file length a Flush would write now.</summary>
    public long EstimateSize()
    {
        long bytes = PstFileWriter.FirstAMap + 0x400 + _blockBytes + _blockCount * 26 + _nodes.Count * 35L + 1024;
        return bytes + (bytes / PstFileWriter.AMapInterval + 1) * 512;
    }

    /// <summary>If anything changed, writes the whole database to a new file that then replaces <see cref="FilePath"/>.</summary>
    public void Flush()
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (!_dirty)
        {
            return;
        }
        string temp = FilePath + ".tmp";
        try
        {
            using var writer = new PstFileWriter(temp, _header.CryptMethod);
            var nbt = new List<byte[]>(_nodes.Count);
            foreach (uint nid in _nodes.Keys.Order())
            {
                Node node = _nodes[nid];
                var entry = new byte[32];
                BinaryPrimitives.WriteUInt64LittleEndian(entry, nid);
                BinaryPrimitives.WriteUInt64LittleEndian(entry.AsSpan(8), writer.WriteData(node.Blocks ?? ReadDataTree(node.BidData)));
                BinaryPrimitives.WriteUInt64LittleEndian(entry.AsSpan(16), writer.WriteSubnodes(node.Subnodes ?? ReadSubnodeTree(node.BidSub, 0)));
                BinaryPrimitives.WriteUInt32LittleEndian(entry.AsSpan(24), node.Parent);
                nbt.Add(entry);
            }
            _header.Unique++;
            Array.Copy(_nextIndex, _header.NidCounters, 32);
            writer.Finish(nbt, _header);
        }
        catch
        {
            File.Delete(temp);
            throw;
        }
        _file?.Dispose();
        _file = null;
        File.Move(temp, FilePath, true);
        Load(OpenFile(FilePath, true));
    }

    /// <summary>Flushes a writable database, then releases the file.</summary>
    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }
        try
        {
            if (IsWritable)
            {
                Flush();
            }
        }
        finally
        {
            _disposed = true;
            _file?.Dispose();
            _file = null;
        }
    }

    private static FileStream OpenFile(string path, bool writable) =>
        new(path, FileMode.Open, writable ? FileAccess.ReadWrite : FileAccess.Read, FileShare.Read);

    /// <summary>Reads and validates the header and both B-trees of <paramref name="file"/>, which this database then owns.</summary>
    private void Load(FileStream file)
    {
        try
        {
            var raw = new byte[PstHeaderData.Size];
            file.Position = 0;
            file.ReadAtLeast(raw, raw.Length, throwOnEndOfStream: false);
            PstHeaderData header = PstHeaderData.Parse(file.Length < raw.Length ? raw.AsSpan(0, (int)file.Length) : raw);
            var nodes = new Dictionary<uint, Node>();
            BTree.Read(file, header.NbtRoot, BTree.PtypeNbt, e => nodes[(uint)BinaryPrimitives.ReadUInt64LittleEndian(e)] = new Node
            {
                BidData = BinaryPrimitives.ReadUInt64LittleEndian(e[8..]),
                BidSub = BinaryPrimitives.ReadUInt64LittleEndian(e[16..]),
                Parent = BinaryPrimitives.ReadUInt32LittleEndian(e[24..]),
            });
            var blocks = new Dictionary<ulong, BlockEntry>();
            BTree.Read(file, header.BbtRoot, BTree.PtypeBbt, e =>
            {
                BRef bref = PstHeaderData.ReadBRef(e);
                blocks[bref.Bid & ~1ul] = new BlockEntry(bref.Bid, bref.Ib, BinaryPrimitives.ReadUInt16LittleEndian(e[16..]));
            });

            _header = header;
            _file = file;
            _dirty = false;
            _nodes.Clear();
            _blocks.Clear();
            foreach (var (nid, node) in nodes)
            {
                _nodes[nid] = node;
            }
            foreach (var (key, block) in blocks)
            {
                _blocks[key] = block;
            }
            _blockBytes = blocks.Values.Sum(b => (long)Align64(b.Cb + 16));
            _blockCount = blocks.Count;
            Array.Copy(header.NidCounters, _nextIndex, 32);
            foreach (uint nid in _nodes.Keys)
            {
                _nextIndex[nid & 0x1F] = Math.Max(_nextIndex[nid & 0x1F], (nid >> 5) + 1);
            }
        }
        catch
        {
            file.Dispose();
            throw;
        }
    }

    /// <summary>Reads one block, checks its trailer (cb, bid, CRC) and returns its data, decoded when it is an external block.</summary>
    private byte[] ReadBlock(ulong bid)
    {
        if (_file is null || !_blocks.TryGetValue(bid & ~1ul, out BlockEntry entry))
        {
            throw new InvalidDataException($"Block 0x{bid:X} is missing from the block B-tree.");
        }
        int size = Align64(entry.Cb + 16);
        if (entry.Ib < PstFileWriter.FirstAMap || entry.Ib + (ulong)size > (ulong)_file.Length)
        {
            throw new InvalidDataException($"Block 0x{bid:X} lies outside the file (offset 0x{entry.Ib:X}).");
        }
        var buffer = new byte[size];
        _file.Position = (long)entry.Ib;
        _file.ReadExactly(buffer);
        var trailer = buffer.AsSpan(size - 16);
        if (BinaryPrimitives.ReadUInt16LittleEndian(trailer) != entry.Cb || (BinaryPrimitives.ReadUInt64LittleEndian(trailer[8..]) & ~1ul) != (bid & ~1ul))
        {
            throw new InvalidDataException($"Block 0x{bid:X} at offset 0x{entry.Ib:X} has a block trailer that does not match.");
        }
        byte[] data = buffer.AsSpan(0, entry.Cb).ToArray();
        if (BinaryPrimitives.ReadUInt32LittleEndian(trailer[4..]) != Crc32.Compute(data))
        {
            throw new InvalidDataException($"Block 0x{bid:X} at offset 0x{entry.Ib:X} fails its CRC check.");
        }
        if ((bid & 2) == 0)
        {
            Crypt.Decode(data, _header.CryptMethod, entry.Bid);
        }
        return data;
    }

    /// <summary>The leaves of a data tree (a data block, or an XBLOCK / XXBLOCK above data blocks), in order.</summary>
    private List<byte[]> ReadDataTree(ulong bid)
    {
        var result = new List<byte[]>();
        if (bid != 0)
        {
            CollectData(bid, 2, result);
        }
        return result;
    }

    private void CollectData(ulong bid, int maxLevel, List<byte[]> result)
    {
        byte[] data = ReadBlock(bid);
        if ((bid & 2) == 0)
        {
            result.Add(data);
            return;
        }
        int count = data.Length >= 8 ? BinaryPrimitives.ReadUInt16LittleEndian(data.AsSpan(2)) : 0;
        if (data.Length < 8 || data[0] != 0x01 || data[1] < 1 || data[1] > maxLevel || 8 + 8 * count > data.Length)
        {
            throw new InvalidDataException($"Block 0x{bid:X} is not a valid XBLOCK or XXBLOCK.");
        }
        for (int i = 0; i < count; i++)
        {
            ulong child = BinaryPrimitives.ReadUInt64LittleEndian(data.AsSpan(8 + 8 * i));
            if (data[1] == 1 && (child & 2) != 0)
            {
                throw new InvalidDataException($"XBLOCK 0x{bid:X} refers to an internal block 0x{child:X}.");
            }
            CollectData(child, data[1] - 1, result);
        }
    }

    /// <summary>A subnode tree (an SLBLOCK, or an SIBLOCK above SLBLOCKs) with every subnode's data and nested subnodes.</summary>
    private Dictionary<uint, SubnodeEntry> ReadSubnodeTree(ulong bid, int nesting)
    {
        var result = new Dictionary<uint, SubnodeEntry>();
        if (bid != 0)
        {
            if (nesting > MaxNesting)
            {
                throw new InvalidDataException($"Subnode block 0x{bid:X} is nested too deeply.");
            }
            CollectSubnodes(bid, 1, nesting, result);
        }
        return result;
    }

    private void CollectSubnodes(ulong bid, int maxLevel, int nesting, Dictionary<uint, SubnodeEntry> result)
    {
        byte[] data = (bid & 2) != 0 ? ReadBlock(bid) : [];
        int count = data.Length >= 8 ? BinaryPrimitives.ReadUInt16LittleEndian(data.AsSpan(2)) : 0;
        int entrySize = data.Length >= 8 && data[1] == 0 ? 24 : 16;
        if (data.Length < 8 || data[0] != 0x02 || data[1] > maxLevel || 8 + entrySize * count > data.Length)
        {
            throw new InvalidDataException($"Block 0x{bid:X} is not a valid SLBLOCK or SIBLOCK.");
        }
        for (int i = 0; i < count; i++)
        {
            var e = data.AsSpan(8 + entrySize * i);
            if (data[1] == 0)
            {
                uint nid = BinaryPrimitives.ReadUInt32LittleEndian(e);
                var blocks = ReadDataTree(BinaryPrimitives.ReadUInt64LittleEndian(e[8..]));
                var subnodes = ReadSubnodeTree(BinaryPrimitives.ReadUInt64LittleEndian(e[16..]), nesting + 1);
                result[nid] = new SubnodeEntry(nid, blocks, subnodes);
            }
            else
            {
                CollectSubnodes(BinaryPrimitives.ReadUInt64LittleEndian(e[8..]), 0, nesting, result);
            }
        }
    }

    private Node GetNode(uint nid)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        return _nodes.TryGetValue(nid, out Node? node) ? node : throw new KeyNotFoundException($"Node 0x{nid:X} does not exist.");
    }

    private void EnsureWritable()
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (!IsWritable)
        {
            throw new InvalidOperationException("The PST file was opened read-only.");
        }
    }

    private static void Validate(IReadOnlyList<byte[]> blocks, IReadOnlyDictionary<uint, SubnodeEntry> subnodes)
    {
        if (blocks.Any(b => b is null || b.Length > MaxBlockData))
        {
            throw new ArgumentException($"Every data block must be non-null and at most {MaxBlockData} bytes.", nameof(blocks));
        }
        foreach (var (nid, entry) in subnodes)
        {
            if (entry is null || entry.Nid != nid)
            {
                throw new ArgumentException($"Subnode 0x{nid:X} is null or keyed under a different nid.", nameof(subnodes));
            }
            Validate(entry.Blocks, entry.Subnodes);
        }
    }

    /// <summary>Adds (sign 1) or removes (sign -1) a node's blocks from the running size used by EstimateSize.</summary>
    private void AddCost(Node node, int sign)
    {
        node.Cost ??= node.Blocks is not null ? MemoryCost(node.Blocks, node.Subnodes!) : FileCost(node.BidData, 0) + FileCost(node.BidSub, 0);
        _blockBytes += sign * node.Cost.Value.Bytes;
        _blockCount += sign * node.Cost.Value.Count;
    }

    private static Cost MemoryCost(IReadOnlyList<byte[]> blocks, IReadOnlyDictionary<uint, SubnodeEntry> subnodes)
    {
        var cost = new Cost(blocks.Sum(b => b.Length == 0 ? 0L : Align64(b.Length + 16)), blocks.Count(b => b.Length > 0));
        if (cost.Count > 1)
        {
            long xblocks = (cost.Count + 1020) / 1021;
            cost += new Cost(Align64(8 * (int)Math.Min(cost.Count, 1021) + 24) * xblocks, xblocks);
        }
        if (subnodes.Count > 0)
        {
            cost += new Cost(Align64(24 * subnodes.Count + 24), subnodes.Count / 340 + 1);
        }
        foreach (SubnodeEntry entry in subnodes.Values)
        {
            cost += MemoryCost(entry.Blocks, entry.Subnodes);
        }
        return cost;
    }

    /// <summary>The size of the blocks of a tree in the current file; internal blocks are read to find their children.</summary>
    private Cost FileCost(ulong bid, int depth)
    {
        if (bid == 0 || depth > MaxNesting || !_blocks.TryGetValue(bid & ~1ul, out BlockEntry entry))
        {
            return default;
        }
        var cost = new Cost(Align64(entry.Cb + 16), 1);
        if ((bid & 2) != 0)
        {
            try
            {
                byte[] data = ReadBlock(bid);
                int count = data.Length >= 8 ? BinaryPrimitives.ReadUInt16LittleEndian(data.AsSpan(2)) : 0;
                int entrySize = count == 0 || data[0] == 0x01 ? 8 : data[1] == 0 ? 24 : 16;
                for (int i = 0; i < count && 8 + entrySize * (i + 1) <= data.Length; i++)
                {
                    var e = data.AsSpan(8 + entrySize * i);
                    ulong first = BinaryPrimitives.ReadUInt64LittleEndian(entrySize == 8 ? e : e[8..]);
                    cost += FileCost(first, depth + 1);
                    if (entrySize == 24)
                    {
                        cost += FileCost(BinaryPrimitives.ReadUInt64LittleEndian(e[16..]), depth + 1);
                    }
                }
            }
            catch (InvalidDataException)
            {
            }
        }
        return cost;
    }

    private static int Align64(int size) => (size + 63) & ~63;

    private readonly record struct BlockEntry(ulong Bid, ulong Ib, ushort Cb);

    private readonly record struct Cost(long Bytes, long Count)
    {
        public static Cost operator +(Cost a, Cost b) => new(a.Bytes + b.Bytes, a.Count + b.Count);
    }

    private sealed class Node
    {
        public uint Parent { get; init; }
        public ulong BidData { get; init; }
        public ulong BidSub { get; init; }
        public IReadOnlyList<byte[]>? Blocks { get; init; }                           // set for nodes written in memory
        public IReadOnlyDictionary<uint, SubnodeEntry>? Subnodes { get; init; }
        public Cost? Cost { get; set; }
    }
}
