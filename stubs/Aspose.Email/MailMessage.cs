// Stand-in for Aspose.Email (paid library, not available here): a mail message saved as an HTML page, handed on to MimeKit.
using System.Globalization;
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
        /// Writes the message as an HTML page: a table of its headers, then its HTML body (or its text body, escaped).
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
                .Append("</title>\r\n</head>\r\n<body>\r\n<table class=\"message-header\">\r\n");
            AppendHeader(html, "From:", Addresses(_message.From));
            if (_message.Headers.Contains(HeaderId.Date))
            {
                AppendHeader(html, "Sent:", _message.Date.ToLocalTime().ToString("f", CultureInfo.CurrentCulture));
            }

            AppendHeader(html, "To:", Addresses(_message.To));
            AppendHeader(html, "Cc:", Addresses(_message.Cc));
            AppendHeader(html, "Bcc:", Addresses(_message.Bcc));
            AppendHeader(html, "Subject:", _message.Subject);
            AppendHeader(html, "Attachments:", string.Join("; ", _message.Attachments.Select(a => a.ContentDisposition?.FileName ?? a.ContentType.Name)
                .Where(n => !string.IsNullOrEmpty(n))));
            html.Append("</table>\r\n<hr>\r\n<div class=\"message-body\">\r\n");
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

        private static string Addresses(InternetAddressList list)
        {
            return string.Join("; ", list.Mailboxes.Select(m => string.IsNullOrEmpty(m.Address) ? m.Name
                : string.IsNullOrEmpty(m.Name) || m.Name.Equals(m.Address, StringComparison.OrdinalIgnoreCase) ? m.Address
                : m.Name + " <" + m.Address + ">"));
        }

        private static void AppendHeader(StringBuilder html, string label, string? value)
        {
            if (!string.IsNullOrWhiteSpace(value))
            {
                html.Append("<tr><th align=\"left\" valign=\"top\">").Append(label).Append("</th><td>")
                    .Append(WebUtility.HtmlEncode(value)).Append("</td></tr>\r\n");
            }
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
