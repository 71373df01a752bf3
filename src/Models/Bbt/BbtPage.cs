/*
 * Holds one Bbt page's offset, type byte and level, a settable validity flag, and its parsed
 * entries.
 */
namespace IxsaTra.Models.Bbt
{
    public sealed class BbtPage
    {
        public ulong Offset { get; init; }

        public byte PageType { get; init; }

        public int Level { get; init; }

        public bool IsValid { get; set; }

        public List<BbtEntry> Entries { get; } = new();
    }
}
