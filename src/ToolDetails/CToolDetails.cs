/*
 * Holds the product's identity as constants: the title and name, tool and module numbers (both 1),
 * a module name, and its web pages. Because they are const, they are copied into any assembly that
 * uses them, so a change there takes effect only after that assembly is rebuilt.
 */
namespace IxsaTra.ToolDetails
{
    /// <summary>
    /// The product's title, licence identifiers and web links.
    /// </summary>
    public static class CToolDetails
    {
        public const string ToolTitle = "Solrevo PST Repair";
        public const string ToolName = "Solrevo PST Repair";
        public const int ToolId = 1;
        public const int ModuleId = 1;
        public const string ModuleName = "PST Repair";

        public const string HomeLink = "https://www.solrevo.example/pst-repair";
        public const string HomeMainLink = "https://www.solrevo.example";
        public const string SalesLink = "https://www.solrevo.example/sales";
        public const string SupportLink = "https://www.solrevo.example/support";
        public const string BuyNowLink = "https://www.solrevo.example/buy/pst-repair";
        public const string ContactLink = "https://www.solrevo.example/contact";
    }
}
