// Stand-in for Aspose.Email (paid library, not available here): a row of a folder's contents table.
using Aspose.Email.Mapi;

namespace Aspose.Email.Storage.Pst
{
    public sealed class MessageInfo
    {
        private readonly byte[] entryId;

        internal MessageInfo(byte[] entryId, MapiPropertyCollection row)
        {
            this.entryId = entryId;
            Properties = row;
        }

        internal uint Nid => PstStore.NidFromEntryId(entryId);

        public string? MessageClass => Properties.GetString(0x001A);
        public string? Subject => MapiMessage.NormalizeSubject(Properties.GetString(0x0037));
        public string? SenderRepresentativeName => Properties.GetString(0x0042);
        public string? DisplayTo => Properties.GetString(0x0E04);
        public string? DisplayCC => Properties.GetString(0x0E03);

        /// <summary>The message's EntryID: 4 flag bytes, the store's provider UID and the message NID.</summary>
        public byte[] EntryId => (byte[])entryId.Clone();
        public string EntryIdString => Convert.ToHexString(entryId);

        /// <summary>The row's values keyed by full property tag.</summary>
        public MapiPropertyCollection Properties { get; }
    }
}
