// Stand-in for Aspose.Email (paid library, not available here): a MAPI message read from a PST file.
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

    public sealed class MailConversionOptions
    {
    }

    public sealed partial class MapiMessage : IMapiMessageItem
    {
        public string Subject => throw new NotSupportedException();
        public string DisplayTo => throw new NotSupportedException();
        public string DisplayCc => throw new NotSupportedException();
        public string DisplayBcc => throw new NotSupportedException();
        public DateTime DeliveryTime => throw new NotSupportedException();
        public DateTime ClientSubmitTime => throw new NotSupportedException();
        public string SenderName => throw new NotSupportedException();
        public string SenderSmtpAddress => throw new NotSupportedException();
        public string SenderEmailAddress => throw new NotSupportedException();
        public string Body => throw new NotSupportedException();
        public string BodyHtml => throw new NotSupportedException();
        public IList<MapiAttachment> Attachments => throw new NotSupportedException();
        public MapiItemType SupportedType => throw new NotSupportedException();

        public IMapiMessageItem ToMapiMessageItem()
        {
            throw new NotSupportedException();
        }

        public static MapiMessage FromProperties(MapiPropertyCollection properties)
        {
            throw new NotSupportedException();
        }
    }
}
