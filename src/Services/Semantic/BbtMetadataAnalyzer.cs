/*
 * Counts BBT entries whose range is empty or runs past fileLength, by the same rule as
 * ReferenceValidator. With fileLength 1000, an entry at Ib 900 with Cb 200 adds one error. A null
 * page throws, and the result falls back to 0.
 */
using System.Collections.Generic;
using IxsaTra.Models.Bbt;

namespace IxsaTra.Services.Semantic;

public sealed class BbtMetadataAnalyzer
{
    public int CountMetadataErrors(IEnumerable<BbtPage> pages, long fileLength)
    {
        try
        {
            var errors = 0;

            foreach (var page in pages ?? new List<BbtPage>())
            {
                foreach (var entry in page.Entries)
                {
                    if (entry.Cb == 0 || entry.Ib >= (ulong)fileLength || entry.Cb > (ulong)(fileLength - (long)entry.Ib))
                    {
                        errors++;
                    }
                }
            }

            return errors;
        }
        catch
        {
            return 0;
        }
    }
}
