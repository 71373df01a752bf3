/*
 * Keeps one candidate per offset, the one with the highest TotalScore; on a tie the first one seen
 * stays, because only a strictly higher score replaces it.
 */
using System.Collections.Generic;
using IxsaTra.Models.Recovery;

namespace IxsaTra.Services.Forensic;

public sealed class RedundancyAnalyzer
{
    public List<PstRecoveryCandidate> FindAlternatives(IEnumerable<PstRecoveryCandidate> candidates)
    {
        try
        {
            var map = new Dictionary<ulong, PstRecoveryCandidate>();

            foreach (var candidate in candidates ?? new List<PstRecoveryCandidate>())
            {
                if (!map.TryGetValue(candidate.Offset, out var existing) || candidate.TotalScore > existing.TotalScore)
                {
                    map[candidate.Offset] = candidate;
                }
            }

            // The result follows the dictionary's enumeration order, not score order.
            return new List<PstRecoveryCandidate>(map.Values);
        }
        catch
        {
            return new List<PstRecoveryCandidate>();
        }
    }
}
