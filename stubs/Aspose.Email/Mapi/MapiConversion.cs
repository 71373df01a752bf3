// Stand-in for Aspose.Email (paid library, not available here): a message turned into a mail message (a MimeKit message), and attachments saved.
using MimeKit;

namespace Aspose.Email.Mapi
{
    public sealed partial class MapiMessage
    {
        /// <summary>
        /// The options argument is never read in this stub, so every MailConversionOptions gives
        /// the same result, unlike Aspose.Email, where settings such as ConvertAsTnef change how
        /// the message is converted.
        /// </summary>
        public MailMessage ToMailMessage(MailConversionOptions options)
        {
            var message = new MimeMessage();
            message.From.Add(Mailbox(SenderName, string.IsNullOrWhiteSpace(SenderSmtpAddress) ? SenderEmailAddress : SenderSmtpAddress));
            AddDisplayList(message.To, DisplayTo);
            AddDisplayList(message.Cc, DisplayCc);
            AddDisplayList(message.Bcc, DisplayBcc);
            message.Subject = Subject ?? string.Empty;
            var date = DeliveryTime == DateTime.MinValue || DeliveryTime == DateTime.MaxValue ? ClientSubmitTime : DeliveryTime;
            if (date == DateTime.MinValue || date == DateTime.MaxValue)
            {
                message.Headers.Remove(HeaderId.Date);
            }
            else
            {
                message.Date = date.Kind == DateTimeKind.Unspecified ? DateTime.SpecifyKind(date, DateTimeKind.Utc) : date;
            }

            var builder = new BodyBuilder { HtmlBody = string.IsNullOrEmpty(BodyHtml) ? null : BodyHtml, TextBody = Body };
            foreach (var attachment in Attachments)
            {
                var name = Path.GetFileName(new[] { attachment.LongFileName, attachment.FileName, attachment.DisplayName }
                    .FirstOrDefault(n => !string.IsNullOrWhiteSpace(n))?.Trim());
                name = string.IsNullOrEmpty(name) ? "Attachment" : name;
                var data = attachment.BinaryData ?? Array.Empty<byte>();
                var contentId = attachment.GetPropertyString(MapiPropertyTag.PR_ATTACH_CONTENT_ID)?.Trim().Trim('<', '>');
                if (builder.HtmlBody != null && (attachment.IsInline || !string.IsNullOrEmpty(contentId)))
                {
                    var part = builder.LinkedResources.Add(name, data);
                    part.ContentId = string.IsNullOrEmpty(contentId) ? null : contentId;
                }
                else
                {
                    builder.Attachments.Add(name, data);
                }
            }

            message.Body = builder.ToMessageBody();
            return new MailMessage(message);
        }

        private static MailboxAddress Mailbox(string? name, string? address)
        {
            name = name?.Trim() ?? string.Empty;
            address = address?.Trim() ?? string.Empty;
            try
            {
                return new MailboxAddress(name, address);
            }
            catch (ParseException)
            {
                // Not an internet address (an Exchange DN, say): kept as text in the name.
                return new MailboxAddress(name.Length > 0 ? name : address, string.Empty);
            }
        }

        // Display lists hold names (and sometimes addresses) separated by ';'.
        private static void AddDisplayList(InternetAddressList list, string? display)
        {
            foreach (var entry in (display ?? string.Empty).Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            {
                list.Add(entry.Contains('@') && MailboxAddress.TryParse(entry, out var mailbox) ? mailbox : Mailbox(entry, string.Empty));
            }
        }
    }

    public sealed partial class MapiAttachment
    {
        public void Save(string filePath)
        {
            File.WriteAllBytes(filePath, BinaryData ?? throw new InvalidOperationException("The attachment holds no data to save (an embedded message or a link)."));
        }
    }
}
