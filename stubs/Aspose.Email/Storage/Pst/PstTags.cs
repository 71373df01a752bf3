// Stand-in for Aspose.Email (paid library, not available here): property tags (MS-OXPROPS) and table templates (MS-PST 2.4.4-2.4.6) used by the store.
namespace Aspose.Email.Storage.Pst
{
    internal static class PstTags
    {
        public const uint MessageClass = 0x001A001F;
        public const uint Subject = 0x0037001F;
        public const uint ClientSubmitTime = 0x00390040;
        public const uint SentRepresentingName = 0x0042001F;
        public const uint SentRepresentingEmail = 0x0065001F;
        public const uint SentRepresentingAddressType = 0x0064001F;
        public const uint RecipientType = 0x0C150003;
        public const uint SenderName = 0x0C1A001F;
        public const uint SenderAddressType = 0x0C1E001F;
        public const uint SenderEmailAddress = 0x0C1F001F;
        public const uint DisplayBcc = 0x0E02001F;
        public const uint DisplayCc = 0x0E03001F;
        public const uint DisplayTo = 0x0E04001F;
        public const uint MessageDeliveryTime = 0x0E060040;
        public const uint MessageFlags = 0x0E070003;
        public const uint MessageSize = 0x0E080003;
        public const uint MessageStatus = 0x0E170003;
        public const uint HasAttachments = 0x0E1B000B;
        public const uint AttachSize = 0x0E200003;
        public const uint RecordKey = 0x0FF90102;
        public const uint ObjectType = 0x0FFE0003;
        public const uint Body = 0x1000001F;
        public const uint InternetCodepage = 0x3FDE0003;
        public const uint DisplayName = 0x3001001F;
        public const uint AddressType = 0x3002001F;
        public const uint EmailAddress = 0x3003001F;
        public const uint CreationTime = 0x30070040;
        public const uint LastModificationTime = 0x30080040;
        public const uint SearchKey = 0x300B0102;
        public const uint IpmSubTreeEntryId = 0x35E00102;
        public const uint IpmWastebasketEntryId = 0x35E30102;
        public const uint FinderEntryId = 0x35E70102;
        public const uint ContentCount = 0x36020003;
        public const uint ContentUnreadCount = 0x36030003;
        public const uint Subfolders = 0x360A000B;
        public const uint ContainerClass = 0x3613001F;
        public const uint AttachDataBinary = 0x37010102;
        public const uint AttachExtension = 0x3703001F;
        public const uint AttachFilename = 0x3704001F;
        public const uint AttachMethod = 0x37050003;
        public const uint AttachLongFilename = 0x3707001F;
        public const uint RenderingPosition = 0x370B0003;
        public const uint AttachContentId = 0x3712001F;
        public const uint AttachFlags = 0x37140003;
        public const uint DisplayType = 0x39000003;
        public const uint SmtpAddress = 0x39FE001F;
        public const uint SenderSmtpAddress = 0x5D01001F;
        public const uint AttachmentHidden = 0x7FFE000B;

        public static readonly uint[] HierarchyColumns =
        {
            0x0E300003, 0x0E330014, 0x0E340102, 0x0E380003, DisplayName, ContentCount, ContentUnreadCount,
            Subfolders, ContainerClass, 0x66350003, 0x66360003, 0x67F20003, 0x67F30003
        };

        // The template's columns plus a few the program reads from a contents row (Bcc, has-attachments, sender).
        public static readonly uint[] ContentsColumns =
        {
            0x00170003, MessageClass, 0x00360003, Subject, ClientSubmitTime, SentRepresentingName, 0x0057000B,
            0x0058000B, 0x0070001F, 0x00710102, DisplayCc, DisplayTo, MessageDeliveryTime, MessageFlags, MessageSize,
            MessageStatus, 0x0E300003, 0x0E330014, 0x0E340102, 0x0E380003, 0x0E3C0102, 0x0E3D0102, 0x10970003,
            LastModificationTime, 0x65C60003, 0x67F20003, 0x67F30003, DisplayBcc, HasAttachments, SenderName
        };

        public static readonly uint[] AssociatedContentsColumns =
        {
            MessageClass, MessageFlags, MessageStatus, DisplayName, 0x6800001F, 0x6803000B, 0x68051003, 0x70030003,
            0x70040102, 0x70050102, 0x7006001F, 0x70070003, 0x67F20003, 0x67F30003
        };

        public static readonly uint[] SearchContentsColumns = ContentsColumns.Take(27).Concat(new uint[] { 0x0E2A000B, 0x67F10003 }).ToArray();

        public static readonly uint[] RecipientColumns =
        {
            RecipientType, 0x0E0F000B, RecordKey, ObjectType, 0x0FFF0102, DisplayName, AddressType, EmailAddress,
            SearchKey, DisplayType, 0x39FF001F, 0x3A40000B, 0x67F20003, 0x67F30003
        };

        public static readonly uint[] AttachmentColumns =
        {
            AttachSize, AttachFilename, AttachMethod, RenderingPosition, 0x67F20003, 0x67F30003
        };
    }
}
