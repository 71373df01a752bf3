// Stand-in for Aspose.Email (paid library, not available here): the property context (PC) of MS-PST 2.3.3, read and written.
using System.Buffers.Binary;
using Aspose.Email.Mapi;
using Aspose.Email.Storage.Pst.Ndb;

namespace Aspose.Email.Storage.Pst.Ltp
{
    /// <summary>
    /// A PC: a heap (client 0xBC) whose user root is a BTH of 2-byte property ids to 6-byte entries
    /// (wPropType, dwValueHnid). Values of up to 4 bytes sit in the entry; others in the heap, or in
    /// a subnode when larger than a heap allocation.
    /// </summary>
    internal static class PropertyContext
    {
        public static MapiPropertyCollection Read(IReadOnlyList<byte[]> blocks, IReadOnlyDictionary<uint, SubnodeEntry> subnodes)
        {
            var heap = Heap.Read(blocks, Heap.ClientPropertyContext);
            var properties = new MapiPropertyCollection();
            foreach (var record in BTreeOnHeap.Read(heap, heap.UserRoot, 2, 6))
            {
                ushort type = BinaryPrimitives.ReadUInt16LittleEndian(record.Data);
                uint hnid = BinaryPrimitives.ReadUInt32LittleEndian(record.Data.AsSpan(2));
                if (!PropertyTypes.IsKnown(type))
                {
                    continue;
                }

                uint tag = (record.Key << 16) | type;
                int size = PropertyTypes.FixedSize(type);
                if (size is > 0 and <= 4)
                {
                    properties[tag] = new MapiProperty(tag, record.Data.AsSpan(2, size).ToArray());
                    continue;
                }

                var data = ReadHnid(heap, hnid, subnodes);
                SubnodeEntry? objectNode = null;
                if (type == PropertyTypes.Object && data.Length >= 4)
                {
                    subnodes.TryGetValue(BinaryPrimitives.ReadUInt32LittleEndian(data), out objectNode);
                }

                properties[tag] = new MapiProperty(tag, data, objectNode);
            }

            return properties;
        }

        /// <summary>An HNID: a heap id, or (when its type bits are set) the NID of a subnode holding the value.</summary>
        public static byte[] ReadHnid(Heap heap, uint hnid, IReadOnlyDictionary<uint, SubnodeEntry> subnodes)
        {
            if ((hnid & 0x1F) == 0)
            {
                return heap.Get(hnid);
            }

            if (!subnodes.TryGetValue(hnid, out var node))
            {
                throw new InvalidDataException($"The value subnode 0x{hnid:X} is missing.");
            }

            return Concat(node.Blocks);
        }

        public static byte[] Concat(IReadOnlyList<byte[]> blocks)
        {
            if (blocks.Count == 1)
            {
                return blocks[0];
            }

            var result = new byte[blocks.Sum(b => b.Length)];
            int offset = 0;
            foreach (var block in blocks)
            {
                block.CopyTo(result, offset);
                offset += block.Length;
            }

            return result;
        }

        /// <summary>Lays the properties out as a PC; large values become subnodes in <paramref name="subnodes"/>.</summary>
        public static IReadOnlyList<byte[]> Write(IEnumerable<MapiProperty> properties, SubnodeBuilder subnodes)
        {
            var heap = new HeapBuilder(Heap.ClientPropertyContext);
            var records = new Dictionary<uint, BTreeRecord>();
            foreach (var property in properties)
            {
                if (records.ContainsKey(property.Id) || !PropertyTypes.IsKnown(property.Type))
                {
                    continue;
                }

                var entry = new byte[6];
                BinaryPrimitives.WriteUInt16LittleEndian(entry, property.Type);
                int size = PropertyTypes.FixedSize(property.Type);
                if (size is > 0 and <= 4)
                {
                    property.Data.AsSpan(0, Math.Min(size, property.Data.Length)).CopyTo(entry.AsSpan(2));
                }
                else
                {
                    BinaryPrimitives.WriteUInt32LittleEndian(entry.AsSpan(2), WriteValue(heap, ObjectData(property, subnodes), subnodes));
                }

                records[property.Id] = new BTreeRecord(property.Id, entry);
            }

            heap.UserRoot = BTreeOnHeap.Write(heap, 2, 6, records.Values);
            return heap.Build();
        }

        /// <summary>Stores a variable-size value in the heap or, when too large, in a subnode; returns its HNID.</summary>
        public static uint WriteValue(HeapBuilder heap, byte[] data, SubnodeBuilder subnodes)
        {
            return data.Length <= HeapBuilder.MaxAllocation ? heap.Allocate(data) : subnodes.AddValue(data);
        }

        // A PtypObject value is (NID, size) of a subnode, which is copied under a new NID.
        private static byte[] ObjectData(MapiProperty property, SubnodeBuilder subnodes)
        {
            if (property.Type != PropertyTypes.Object || property.ObjectNode == null)
            {
                return property.Data;
            }

            var node = property.ObjectNode;
            uint nid = subnodes.AddNew(node.Nid & 0x1F, node.Blocks, node.Subnodes);
            var data = new byte[8];
            BinaryPrimitives.WriteUInt32LittleEndian(data, nid);
            BinaryPrimitives.WriteUInt32LittleEndian(data.AsSpan(4), property.Data.Length >= 8
                ? BinaryPrimitives.ReadUInt32LittleEndian(property.Data.AsSpan(4))
                : (uint)node.Blocks.Sum(b => b.Length));
            return data;
        }
    }
}
