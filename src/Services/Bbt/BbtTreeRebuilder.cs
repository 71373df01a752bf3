/*
 * Builds a new list of the non-null BBT pages in input order, the same result BbtRepairer.Repair
 * gives; a null input or any exception gives an empty list.
 */
using System.Collections.Generic;
using IxsaTra.Models.Bbt;

namespace IxsaTra.Services.Bbt;

public sealed class BbtTreeRebuilder
{
    public List<BbtPage> Rebuild(IEnumerable<BbtPage> pages)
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
