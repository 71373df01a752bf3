// Stand-in for Aspose.Email (paid library, not available here): a MAPI message read from a PST file.
using System.Text;
using Aspose.Email.Storage.Pst;

namespace Aspose.Email.Mapi
{
    public enum MapiItemType
    {
        None,
        Message,
        Calendar,
        Contact,
        Task,
        StickyNote,
        Journal
    }

    public interface IMapiMessageItem
    {
    }

    /// <summary>
    /// Empty in this stub: no conversion settings exist here, whereas the Aspose.Email class
    /// carries options that steer how a message is converted.
    /// </summary>
    public sealed class MailConversionOptions
    {
    }

    /// <summary>
    /// A message with all its properties, recipients and attachments held in memory, so that it can
    /// be written into another store after the one it came from is closed.
    /// </summary>
    public sealed partial class MapiMessage : IMapiMessageItem
    {
        internal MapiMessage(MapiPropertyCollection properties)
        {
            Properties = properties;
        }

        /// <summary>A new e-mail message; <paramref name="to"/> holds one or more addresses separated by ';'.</summary>
        public MapiMessage(string from, string to, string subject, string body)
        {
            var now = DateTime.UtcNow;
            Properties = new MapiPropertyCollection();
            Set(MapiProperty.FromString(PstTags.MessageClass, "IPM.Note"));
            Set(MapiProperty.FromString(PstTags.Subject, subject ?? string.Empty));
            Set(MapiProperty.FromString(PstTags.Body, body ?? string.Empty));
            foreach (var tag in new[] { PstTags.SenderName, PstTags.SenderEmailAddress, PstTags.SenderSmtpAddress, PstTags.SentRepresentingName, PstTags.SentRepresentingEmail })
            {
                Set(MapiProperty.FromString(tag, from ?? string.Empty));
            }

            Set(MapiProperty.FromString(PstTags.SenderAddressType, "SMTP"));
            Set(MapiProperty.FromString(PstTags.SentRepresentingAddressType, "SMTP"));
            foreach (var tag in new[] { PstTags.ClientSubmitTime, PstTags.MessageDeliveryTime, PstTags.CreationTime, PstTags.LastModificationTime })
            {
                Set(MapiProperty.FromTime(tag, now));
            }

            Set(MapiProperty.FromInt32(PstTags.MessageFlags, 1));
            Set(MapiProperty.FromInt32(PstTags.MessageStatus, 0));
            Set(MapiProperty.FromInt32(0x00170003, 1));
            Set(new MapiProperty(PstTags.SearchKey, Guid.NewGuid().ToByteArray()));

            var addresses = (to ?? string.Empty).Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            foreach (var address in addresses)
            {
                var recipient = new MapiPropertyCollection();
                recipient.Set(MapiProperty.FromString(PstTags.DisplayName, address));
                recipient.Set(MapiProperty.FromString(PstTags.EmailAddress, address));
                recipient.Set(MapiProperty.FromString(PstTags.SmtpAddress, address));
                recipient.Set(MapiProperty.FromString(PstTags.AddressType, "SMTP"));
                recipient.Set(MapiProperty.FromInt32(PstTags.RecipientType, 1));
                recipient.Set(MapiProperty.FromInt32(PstTags.ObjectType, 6));
                recipient.Set(MapiProperty.FromInt32(PstTags.DisplayType, 0));
                Recipients.Add(recipient);
            }

            Set(MapiProperty.FromString(PstTags.DisplayTo, string.Join("; ", addresses)));
            Set(MapiProperty.FromString(PstTags.DisplayCc, string.Empty));
            Set(MapiProperty.FromString(PstTags.DisplayBcc, string.Empty));
            Set(MapiProperty.FromInt32(PstTags.MessageSize, Encoding.Unicode.GetByteCount((subject ?? string.Empty) + body) + 512));
        }

        internal MapiPropertyCollection Properties { get; }
        internal List<MapiPropertyCollection> Recipients { get; } = new List<MapiPropertyCollection>();

        public string? Subject => NormalizeSubject(Properties.GetString(0x0037));
        public string? DisplayTo => Properties.GetString(0x0E04) ?? RecipientNames(1);
        public string? DisplayCc => Properties.GetString(0x0E03) ?? RecipientNames(2);
        public string? DisplayBcc => Properties.GetString(0x0E02) ?? RecipientNames(3);
        public DateTime DeliveryTime => Properties.GetTime(0x0E06);
        public DateTime ClientSubmitTime => Properties.GetTime(0x0039);
        public string? SenderName => Properties.GetString(0x0C1A);
        public string? SenderSmtpAddress => Properties.GetString(0x5D01);
        public string? SenderEmailAddress => Properties.GetString(0x0C1F);
        public string? Body => Properties.GetString(0x1000);
        public MapiAttachmentCollection Attachments { get; } = new MapiAttachmentCollection();

        /// <summary>PidTagHtml, kept as a string or as bytes in the message's internet code page.</summary>
        public string? BodyHtml
        {
            get
            {
                var html = Properties.Find(0x1013);
                if (html == null || html.Type != 0x0102)
                {
                    return html?.GetString();
                }

                return CodePage(Properties.GetInt32(0x3FDE) ?? 65001).GetString(html.Data).TrimEnd('\0');
            }

            set
            {
                Set(new MapiProperty(0x10130102, Encoding.UTF8.GetBytes(value ?? string.Empty)));
                Set(MapiProperty.FromInt32(PstTags.InternetCodepage, 65001));
            }
        }

        public MapiItemType SupportedType
        {
            get
            {
                string messageClass = Properties.GetString(0x001A) ?? string.Empty;
                (string Prefix, MapiItemType Type)[] classes =
                {
                    ("IPM.Appointment", MapiItemType.Calendar), ("IPM.Contact", MapiItemType.Contact),
                    ("IPM.DistList", MapiItemType.Contact), ("IPM.Task", MapiItemType.Task),
                    ("IPM.StickyNote", MapiItemType.StickyNote), ("IPM.Activity", MapiItemType.Journal)
                };
                foreach (var (prefix, type) in classes)
                {
                    if (messageClass.Equals(prefix, StringComparison.OrdinalIgnoreCase)
                        || messageClass.StartsWith(prefix + ".", StringComparison.OrdinalIgnoreCase))
                    {
                        return type;
                    }
                }

                return MapiItemType.Message;
            }
        }

        /// <summary>The message as a calendar item or a contact when its class says so; otherwise the message itself.</summary>
        public IMapiMessageItem ToMapiMessageItem()
        {
            // Only calendar and contact classes get their own type in this stub, and a
            // distribution list comes back as a MapiContact; a task, sticky note or journal item
            // is returned as the message itself, unlike Aspose.Email, which gives the matching
            // task, note, journal or distribution-list item.
            return SupportedType switch
            {
                MapiItemType.Calendar => new MapiCalendar(this),
                MapiItemType.Contact => new MapiContact(this),
                _ => this
            };
        }

        public static MapiMessage FromProperties(MapiPropertyCollection properties)
        {
            var copy = new MapiPropertyCollection();
            foreach (var (tag, value) in properties)
            {
                copy[tag] = value;
            }

            return new MapiMessage(copy);
        }

        internal MapiProperty? GetNamed(Guid propertySet, uint lid)
        {
            return Properties.FindNamed(new NamedProperty(propertySet, lid, null));
        }

        /// <summary>MS-PST subject rule: a value starting with 0x01 carries a 2-character prefix header.</summary>
        internal static string? NormalizeSubject(string? subject)
        {
            return subject != null && subject.Length >= 2 && subject[0] == '\u0001' ? subject.Substring(2) : subject;
        }

        private void Set(MapiProperty property)
        {
            Properties.Set(property);
        }

        private string? RecipientNames(int type)
        {
            var names = Recipients.Where(r => (r.GetInt32(0x0C15) ?? 1) == type).Select(r => r.GetString(0x3001)).Where(n => n != null).ToList();
            return names.Count == 0 ? null : string.Join("; ", names);
        }

        private static Encoding CodePage(int codePage)
        {
            switch (codePage)
            {
                case 65001:
                    return Encoding.UTF8;
                case 1200:
                    return Encoding.Unicode;
                case 20127:
                    return Encoding.ASCII;
                case 1252:
                case 28591:
                    return Encoding.Latin1;
                default:
                    try
                    {
                        return Encoding.GetEncoding(codePage);
                    }
                    catch (Exception)
                    {
                        return Encoding.UTF8;
                    }
            }
        }
    }
}
