// Stand-in for Aspose.Email (paid library, not available here): a PST file, read and written.
using Aspose.Email.Mapi;

namespace Aspose.Email.Storage.Pst
{
    public enum FileFormatVersion
    {
        Unicode
    }

    public sealed class MessageStore
    {
        public void ChangeDisplayName(string displayName)
        {
            throw new NotSupportedException();
        }
    }

    public sealed class PersonalStorage : IDisposable
    {
        public FolderInfo RootFolder => throw new NotSupportedException();
        public MessageStore Store => throw new NotSupportedException();

        public static PersonalStorage FromFile(string path)
        {
            return FromFile(path, false);
        }

        public static PersonalStorage FromFile(string path, bool writable)
        {
            throw new NotSupportedException("Reading PST files is not written yet.");
        }

        public static PersonalStorage Create(string path, FileFormatVersion version)
        {
            throw new NotSupportedException("Writing PST files is not written yet.");
        }

        public MapiMessage ExtractMessage(string entryIdString)
        {
            throw new NotSupportedException();
        }

        public MapiMessage ExtractMessage(byte[] entryId)
        {
            throw new NotSupportedException();
        }

        public MapiMessage ExtractMessage(MessageInfo messageInfo)
        {
            throw new NotSupportedException();
        }

        public void SplitInto(long chunkSize, string partPrefix, string folder)
        {
            throw new NotSupportedException();
        }

        public void Dispose()
        {
        }
    }
}
