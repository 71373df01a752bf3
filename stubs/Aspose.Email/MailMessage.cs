// Stand-in for Aspose.Email (paid library, not available here): a mail message saved as an HTML page, handed on to MimeKit.
using System.Net;
using System.Text;
using MimeKit;
using MimeKit.Text;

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
        private readonly MimeMessage _message;

        internal MailMessage(MimeMessage message)
        {
            _message = message;
        }

        public Encoding PreferredTextEncoding { get; set; } = Encoding.UTF8;

        /// <summary>
        /// Writes the message as an HTML page holding its body only: the HTML body, or the text body escaped.
        /// Inline images keep their cid: sources; the caller puts the pictures in.
        /// </summary>
        public void Save(Stream stream, HtmlSaveOptions options)
        {
            ArgumentNullException.ThrowIfNull(stream);
            ArgumentNullException.ThrowIfNull(options);
            if (options.ResourceRenderingMode != ResourceRenderingMode.SaveToFile)
            {
                throw new NotSupportedException("Only ResourceRenderingMode.SaveToFile is written.");
            }

            var encoding = PreferredTextEncoding ?? Encoding.UTF8;
            var html = new StringBuilder();
            html.Append("<!DOCTYPE html>\r\n<html>\r\n<head>\r\n<meta http-equiv=\"Content-Type\" content=\"text/html; charset=")
                .Append(encoding.WebName).Append("\">\r\n<title>").Append(WebUtility.HtmlEncode(_message.Subject ?? string.Empty))
                .Append("</title>\r\n</head>\r\n<body>\r\n<div class=\"message-body\">\r\n");
            if (_message.HtmlBody is { } htmlBody)
            {
                html.Append(new HtmlToHtml { FilterComments = true, HtmlTagCallback = KeepBodyContent }.Convert(htmlBody));
            }
            else if (_message.TextBody is { } textBody)
            {
                html.Append(new TextToHtml { OutputHtmlFragment = true }.Convert(textBody));
            }

            html.Append("\r\n</div>\r\n</body>\r\n</html>\r\n");
            stream.Write(encoding.GetBytes(html.ToString()));
        }

        // The message's own page frame (html, head, body, title, base, meta) is dropped so the page keeps one body.
        private static void KeepBodyContent(HtmlTagContext context, HtmlWriter writer)
        {
            switch (context.TagId)
            {
                case HtmlTagId.Html:
                case HtmlTagId.Head:
                case HtmlTagId.Body:
                case HtmlTagId.Base:
                case HtmlTagId.Meta:
                    context.DeleteTag = true;
                    context.DeleteEndTag = true;
                    break;
                case HtmlTagId.Title:
                    context.DeleteTag = true;
                    context.DeleteEndTag = true;
                    context.SuppressInnerContent = true;
                    break;
                default:
                    context.WriteTag(writer, true);
                    break;
            }
        }
    }
}
