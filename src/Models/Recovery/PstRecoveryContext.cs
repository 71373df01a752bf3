/*
 * Bundles the inputs of one recovery run (source path, working folder and cancellation token) with
 * the lists where candidates and evidence are collected.
 */
using System.Threading;

namespace IxsaTra.Models.Recovery
{
    public sealed class PstRecoveryContext
    {
        public string SourcePath { get; init; } =
            string.Empty;

        /// <summary>
        /// Unlike the other inputs, FileLength stays settable, so it can be filled in after the
        /// context is created.
        /// </summary>
        public long FileLength { get; set; }

        public string WorkingFolder { get; init; } =
            string.Empty;

        public CancellationToken CancellationToken { get; init; }

        public List<PstRecoveryCandidate> Candidates { get; } = new();

        public List<PstRecoveryEvidence> Evidence { get; } = new();
    }
}
