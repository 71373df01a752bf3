// Stand-in for Aspose.Email (paid library, not available here): MAPI property types (MS-OXCDATA 2.11.1) and their sizes in a PST.
using Aspose.Email.Storage.Pst.Ndb;

namespace Aspose.Email.Storage.Pst.Ltp
{
    internal static class PropertyTypes
    {
        public const ushort Integer16 = 0x0002;
        public const ushort Integer32 = 0x0003;
        public const ushort Floating32 = 0x0004;
        public const ushort Floating64 = 0x0005;
        public const ushort Currency = 0x0006;
        public const ushort FloatingTime = 0x0007;
        public const ushort ErrorCode = 0x000A;
        public const ushort Boolean = 0x000B;
        public const ushort Object = 0x000D;
        public const ushort Integer64 = 0x0014;
        public const ushort String8 = 0x001E;
        public const ushort String = 0x001F;
        public const ushort Time = 0x0040;
        public const ushort Guid = 0x0048;
        public const ushort Binary = 0x0102;
        public const ushort MultipleFlag = 0x1000;

        /// <summary>The size of a fixed-size value, or 0 for a variable-size one.</summary>
        public static int FixedSize(ushort type)
        {
            switch (type)
            {
                case Boolean:
                    return 1;
                case Integer16:
                    return 2;
                case Integer32:
                case Floating32:
                case ErrorCode:
                    return 4;
                case Floating64:
                case Currency:
                case FloatingTime:
                case Integer64:
                case Time:
                    return 8;
                case Guid:
                    return 16;
                default:
                    return 0;
            }
        }

        /// <summary>Every type this reader knows how to keep; others are skipped.</summary>
        public static bool IsKnown(ushort type)
        {
            ushort single = (ushort)(type & ~MultipleFlag);
            if ((type & MultipleFlag) != 0)
            {
                return FixedSize(single) > 0 || single == String || single == String8 || single == Binary;
            }

            return FixedSize(type) > 0 || type == String || type == String8 || type == Binary || type == Object
                || type == 0x00FB || type == 0x00FD || type == 0x00FE;
        }
    }

    /// <summary>The subnodes being built for one node: each new one gets the next free index.</summary>
    internal sealed class SubnodeBuilder
    {
        private uint nextIndex = 1;

        public Dictionary<uint, SubnodeEntry> Map { get; } = new Dictionary<uint, SubnodeEntry>();

        public uint AddNew(uint nidType, IReadOnlyList<byte[]> blocks, IReadOnlyDictionary<uint, SubnodeEntry>? subnodes)
        {
            uint nid;
            do
            {
                nid = (nextIndex++ << 5) | nidType;
            }
            while (Map.ContainsKey(nid));

            Add(nid, blocks, subnodes);
            return nid;
        }

        public void Add(uint nid, IReadOnlyList<byte[]> blocks, IReadOnlyDictionary<uint, SubnodeEntry>? subnodes)
        {
            Map[nid] = new SubnodeEntry(nid, blocks, subnodes ?? new Dictionary<uint, SubnodeEntry>());
        }

        /// <summary>Keeps a value as a subnode of type NID_TYPE_LTP and returns its NID.</summary>
        public uint AddValue(byte[] data)
        {
            return AddNew(0x1F, NodeDatabase.SplitIntoBlocks(data), null);
        }
    }
}
