/*
 * Picks out BBT pages that are null or have IsValid false, keeping input order; a null sequence or
 * any exception gives an empty list.
 */
using System.Collections.Generic;
using IxsaTra.Models.Bbt;

namespace IxsaTra.Services.Bbt;

public sealed class BbtCorruptionDetector
{
    public List<BbtPage> Detect(IEnumerable<BbtPage> pages)
    {
        try
        {
            var corrupted = new List<BbtPage>();
            if (pages == null)
            {
                return corrupted;
            }

            foreach (var page in pages)
            {
                if (page == null || !page.IsValid)
                {
                    // A null page goes into the list as a null element, so consumers must skip
                    // nulls.
                    corrupted.Add(page!);
                }
            }

            return corrupted;
        }
        catch
        {
            return new List<BbtPage>();
        }
    }
}
