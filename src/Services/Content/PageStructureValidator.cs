/*
 * Accepts only a non-null array of exactly 512 bytes and never inspects its content.
 */
namespace IxsaTra.Services.Content;

public sealed class PageStructureValidator
{
    public bool Validate(byte[] page)
    {
        try
        {
            return page != null && page.Length == 512;
        }
        catch
        {
            return false;
        }
    }
}
