namespace IxsaTra.Models
{
    /// <summary>
    /// A PST file configured in an Outlook profile.
    /// </summary>
    public sealed class OutlookPstInfo
    {
        public string FileName { get; init; } = string.Empty;
        public string FilePath { get; init; } = string.Empty;
        public long FileSize { get; init; }
    }
}
