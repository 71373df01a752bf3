// Stand-in for Aspose.Email (paid library, not available here): the heap-on-node (HN) of MS-PST 2.3.1, read and written.
using System.Buffers.Binary;
using Aspose.Email.Storage.Pst.Ndb;

namespace Aspose.Email.Storage.Pst.Ltp
{
    /// <summary>
    /// A heap-on-node read from a node's data blocks: HNHDR in block 0, HNPAGEHDR or HNBITMAPHDR in
    /// the others, each block ending in its HNPAGEMAP of allocation offsets.
    /// </summary>
    internal sealed class Heap
    {
        public const byte Signature = 0xEC;
        public const byte ClientTableContext = 0x7C;
        public const byte ClientBTree = 0xB5;
        public const byte ClientPropertyContext = 0xBC;

        private readonly IReadOnlyList<byte[]> blocks;
        private readonly List<int[]> offsets = new List<int[]>();

        private Heap(IReadOnlyList<byte[]> blocks)
        {
            this.blocks = blocks;
        }

        public byte ClientSignature { get; private set; }
        public uint UserRoot { get; private set; }

        /// <summary>Decodes the heap; throws InvalidDataException when it is not a heap of the expected client.</summary>
        public static Heap Read(IReadOnlyList<byte[]> blocks, byte expectedClient)
        {
            if (blocks.Count == 0 || blocks[0].Length < 12)
            {
                throw new InvalidDataException("The node holds no heap.");
            }

            var first = blocks[0];
            if (first[2] != Signature)
            {
                throw new InvalidDataException($"Heap signature 0x{first[2]:X2} is not 0xEC.");
            }

            var heap = new Heap(blocks)
            {
                ClientSignature = first[3],
                UserRoot = BinaryPrimitives.ReadUInt32LittleEndian(first.AsSpan(4))
            };
            if (heap.ClientSignature != expectedClient)
            {
                throw new InvalidDataException($"Heap client signature 0x{heap.ClientSignature:X2} is not 0x{expectedClient:X2}.");
            }

            for (int i = 0; i < blocks.Count; i++)
            {
                var block = blocks[i];
                int headerSize = HeaderSize(i);
                if (block.Length < headerSize + 4)
                {
                    throw new InvalidDataException($"Heap block {i} is too short.");
                }

                int ibHnpm = BinaryPrimitives.ReadUInt16LittleEndian(block);
                if (ibHnpm < headerSize || ibHnpm + 4 > block.Length)
                {
                    throw new InvalidDataException($"Heap block {i} has its page map outside the block.");
                }

                int cAlloc = BinaryPrimitives.ReadUInt16LittleEndian(block.AsSpan(ibHnpm));
                if (ibHnpm + 4 + (cAlloc + 1) * 2 > block.Length)
                {
                    throw new InvalidDataException($"Heap block {i} has a truncated page map.");
                }

                var map = new int[cAlloc + 1];
                for (int k = 0; k <= cAlloc; k++)
                {
                    map[k] = BinaryPrimitives.ReadUInt16LittleEndian(block.AsSpan(ibHnpm + 4 + k * 2));
                    if (map[k] > ibHnpm || (k > 0 && map[k] < map[k - 1]) || (k == 0 && map[k] < headerSize))
                    {
                        throw new InvalidDataException($"Heap block {i} has an allocation outside its data.");
                    }
                }

                heap.offsets.Add(map);
            }

            return heap;
        }

        /// <summary>The bytes of one allocation; HID 0 is an empty value.</summary>
        public byte[] Get(uint hid)
        {
            if (hid == 0)
            {
                return Array.Empty<byte>();
            }

            if ((hid & 0x1F) != 0)
            {
                throw new InvalidDataException($"0x{hid:X8} is not a heap id.");
            }

            int index = (int)((hid >> 5) & 0x7FF);
            int block = (int)(hid >> 16);
            if (block >= offsets.Count || index == 0 || index >= offsets[block].Length)
            {
                throw new InvalidDataException($"Heap id 0x{hid:X8} is not allocated.");
            }

            int start = offsets[block][index - 1];
            int end = offsets[block][index];
            return blocks[block].AsSpan(start, end - start).ToArray();
        }

        internal static int HeaderSize(int blockIndex)
        {
            if (blockIndex == 0)
            {
                return 12;
            }

            return blockIndex % 128 == 8 ? 66 : 2;
        }
    }

    /// <summary>Builds a new heap-on-node allocation by allocation, then lays it out in blocks.</summary>
    internal sealed class HeapBuilder
    {
        public const int MaxAllocation = 3580;
        private const int MaxAllocationsPerBlock = 2047;

        private readonly byte clientSignature;
        private readonly List<List<byte[]>> pages = new List<List<byte[]>>();
        private readonly List<int> used = new List<int>();

        public HeapBuilder(byte clientSignature)
        {
            this.clientSignature = clientSignature;
        }

        public uint UserRoot { get; set; }

        public uint Allocate(byte[] data)
        {
            if (data.Length > MaxAllocation)
            {
                throw new ArgumentException("A heap allocation holds at most 3580 bytes.", nameof(data));
            }

            int block = pages.Count - 1;
            if (block < 0 || !Fits(block, data.Length))
            {
                pages.Add(new List<byte[]>());
                used.Add(Heap.HeaderSize(pages.Count - 1));
                block = pages.Count - 1;
            }

            pages[block].Add(data);
            used[block] += data.Length;
            return (uint)(block << 16) | (uint)(pages[block].Count << 5);
        }

        /// <summary>Replaces the data of an earlier allocation (used to fill in headers last).</summary>
        public void Set(uint hid, byte[] data)
        {
            int block = (int)(hid >> 16);
            int index = (int)((hid >> 5) & 0x7FF) - 1;
            used[block] += data.Length - pages[block][index].Length;
            pages[block][index] = data;
        }

        public IReadOnlyList<byte[]> Build()
        {
            if (pages.Count == 0)
            {
                pages.Add(new List<byte[]>());
                used.Add(Heap.HeaderSize(0));
            }

            var fill = new byte[pages.Count];
            var result = new List<byte[]>();
            for (int i = 0; i < pages.Count; i++)
            {
                int ibHnpm = (used[i] + 1) & ~1;
                int count = pages[i].Count;
                var block = new byte[ibHnpm + 4 + (count + 1) * 2];
                BinaryPrimitives.WriteUInt16LittleEndian(block, (ushort)ibHnpm);
                int offset = Heap.HeaderSize(i);
                int map = ibHnpm + 4;
                BinaryPrimitives.WriteUInt16LittleEndian(block.AsSpan(ibHnpm), (ushort)count);
                for (int k = 0; k < count; k++)
                {
                    BinaryPrimitives.WriteUInt16LittleEndian(block.AsSpan(map + k * 2), (ushort)offset);
                    pages[i][k].CopyTo(block, offset);
                    offset += pages[i][k].Length;
                }

                BinaryPrimitives.WriteUInt16LittleEndian(block.AsSpan(map + count * 2), (ushort)offset);
                fill[i] = FillLevel(NodeDatabase.MaxBlockData - block.Length);
                result.Add(block);
            }

            // HNHDR: signature, client, user root and fill levels of blocks 0-7; HNBITMAPHDR every 128 blocks.
            var header = result[0];
            header[2] = Heap.Signature;
            header[3] = clientSignature;
            BinaryPrimitives.WriteUInt32LittleEndian(header.AsSpan(4), UserRoot);
            WriteFillLevels(header, 8, fill, 0, 8);
            for (int i = 8; i < result.Count; i += 128)
            {
                WriteFillLevels(result[i], 2, fill, i, 128);
            }

            return result;
        }

        private bool Fits(int block, int size)
        {
            int count = pages[block].Count + 1;
            int mapSize = 4 + (count + 1) * 2;
            return count <= MaxAllocationsPerBlock && ((used[block] + size + 1) & ~1) + mapSize <= NodeDatabase.MaxBlockData;
        }

        private static void WriteFillLevels(byte[] target, int offset, byte[] fill, int first, int count)
        {
            for (int k = 0; k < count && first + k < fill.Length; k++)
            {
                int shift = (k % 2) * 4;
                target[offset + k / 2] |= (byte)(fill[first + k] << shift);
            }
        }

        // MS-PST 2.3.1.2: 0 = at least 3584 bytes free ... 15 = fewer than 8.
        private static byte FillLevel(int free)
        {
            int[] limits = { 3584, 2560, 2048, 1792, 1536, 1280, 1024, 768, 512, 256, 128, 64, 32, 16, 8 };
            for (byte level = 0; level < limits.Length; level++)
            {
                if (free >= limits[level])
                {
                    return level;
                }
            }

            return 15;
        }
    }
}
