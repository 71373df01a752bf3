/*
 * Mirrors BbtPage for Nbt pages: offset, type byte, level, a validity flag and the parsed entries.
 */
namespace IxsaTra.Models.Nbt
{
    public sealed class NbtPage
    {
        public ulong Offset { get; init; }

        public byte PageType { get; init; }

        public int Level { get; init; }

        public bool IsValid { get; set; }

        public List<NbtEntry> Entries { get; } = new();
    }
}
