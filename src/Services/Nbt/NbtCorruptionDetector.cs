/*
 * Collects NBT pages that are null or have IsValid false, in input order; a null sequence or any
 * exception gives an empty list.
 */
using System.Collections.Generic;
using IxsaTra.Models.Nbt;

namespace IxsaTra.Services.Nbt;

public sealed class NbtCorruptionDetector
{
    public List<NbtPage> Detect(IEnumerable<NbtPage> pages)
    {
        try
        {
            var corrupted = new List<NbtPage>();
            if (pages == null)
            {
                return corrupted;
            }

            foreach (var page in pages)
            {
                if (page == null || !page.IsValid)
                {
                    // A null page is kept as a null element, so consumers of this list must skip
                    // nulls.
                    corrupted.Add(page!);
                }
            }

            return corrupted;
        }
        catch
        {
            return new List<NbtPage>();
        }
    }
}
