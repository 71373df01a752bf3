/*
 * Checks that a BBT entry's range, Cb bytes from Ib, is nonempty and ends within the file. Ib is
 * tested first, so the subtraction below stays non-negative.
 */
using IxsaTra.Models.Bbt;

namespace IxsaTra.Services.CrossReference;

public sealed class ReferenceValidator
{
    public bool Validate(BbtEntry entry, long fileLength)
    {
        try
        {
            if (entry == null || entry.Cb == 0)
            {
                return false;
            }

            return entry.Ib < (ulong)fileLength && entry.Cb <= (ulong)(fileLength - (long)entry.Ib);
        }
        catch
        {
            return false;
        }
    }
}
