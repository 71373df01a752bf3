/*
 * Records a subnode's Bid and ParentBid, its offset and size, and a validity flag that can be set
 * later.
 */
namespace IxsaTra.Models.Subnode
{
    public sealed class SubnodeInfo
    {
        public ulong Bid { get; init; }

        public ulong ParentBid { get; init; }

        public ulong Offset { get; init; }

        public ulong Size { get; init; }

        public bool IsValid { get; set; }
    }
}
