/*
 * Searches the entries of each BBT page in turn and returns the first entry whose Bid matches. It
 * returns null when nothing matches, when pages is null, or on any exception.
 */
using System.Collections.Generic;
using IxsaTra.Models.Bbt;

namespace IxsaTra.Services.CrossReference;

public sealed class BidResolver
{
    public BbtEntry? Resolve(IEnumerable<BbtPage> pages, ulong bid)
    {
        try
        {
            foreach (var page in pages ?? new List<BbtPage>())
            {
                // The corruption detector's lists can hold null pages; they are skipped.
                if (page == null)
                {
                    continue;
                }

                // When the same Bid appears more than once, page and entry order decides which
                // match is returned.
                foreach (var entry in page.Entries)
                {
                    if (entry.Bid == bid)
                    {
                        return entry;
                    }
                }
            }

            return null;
        }
        catch
        {
            return null;
        }
    }
}
