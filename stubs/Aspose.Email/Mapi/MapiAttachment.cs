// Stand-in for Aspose.Email (paid library, not available here): a message attachment.
namespace Aspose.Email.Mapi
{
    public sealed partial class MapiAttachment
    {
        public string LongFileName => throw new NotSupportedException();
        public string FileName => throw new NotSupportedException();
        public string DisplayName => throw new NotSupportedException();
        public bool IsInline => throw new NotSupportedException();
        public byte[] BinaryData => throw new NotSupportedException();

        public string GetPropertyString(long tag)
        {
            throw new NotSupportedException();
        }
    }
}
