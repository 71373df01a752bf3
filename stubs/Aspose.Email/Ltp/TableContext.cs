// Stand-in for Aspose.Email (paid library, not available here): the table context (TC) of MS-PST 2.3.4, read and written.
using System.Buffers.Binary;
using System.Text;
using Aspose.Email.Mapi;
using Aspose.Email.Storage.Pst.Ndb;

namespace Aspose.Email.Storage.Pst.Ltp
{
    internal sealed class TableRow
    {
        public TableRow(uint rowId, MapiPropertyCollection values)
        {
            RowId = rowId;
            Values = values;
        }

        public uint RowId { get; }
        public MapiPropertyCollection Values { get; }
    }

    /// <summary>
    /// A TC: a heap (client 0x7C) whose user root is TCINFO (column descriptions and row layout), a
    /// row index BTH (row id to row number) and a row matrix held in the heap or in a subnode. Each row
    /// holds fixed values of up to 8 bytes inline, HNIDs for the others, and a cell existence bitmap.
    /// </summary>
    internal sealed class TableContext
    {
        public const uint RowIdTag = 0x67F20003;
        public const uint RowVersionTag = 0x67F30003;

        public TableContext(IEnumerable<uint> columns)
        {
            Columns = new List<uint>(columns.Distinct());
        }

        public List<uint> Columns { get; }
        public List<TableRow> Rows { get; } = new List<TableRow>();

        public static TableContext Read(IReadOnlyList<byte[]> blocks, IReadOnlyDictionary<uint, SubnodeEntry> subnodes)
        {
            var heap = Heap.Read(blocks, Heap.ClientTableContext);
            var info = heap.Get(heap.UserRoot);
            if (info.Length < 22 || info[0] != Heap.ClientTableContext)
            {
                throw new InvalidDataException("The table's TCINFO is not valid (bType 0x7C).");
            }

            int columnCount = info[1];
            int oneByteEnd = BinaryPrimitives.ReadUInt16LittleEndian(info.AsSpan(6));
            int rowSize = BinaryPrimitives.ReadUInt16LittleEndian(info.AsSpan(8));
            uint rowIndexHid = BinaryPrimitives.ReadUInt32LittleEndian(info.AsSpan(10));
            uint rowsHnid = BinaryPrimitives.ReadUInt32LittleEndian(info.AsSpan(14));
            if (info.Length < 22 + columnCount * 8 || oneByteEnd + (columnCount + 7) / 8 > rowSize)
            {
                throw new InvalidDataException("The table's column descriptions are truncated.");
            }

            var columns = new List<(uint Tag, int Offset, int Size, int Bit)>();
            for (int i = 0; i < columnCount; i++)
            {
                var span = info.AsSpan(22 + i * 8);
                var column = (Tag: BinaryPrimitives.ReadUInt32LittleEndian(span), Offset: (int)BinaryPrimitives.ReadUInt16LittleEndian(span.Slice(4)), Size: (int)span[6], Bit: (int)span[7]);
                if (column.Offset + Math.Max(column.Size, CellSize(column.Tag)) > rowSize)
                {
                    throw new InvalidDataException("A table column lies outside the row.");
                }

                columns.Add(column);
            }

            var table = new TableContext(columns.Select(c => c.Tag));
            var index = (rowIndexHid == 0 ? new List<BTreeRecord>() : BTreeOnHeap.Read(heap, rowIndexHid, 4, 4))
                .Select(r => (RowId: r.Key, Number: BinaryPrimitives.ReadInt32LittleEndian(r.Data)))
                .OrderBy(r => r.Number)
                .ToList();
            if (index.Count == 0)
            {
                return table;
            }

            var matrix = rowsHnid == 0 ? new List<byte[]>() : (rowsHnid & 0x1F) == 0
                ? new List<byte[]> { heap.Get(rowsHnid) }
                : subnodes.TryGetValue(rowsHnid, out var rowsNode)
                    ? rowsNode.Blocks.ToList()
                    : throw new InvalidDataException($"The table's row matrix subnode 0x{rowsHnid:X} is missing.");
            int rowsPerBlock = (rowsHnid & 0x1F) == 0 ? int.MaxValue : NodeDatabase.MaxBlockData / rowSize;
            if (rowsPerBlock == 0 || rowSize < 8)
            {
                throw new InvalidDataException($"The table's row size {rowSize} is not valid.");
            }

            foreach (var (rowId, number) in index)
            {
                int block = number / rowsPerBlock;
                int offset = (number % rowsPerBlock) * rowSize;
                if (number < 0 || block >= matrix.Count || offset + rowSize > matrix[block].Length)
                {
                    throw new InvalidDataException($"Table row {number} lies outside the row matrix.");
                }

                var row = matrix[block].AsSpan(offset, rowSize);
                var values = new MapiPropertyCollection();
                foreach (var column in columns)
                {
                    int bitByte = oneByteEnd + column.Bit / 8;
                    if (column.Tag == RowIdTag || column.Tag == RowVersionTag || bitByte >= rowSize
                        || (row[bitByte] & (0x80 >> (column.Bit % 8))) == 0)
                    {
                        continue;
                    }

                    ushort type = (ushort)column.Tag;
                    int size = PropertyTypes.FixedSize(type);
                    if (!PropertyTypes.IsKnown(type))
                    {
                        continue;
                    }

                    byte[] data;
                    if (size is > 0 and <= 8)
                    {
                        data = new byte[size];
                        row.Slice(column.Offset, Math.Min(size, column.Size)).CopyTo(data);
                    }
                    else
                    {
                        data = PropertyContext.ReadHnid(heap, BinaryPrimitives.ReadUInt32LittleEndian(row.Slice(column.Offset)), subnodes);
                    }

                    values[column.Tag] = new MapiProperty(column.Tag, data);
                }

                table.Rows.Add(new TableRow(rowId, values));
            }

            return table;
        }

        public IReadOnlyList<byte[]> Write(SubnodeBuilder subnodes)
        {
            // Layout: row id at 0, row version at 4, then 8-, 4-, 2- and 1-byte cells, then the bitmap.
            var tags = Columns.Where(t => t != RowIdTag && t != RowVersionTag && PropertyTypes.IsKnown((ushort)t))
                .GroupBy(t => t >> 16).Select(g => g.First())
                .OrderByDescending(CellSize).ThenBy(t => t).ToList();
            tags.InsertRange(0, new[] { RowIdTag, RowVersionTag });
            if (tags.Count > 255)
            {
                tags.RemoveRange(255, tags.Count - 255);
            }

            var layout = new Dictionary<uint, (int Offset, int Size, int Bit)>();
            int offset = 0;
            var groupEnds = new int[3];
            for (int i = 0; i < tags.Count; i++)
            {
                int size = CellSize(tags[i]);
                if (size < 4 && groupEnds[0] == 0)
                {
                    groupEnds[0] = offset;
                }

                if (size < 2 && groupEnds[1] == 0)
                {
                    groupEnds[1] = offset;
                }

                layout[tags[i]] = (offset, size, i);
                offset += size;
            }

            groupEnds[0] = groupEnds[0] == 0 ? offset : groupEnds[0];
            groupEnds[1] = groupEnds[1] == 0 ? offset : groupEnds[1];
            groupEnds[2] = offset;
            int rowSize = offset + (tags.Count + 7) / 8;

            var heap = new HeapBuilder(Heap.ClientTableContext);
            var info = new byte[22 + tags.Count * 8];
            uint infoHid = heap.Allocate(info);

            var rowIndex = new List<BTreeRecord>();
            var matrix = new byte[Rows.Count * rowSize];
            for (int r = 0; r < Rows.Count; r++)
            {
                var row = matrix.AsSpan(r * rowSize, rowSize);
                var values = Rows[r].Values;
                BinaryPrimitives.WriteUInt32LittleEndian(row, Rows[r].RowId);
                BinaryPrimitives.WriteUInt32LittleEndian(row.Slice(4), 1);
                row[groupEnds[2]] |= 0xC0;
                foreach (var tag in tags.Skip(2))
                {
                    var value = values.TryGetValue(tag, out var exact) ? exact : StringAs(values, tag);
                    if (value == null)
                    {
                        continue;
                    }

                    var (cellOffset, size, bit) = layout[tag];
                    int fixedSize = PropertyTypes.FixedSize((ushort)tag);
                    if (fixedSize is > 0 and <= 8)
                    {
                        value.Data.AsSpan(0, Math.Min(size, value.Data.Length)).CopyTo(row.Slice(cellOffset));
                    }
                    else
                    {
                        BinaryPrimitives.WriteUInt32LittleEndian(row.Slice(cellOffset), PropertyContext.WriteValue(heap, value.Data, subnodes));
                    }

                    row[groupEnds[2] + bit / 8] |= (byte)(0x80 >> (bit % 8));
                }

                var number = new byte[4];
                BinaryPrimitives.WriteInt32LittleEndian(number, r);
                rowIndex.Add(new BTreeRecord(Rows[r].RowId, number));
            }

            uint rowIndexHid = BTreeOnHeap.Write(heap, 4, 4, rowIndex);
            uint rowsHnid = 0;
            if (matrix.Length > 0 && matrix.Length <= HeapBuilder.MaxAllocation)
            {
                rowsHnid = heap.Allocate(matrix);
            }
            else if (matrix.Length > 0)
            {
                int perBlock = NodeDatabase.MaxBlockData / rowSize;
                var blocks = new List<byte[]>();
                for (int r = 0; r < Rows.Count; r += perBlock)
                {
                    blocks.Add(matrix.AsSpan(r * rowSize, Math.Min(perBlock, Rows.Count - r) * rowSize).ToArray());
                }

                rowsHnid = subnodes.AddNew(0x1F, blocks, null);
            }

            info[0] = Heap.ClientTableContext;
            info[1] = (byte)tags.Count;
            BinaryPrimitives.WriteUInt16LittleEndian(info.AsSpan(2), (ushort)groupEnds[0]);
            BinaryPrimitives.WriteUInt16LittleEndian(info.AsSpan(4), (ushort)groupEnds[1]);
            BinaryPrimitives.WriteUInt16LittleEndian(info.AsSpan(6), (ushort)groupEnds[2]);
            BinaryPrimitives.WriteUInt16LittleEndian(info.AsSpan(8), (ushort)rowSize);
            BinaryPrimitives.WriteUInt32LittleEndian(info.AsSpan(10), rowIndexHid);
            BinaryPrimitives.WriteUInt32LittleEndian(info.AsSpan(14), rowsHnid);
            int descriptor = 22;
            foreach (var tag in tags.OrderBy(t => t))
            {
                var (cellOffset, size, bit) = layout[tag];
                BinaryPrimitives.WriteUInt32LittleEndian(info.AsSpan(descriptor), tag);
                BinaryPrimitives.WriteUInt16LittleEndian(info.AsSpan(descriptor + 4), (ushort)cellOffset);
                info[descriptor + 6] = (byte)size;
                info[descriptor + 7] = (byte)bit;
                descriptor += 8;
            }

            heap.Set(infoHid, info);
            heap.UserRoot = infoHid;
            return heap.Build();
        }

        // A string column filled from the same property stored with the other string type (PtypString8 / PtypString).
        private static MapiProperty? StringAs(MapiPropertyCollection values, uint tag)
        {
            ushort type = (ushort)tag;
            var other = values.Find((ushort)(tag >> 16));
            if (other == null || (type != PropertyTypes.String && type != PropertyTypes.String8)
                || (other.Type != PropertyTypes.String && other.Type != PropertyTypes.String8))
            {
                return null;
            }

            var text = other.GetString();
            return new MapiProperty(tag, type == PropertyTypes.String ? Encoding.Unicode.GetBytes(text) : Encoding.Latin1.GetBytes(text));
        }

        // Fixed values of up to 8 bytes are kept in the row; every other value is a 4-byte HNID.
        private static int CellSize(uint tag)
        {
            int size = PropertyTypes.FixedSize((ushort)tag);
            return size is > 0 and <= 8 ? size : 4;
        }
    }
}
