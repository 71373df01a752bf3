/*
 * Carries one message-list row as display strings that are set once through init accessors. Every
 * text field defaults to empty rather than null, and the HasAttachments flag is kept alongside a
 * separate AttachmentIcon string.
 */
namespace IxsaTra.Models
{
    /// <summary>
    /// One row of the message list.
    /// </summary>
    public sealed class PstPreviewItem
    {
        public string EntryId { get; init; } = string.Empty;
        public bool HasAttachments { get; init; }
        public string AttachmentIcon { get; init; } = string.Empty;
        public string ItemType { get; init; } = string.Empty;
        public string Subject { get; init; } = string.Empty;
        public string From { get; init; } = string.Empty;
        public string To { get; init; } = string.Empty;
        public string Cc { get; init; } = string.Empty;
        public string Date { get; init; } = string.Empty;
        public string Size { get; init; } = string.Empty;
    }
}
