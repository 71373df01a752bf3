/*
 * Returns a new list of the non-null NBT pages in input order and changes no page; a null input or
 * any exception gives an empty list.
 */
using System.Collections.Generic;
using IxsaTra.Models.Nbt;

namespace IxsaTra.Services.Nbt;

public sealed class NbtRepairer
{
    public List<NbtPage> Repair(IEnumerable<NbtPage> pages)
    {
        try
        {
            var output = new List<NbtPage>();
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
            return new List<NbtPage>();
        }
    }
}
