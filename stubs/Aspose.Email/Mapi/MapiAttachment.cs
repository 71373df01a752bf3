// Stand-in for Aspose.Email (paid library, not available here): a message attachment.
using Aspose.Email.Storage.Pst;

namespace Aspose.Email.Mapi
{
    public sealed partial class MapiAttachment
    {
        internal MapiAttachment(MapiPropertyCollection properties)
        {
            Properties = properties;
        }

        internal MapiPropertyCollection Properties { get; }

        public string? LongFileName => Properties.GetString(0x3707);
        public string? FileName => Properties.GetString(0x3704);
        public string? DisplayName => Properties.GetString(0x3001);

        /// <summary>Inline when it has a content id, the ATT_MHTML_REF flag (4) or the hidden flag.</summary>
        public bool IsInline =>
            !string.IsNullOrEmpty(Properties.GetString(0x3712))
            || ((Properties.GetInt32(0x3714) ?? 0) & 4) != 0
            || (Properties.Find(0x7FFE)?.GetBoolean() ?? false);

        /// <summary>PidTagAttachDataBinary; null for an embedded message or a link.</summary>
        public byte[]? BinaryData => Properties.TryGetValue(PstTags.AttachDataBinary, out var data) ? data.Data : null;

        public string? GetPropertyString(long tag)
        {
            if (Properties.TryGetValue(tag, out var exact))
            {
                return exact.ToString();
            }

            // A string property may be stored as PtypString8 instead of PtypString, or the other way round.
            var sameId = Properties.Find((ushort)((uint)tag >> 16));
            return sameId != null && (sameId.Type == 0x001E || sameId.Type == 0x001F) ? sameId.GetString() : null;
        }
    }

    public sealed class MapiAttachmentCollection : List<MapiAttachment>
    {
        /// <summary>Adds a file attachment; a content id makes it an inline one (an image the HTML body shows).</summary>
        public void Add(string name, byte[] data, string? contentId = null)
        {
            var properties = new MapiPropertyCollection();
            properties.Set(MapiProperty.FromInt32(PstTags.AttachMethod, 1));
            properties.Set(MapiProperty.FromString(PstTags.DisplayName, name));
            properties.Set(MapiProperty.FromString(PstTags.AttachFilename, name));
            properties.Set(MapiProperty.FromString(PstTags.AttachLongFilename, name));
            properties.Set(MapiProperty.FromString(PstTags.AttachExtension, Path.GetExtension(name)));
            properties.Set(new MapiProperty(PstTags.AttachDataBinary, data ?? Array.Empty<byte>()));
            properties.Set(MapiProperty.FromInt32(PstTags.AttachSize, (data?.Length ?? 0) + 256));
            properties.Set(MapiProperty.FromInt32(PstTags.RenderingPosition, -1));
            if (!string.IsNullOrEmpty(contentId))
            {
                properties.Set(MapiProperty.FromString(PstTags.AttachContentId, contentId));
                properties.Set(MapiProperty.FromInt32(PstTags.AttachFlags, 4));
                properties.Set(MapiProperty.FromBoolean(PstTags.AttachmentHidden, true));
            }

            Add(new MapiAttachment(properties));
        }
    }
}
