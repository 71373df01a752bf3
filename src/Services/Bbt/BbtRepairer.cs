/*
 * Copies BBT pages into a new list in input order and drops null entries without changing any
 * page; a null input or an exception gives an empty list.
 */
using System.Collections.Generic;
using IxsaTra.Models.Bbt;

namespace IxsaTra.Services.Bbt;

public sealed class BbtRepairer
{
    public List<BbtPage> Repair(IEnumerable<BbtPage> pages)
    {
        try
        {
            var output = new List<BbtPage>();
            if (pages == null)
            {
                return output;
            }

            foreach (var page in pages)
            {
                if (page != null)
                {
                    output.Add(page);
                }
            }

            return output;
        }
        catch
        {
            return new List<BbtPage>();
        }
    }
}
