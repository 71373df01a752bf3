// Stand-in for Aspose.Email (paid library, not available here): MAPI property tags (id << 16 | type).
namespace Aspose.Email.Mapi
{
    public static class MapiPropertyTag
    {
        public const long PR_MESSAGE_FLAGS = 0x0E070003;
        public const long PR_MESSAGE_SIZE = 0x0E080003;
        public const long PR_MESSAGE_ATTACHMENTS = 0x0E13000D;
        public const long PR_HASATTACH = 0x0E1B000B;
        public const long PR_ATTACH_CONTENT_ID = 0x3712001F;
        public const long PR_ATTACH_CONTENT_LOCATION = 0x3713001F;
    }
}
