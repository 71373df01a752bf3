/*
 * Counts NBT references to block IDs that no BBT entry holds. It first gathers the Bid of every
 * entry on all non-null BBT pages into a set, then checks the BidData and BidSub of each NBT entry
 * against that set. A null sequence counts as empty, so with no BBT pages every nonzero reference
 * is broken, and any exception gives 0.
 */
using System.Collections.Generic;
using IxsaTra.Models.Bbt;
using IxsaTra.Models.Nbt;

namespace IxsaTra.Services.CrossReference;

public sealed class NbtBbtCrossReferenceService
{
    public int CountBrokenReferences(IEnumerable<NbtPage> nbtPages, IEnumerable<BbtPage> bbtPages)
    {
        try
        {
            var knownBids = new HashSet<ulong>();

            foreach (var bbt in bbtPages ?? new List<BbtPage>())
            {
                // Null pages, as the corruption detectors list them, are skipped.
                if (bbt == null)
                {
                    continue;
                }

                foreach (var entry in bbt.Entries)
                {
                    knownBids.Add(entry.Bid);
                }
            }

            var broken = 0;
            foreach (var nbt in nbtPages ?? new List<NbtPage>())
            {
                if (nbt == null)
                {
                    continue;
                }

                foreach (var entry in nbt.Entries)
                {
                    // A zero BidData or BidSub is skipped rather than counted. Each entry can add
                    // at most 2, for example when neither its BidData nor its BidSub is in the
                    // set.
                    if (entry.BidData != 0 && !knownBids.Contains(entry.BidData))
                    {
                        broken++;
                    }

                    if (entry.BidSub != 0 && !knownBids.Contains(entry.BidSub))
                    {
                        broken++;
                    }
                }
            }

            return broken;
        }
        catch
        {
            return 0;
        }
    }
}
