/*
 * Summarises a recovery run: status and mode, source and output paths, any error, the file length,
 * counts for each candidate kind, and the collected evidence.
 */
using IxsaTra.Models.Objects;

namespace IxsaTra.Models.Recovery
{
    public sealed class PstRecoveryReport
    {
        /// <summary>
        /// Status defaults to NotStarted and Mode to NormalRepair, the first members of their
        /// enums.
        /// </summary>
        public PstRecoveryStatus Status { get; set; }

        public PstRecoveryMode Mode { get; set; }

        public string SourcePath { get; init; } =
            string.Empty;

        public string OutputPath { get; set; } =
            string.Empty;

        public string ErrorMessage { get; set; } =
            string.Empty;

        public long FileLength { get; set; }

        public int HeaderCandidates { get; set; }

        public int NbtCandidates { get; set; }

        public int BbtCandidates { get; set; }

        public int PhysicalBlockCandidates { get; set; }

        public int RecoveredObjects { get; set; }

        /// <summary>
        /// Get-only and created empty, so evidence is added to this list rather than assigned.
        /// </summary>
        public List<PstRecoveryEvidence> Evidence { get; } = new();
    }
}
