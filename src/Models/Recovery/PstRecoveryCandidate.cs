/*
 * Describes one candidate region by its location, ids and type label, with four scores that are
 * set independently and one flag each for readability and CRC.
 */
namespace IxsaTra.Models.Recovery
{
    public sealed class PstRecoveryCandidate
    {
        public ulong Offset { get; init; }

        public ulong Size { get; init; }

        public ulong Bid { get; init; }

        public ulong Nid { get; init; }

        public string Type { get; init; } = string.Empty;

        public int StructuralScore { get; set; }

        public int SemanticScore { get; set; }

        public int PhysicalScore { get; set; }

        public int CrossReferenceScore { get; set; }

        public bool IsReadable { get; set; }

        public bool IsCrcValid { get; set; }

        /// <summary>
        /// Computed on every read from the four scores; for example, 10 + 5 + 3 + 2 gives 20.
        /// </summary>
        public int TotalScore =>
            StructuralScore +
            SemanticScore +
            PhysicalScore +
            CrossReferenceScore;
    }
}
