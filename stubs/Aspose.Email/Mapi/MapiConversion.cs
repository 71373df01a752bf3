// Stand-in for Aspose.Email (paid library, not available here): a message turned into a mail message, and attachments saved.
namespace Aspose.Email.Mapi
{
    public sealed partial class MapiMessage
    {
        public MailMessage ToMailMessage(MailConversionOptions options)
        {
            throw new NotSupportedException("Mail conversion is not written yet.");
        }
    }

    public sealed partial class MapiAttachment
    {
        public void Save(string filePath)
        {
            throw new NotSupportedException("Saving attachments is not written yet.");
        }
    }
}
