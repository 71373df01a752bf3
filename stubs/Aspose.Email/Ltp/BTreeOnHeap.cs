// Stand-in for Aspose.Email (paid library, not available here): the BTree-on-heap (BTH) of MS-PST 2.3.2, read and written.
using System.Buffers.Binary;

namespace Aspose.Email.Storage.Pst.Ltp
{
    internal readonly record struct BTreeRecord(uint Key, byte[] Data);

    /// <summary>
    /// A BTH: a BTHHEADER allocation (bType 0xB5, cbKey, cbEnt, bIdxLevels, hidRoot) over index
    /// allocations of (key, hidNextLevel) and leaf allocations of (key, data). Keys here are 2 or 4 bytes.
    /// </summary>
    internal static class BTreeOnHeap
    {
        public static List<BTreeRecord> Read(Heap heap, uint headerHid, int keySize, int dataSize)
        {
            var header = heap.Get(headerHid);
            if (header.Length < 8 || header[0] != Heap.ClientBTree)
            {
                throw new InvalidDataException("The BTree-on-heap header is not valid (bType 0xB5).");
            }

            if (header[1] != keySize || header[2] != dataSize)
            {
                throw new InvalidDataException($"The BTree-on-heap has key/entry sizes {header[1]}/{header[2]}, expected {keySize}/{dataSize}.");
            }

            var records = new List<BTreeRecord>();
            uint root = BinaryPrimitives.ReadUInt32LittleEndian(header.AsSpan(4));
            if (root != 0)
            {
                ReadLevel(heap, root, header[3], keySize, dataSize, records, 0);
            }

            return records;
        }

        private static void ReadLevel(Heap heap, uint hid, int level, int keySize, int dataSize, List<BTreeRecord> records, int depth)
        {
            if (depth > 8)
            {
                throw new InvalidDataException("The BTree-on-heap is too deep.");
            }

            var page = heap.Get(hid);
            int entrySize = keySize + (level > 0 ? 4 : dataSize);
            if (page.Length % entrySize != 0)
            {
                throw new InvalidDataException("A BTree-on-heap page has a partial record.");
            }

            for (int offset = 0; offset < page.Length; offset += entrySize)
            {
                uint key = keySize == 2
                    ? BinaryPrimitives.ReadUInt16LittleEndian(page.AsSpan(offset))
                    : BinaryPrimitives.ReadUInt32LittleEndian(page.AsSpan(offset));
                if (level > 0)
                {
                    ReadLevel(heap, BinaryPrimitives.ReadUInt32LittleEndian(page.AsSpan(offset + keySize)), level - 1, keySize, dataSize, records, depth + 1);
                }
                else
                {
                    records.Add(new BTreeRecord(key, page.AsSpan(offset + keySize, dataSize).ToArray()));
                }
            }
        }

        /// <summary>Writes the records (any order) as a BTH and returns the HID of its header.</summary>
        public static uint Write(HeapBuilder heap, int keySize, int dataSize, IEnumerable<BTreeRecord> records)
        {
            var header = new byte[8];
            header[0] = Heap.ClientBTree;
            header[1] = (byte)keySize;
            header[2] = (byte)dataSize;
            uint headerHid = heap.Allocate(header);

            var level = records.OrderBy(r => r.Key)
                .Select(r => (r.Key, Bytes: r.Data))
                .ToList();
            if (level.Count == 0)
            {
                return headerHid;
            }

            int depth = 0;
            int entrySize = keySize + dataSize;
            while (true)
            {
                int perPage = HeapBuilder.MaxAllocation / entrySize;
                var next = new List<(uint Key, byte[] Bytes)>();
                for (int start = 0; start < level.Count; start += perPage)
                {
                    int count = Math.Min(perPage, level.Count - start);
                    var page = new byte[count * entrySize];
                    for (int k = 0; k < count; k++)
                    {
                        var (key, bytes) = level[start + k];
                        if (keySize == 2)
                        {
                            BinaryPrimitives.WriteUInt16LittleEndian(page.AsSpan(k * entrySize), (ushort)key);
                        }
                        else
                        {
                            BinaryPrimitives.WriteUInt32LittleEndian(page.AsSpan(k * entrySize), key);
                        }

                        bytes.CopyTo(page, k * entrySize + keySize);
                    }

                    var hid = new byte[4];
                    BinaryPrimitives.WriteUInt32LittleEndian(hid, heap.Allocate(page));
                    next.Add((level[start].Key, hid));
                }

                if (next.Count == 1)
                {
                    header[3] = (byte)depth;
                    BinaryPrimitives.WriteUInt32LittleEndian(header.AsSpan(4), BinaryPrimitives.ReadUInt32LittleEndian(next[0].Bytes));
                    heap.Set(headerHid, header);
                    return headerHid;
                }

                level = next;
                depth++;
                entrySize = keySize + 4;
            }
        }
    }
}
