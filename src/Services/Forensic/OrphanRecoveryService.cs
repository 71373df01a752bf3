/*
 * Keeps candidates whose CrossReferenceScore is exactly zero, in input order. A null sequence
 * gives an empty list, but a null candidate throws, and the catch then returns an empty result.
 */
using System.Collections.Generic;
using IxsaTra.Models.Recovery;

namespace IxsaTra.Services.Forensic;

public sealed class OrphanRecoveryService
{
    public List<PstRecoveryCandidate> Recover(IEnumerable<PstRecoveryCandidate> candidates)
    {
        try
        {
            var output = new List<PstRecoveryCandidate>();

            foreach (var candidate in candidates ?? new List<PstRecoveryCandidate>())
            {
                if (candidate.CrossReferenceScore == 0)
                {
                    output.Add(candidate);
                }
            }

            return output;
        }
        catch
        {
            return new List<PstRecoveryCandidate>();
        }
    }
}
