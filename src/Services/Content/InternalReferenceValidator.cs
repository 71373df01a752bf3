/*
 * Checks that a nonzero-size region starts and ends inside the file; size is compared with the
 * bytes left after offset, so offset + size never wraps.
 */
namespace IxsaTra.Services.Content;

public sealed class InternalReferenceValidator
{
    public bool Validate(ulong offset, ulong size, ulong fileLength)
    {
        try
        {
            return offset < fileLength
                && size > 0
                && size <= fileLength - offset;
        }
        catch
        {
            return false;
        }
    }
}
