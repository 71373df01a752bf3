/*
 * Labels a page by its type byte at offset 496: 128 is BBT, 129 is NBT, 132 is AMap, and any other
 * value is Data Block; null or arrays shorter than 497 bytes give Unknown.
 */
namespace IxsaTra.Services.Content;

public sealed class BlockClassifier
{
    public string Classify(byte[] page)
    {
        try
        {
            if (page == null || page.Length < 497)
            {
                return "Unknown";
            }

            var pageType = page[496];
            return pageType switch
            {
                128 => "BBT Page",
                129 => "NBT Page",
                132 => "AMap Page",
                _ => "Data Block"
            };
        }
        catch
        {
            return "Unknown";
        }
    }
}
