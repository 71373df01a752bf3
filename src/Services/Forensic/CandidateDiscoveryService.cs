/*
 * Turns physical blocks into recovery candidates, one per block and in input order, copying
 * offset, size and classification and scoring each block by its health. A block counts as readable
 * when its RawBytes length equals Size. Cancellation propagates; any other exception discards all
 * candidates and returns an empty list.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using IxsaTra.Models.Physical;
using IxsaTra.Models.Recovery;

namespace IxsaTra.Services.Forensic;

public sealed class CandidateDiscoveryService
{
    public List<PstRecoveryCandidate> Discover(IEnumerable<PhysicalBlock> blocks, CancellationToken cancellationToken)
    {
        try
        {
            var output = new List<PstRecoveryCandidate>();

            foreach (var block in blocks ?? new List<PhysicalBlock>())
            {
                cancellationToken.ThrowIfCancellationRequested();

                // Valid scores 40 and Partial 20. Every other health scores 5, including the
                // Unknown that RawPstScanner assigns.
                var score = block.Health == BlockHealth.Valid ? 40 : block.Health == BlockHealth.Partial ? 20 : 5;

                output.Add(new PstRecoveryCandidate
                {
                    Offset = block.Offset,
                    Size = block.Size,
                    Type = block.Classification,
                    IsReadable = block.RawBytes.Length == (long)block.Size,
                    IsCrcValid = block.CrcValid,
                    PhysicalScore = score
                });
            }

            return output;
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch
        {
            return new List<PstRecoveryCandidate>();
        }
    }
}
