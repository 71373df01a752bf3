// Stand-in for Aspose.Email (paid library, not available here): a mail message saved as an HTML page.
using System.Text;

namespace Aspose.Email
{
    public enum ResourceRenderingMode
    {
        EmbedIntoHtml,
        SaveToFile
    }

    public sealed class HtmlSaveOptions
    {
        public ResourceRenderingMode ResourceRenderingMode { get; set; }
    }

    public sealed class MailMessage
    {
        public Encoding PreferredTextEncoding { get; set; } = Encoding.UTF8;

        public void Save(Stream stream, HtmlSaveOptions options)
        {
            throw new NotSupportedException("Saving a message as HTML is not written yet.");
        }
    }
}
