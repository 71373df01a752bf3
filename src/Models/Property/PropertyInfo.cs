/*
 * Describes one property: its id, type code, data offset and size, plus a validity flag that can
 * be set after construction.
 */
namespace IxsaTra.Models.Property
{
    public sealed class PropertyInfo
    {
        public ushort PropertyId { get; init; }

        public ushort PropertyType { get; init; }

        public ulong DataOffset { get; init; }

        public ulong DataSize { get; init; }

        public bool IsValid { get; set; }
    }
}
