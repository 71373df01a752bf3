// Stand-in for Aspose.Email (paid library, not available here): a folder of a PST file.
using Aspose.Email.Mapi;

namespace Aspose.Email.Storage.Pst
{
    public sealed class FolderInfo
    {
        public string DisplayName => throw new NotSupportedException();
        public string ContainerClass => throw new NotSupportedException();
        public int ContentCount => throw new NotSupportedException();
        public int ContentUnreadCount => throw new NotSupportedException();

        public IList<FolderInfo> GetSubFolders()
        {
            throw new NotSupportedException();
        }

        public FolderInfo GetSubFolder(string name)
        {
            throw new NotSupportedException();
        }

        public FolderInfo AddSubFolder(string name)
        {
            throw new NotSupportedException();
        }

        public FolderInfo AddSubFolder(string name, string containerClass)
        {
            throw new NotSupportedException();
        }

        public IEnumerable<MessageInfo> EnumerateMessages()
        {
            throw new NotSupportedException();
        }

        public IEnumerable<MapiMessage> EnumerateMapiMessages()
        {
            throw new NotSupportedException();
        }

        public void AddMessage(MapiMessage message)
        {
            throw new NotSupportedException();
        }

        public void AddMapiMessageItem(IMapiMessageItem item)
        {
            throw new NotSupportedException();
        }

        public void ChangeDisplayName(string displayName)
        {
            throw new NotSupportedException();
        }
    }
}
