// Stand-in for Aspose.Email (paid library, not available here): a row of a folder's contents table.
using Aspose.Email.Mapi;

namespace Aspose.Email.Storage.Pst
{
    public sealed class MessageInfo
    {
        public string MessageClass => throw new NotSupportedException();
        public string Subject => throw new NotSupportedException();
        public string SenderRepresentativeName => throw new NotSupportedException();
        public string DisplayTo => throw new NotSupportedException();
        public string DisplayCC => throw new NotSupportedException();
        public byte[] EntryId => throw new NotSupportedException();
        public string EntryIdString => throw new NotSupportedException();
        public MapiPropertyCollection Properties => throw new NotSupportedException();
    }
}
