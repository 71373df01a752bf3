/*
 * Records one piece of evidence: its offset, size, type, score and description. Every property is
 * init-only, so an instance cannot change after creation.
 */
namespace IxsaTra.Models.Recovery
{
    public sealed class PstRecoveryEvidence
    {
        public ulong Offset
        {
            get;
            init;
        }

        public ulong Size
        {
            get;
            init;
        }

        public string EvidenceType
        {
            get;
            init;
        } =
        string.Empty;

        public int Score
        {
            get;
            init;
        }

        public string Description
        {
            get;
            init;
        } =
        string.Empty;
    }
}
