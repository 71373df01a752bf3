/*
 * Counts NBT entries whose Nid is zero across all pages. A null sequence counts as empty, while a
 * null page throws and makes the result 0.
 */
using System.Collections.Generic;
using IxsaTra.Models.Nbt;

namespace IxsaTra.Services.Semantic;

public sealed class NbtSemanticAnalyzer
{
    public int CountSemanticErrors(IEnumerable<NbtPage> pages)
    {
        try
        {
            var errors = 0;

            foreach (var page in pages ?? new List<NbtPage>())
            {
                foreach (var entry in page.Entries)
                {
                    if (entry.Nid == 0)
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
