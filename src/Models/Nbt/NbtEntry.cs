/*
 * Holds one Nbt page entry: its Nid, BidData and BidSub values, the page and entry offsets where
 * it was read, and a validity flag.
 */
namespace IxsaTra.Models.Nbt
{
    public sealed class NbtEntry
    {
        public ulong Nid { get; init; }

        public ulong BidData { get; init; }

        public ulong BidSub { get; init; }

        public ulong PageOffset { get; init; }

        public int EntryOffset { get; init; }

        public bool IsValid { get; set; }
    }
}
