/*
 * Records a heap's offset and size, with separate flags for the header check and the boundary
 * check.
 */
namespace IxsaTra.Models.Heap
{
    public sealed class HeapInfo
    {
        public ulong Offset { get; init; }

        public ulong Size { get; init; }

        public bool HeaderValid { get; set; }

        public bool BoundariesValid { get; set; }
    }
}
