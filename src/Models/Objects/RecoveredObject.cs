/*
 * Base record for recovered items; identity fields are init-only, while DisplayName and Confidence
 * stay writable and the strings default to empty.
 */
namespace IxsaTra.Models.Objects
{
    public class RecoveredObject
    {
        public ulong Nid { get; init; }

        public ulong Bid { get; init; }

        public string ObjectType { get; init; } = string.Empty;

        public string DisplayName { get; set; } = string.Empty;

        public int Confidence { get; set; }
    }
}
