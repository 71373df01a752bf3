/*
 * Treats a page as plausible only when it is exactly 512 bytes and its type byte at offset 496 is
 * 0, 128, 129 or 132.
 */
namespace IxsaTra.Services.Content;

public sealed class PageAnalyzer
{
    public bool IsStructurallyPlausible(byte[] page)
    {
        try
        {
            if (page == null || page.Length != 512)
            {
                return false;
            }

            var type = page[496];
            return type is 0 or 128 or 129 or 132;
        }
        catch
        {
            return false;
        }
    }
}
