/*
 * Copies candidates into a new list sorted by TotalScore, highest first. List.Sort is unstable, so
 * candidates with equal scores can come out in any order.
 */
using System.Collections.Generic;
using IxsaTra.Models.Recovery;

namespace IxsaTra.Services.Forensic;

public sealed class RecoveryEvidenceService
{
    public List<PstRecoveryCandidate> Rank(IEnumerable<PstRecoveryCandidate> candidates)
    {
        try
        {
            var ranked = new List<PstRecoveryCandidate>(candidates ?? new List<PstRecoveryCandidate>());

            ranked.Sort((a, b) => b.TotalScore.CompareTo(a.TotalScore));
            return ranked;
        }
        catch
        {
            return new List<PstRecoveryCandidate>();
        }
    }
}
