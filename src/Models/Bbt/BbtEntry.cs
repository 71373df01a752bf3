/*
 * Holds one Bbt page entry with the page and entry offsets where it was read; only IsValid can
 * change after initialization.
 */
namespace IxsaTra.Models.Bbt
{
    public sealed class BbtEntry
    {
        public ulong Bid { get; init; }

        public ulong Ib { get; init; }

        public ulong Cb { get; init; }

        public ulong CRef { get; init; }

        public ulong PageOffset { get; init; }

        public int EntryOffset { get; init; }

        public bool IsValid { get; set; }
    }
}
