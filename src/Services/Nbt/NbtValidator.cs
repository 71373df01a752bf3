/*
 * Passes an NBT page sequence only when it is non-null and every page is non-null with IsValid
 * set, so a parser's null result fails; an empty sequence passes.
 */
using System.Collections.Generic;
using IxsaTra.Models.Nbt;

namespace IxsaTra.Services.Nbt;

public sealed class NbtValidator
{
    public bool Validate(IEnumerable<NbtPage> pages)
    {
        try
        {
            if (pages == null)
            {
                return false;
            }

            foreach (var page in pages)
            {
                if (page == null || !page.IsValid)
                {
                    return false;
                }
            }

            return true;
        }
        catch
        {
            return false;
        }
    }
}
