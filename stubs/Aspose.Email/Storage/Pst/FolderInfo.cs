// Stand-in for Aspose.Email (paid library, not available here): a folder of a PST file.
using Aspose.Email.Mapi;

namespace Aspose.Email.Storage.Pst
{
    public sealed class FolderInfo
    {
        private readonly PstStore store;
        private readonly uint nid;

        internal FolderInfo(PstStore store, uint nid)
        {
            this.store = store;
            this.nid = nid;
            store.GetFolder(nid);
        }

        private MapiPropertyCollection Properties => store.GetFolder(nid);

        public string DisplayName => Properties.GetString(0x3001) ?? string.Empty;
        public string ContainerClass => Properties.GetString(0x3613) ?? string.Empty;
        public int ContentCount => Properties.GetInt32(0x3602) ?? 0;
        public int ContentUnreadCount => Properties.GetInt32(0x3603) ?? 0;

        /// <summary>The folders listed in this folder's hierarchy table; never null. Folders that do not decode are left out.</summary>
        public IList<FolderInfo> GetSubFolders()
        {
            var folders = new List<FolderInfo>();
            foreach (uint child in store.GetSubfolderNids(nid))
            {
                try
                {
                    folders.Add(new FolderInfo(store, child));
                }
                catch (InvalidDataException)
                {
                }
            }

            return folders;
        }

        public FolderInfo? GetSubFolder(string name)
        {
            return GetSubFolders().FirstOrDefault(f => string.Equals(f.DisplayName, name, StringComparison.OrdinalIgnoreCase));
        }

        public FolderInfo AddSubFolder(string name)
        {
            return AddSubFolder(name, null);
        }

        /// <summary>
        /// Adds a subfolder; a subfolder of that name that is already there (such as the folders a
        /// new store starts with) is returned instead, so copies of a store merge into them.
        /// </summary>
        public FolderInfo AddSubFolder(string name, string? containerClass)
        {
            return GetSubFolder(name ?? string.Empty) ?? new FolderInfo(store, store.AddFolder(nid, name ?? string.Empty, containerClass));
        }

        /// <summary>One MessageInfo per contents-table row. The table is read here, so a damaged one throws from this call.</summary>
        public IEnumerable<MessageInfo> EnumerateMessages()
        {
            return store.GetContents(nid).Select(row => new MessageInfo(store.EntryId(row.RowId), row.Values)).ToList();
        }

        /// <summary>The folder's messages, read one by one; a message that does not decode is skipped.</summary>
        public IEnumerable<MapiMessage> EnumerateMapiMessages()
        {
            foreach (var info in EnumerateMessages())
            {
                MapiMessage message;
                try
                {
                    message = store.ReadMessage(info.Nid);
                }
                catch (Exception ex) when (ex is InvalidDataException or ArgumentException)
                {
                    continue;
                }

                yield return message;
            }
        }

        public void AddMessage(MapiMessage message)
        {
            store.AddMessage(nid, message ?? throw new ArgumentNullException(nameof(message)));
        }

        public void AddMapiMessageItem(IMapiMessageItem item)
        {
            var message = item switch
            {
                MapiMessage m => m,
                MapiCalendar calendar => calendar.Message,
                MapiContact contact => contact.Message,
                _ => throw new ArgumentException("Not an item of this library.", nameof(item))
            };
            store.AddMessage(nid, message);
        }

        public void ChangeDisplayName(string displayName)
        {
            store.RenameFolder(nid, displayName ?? string.Empty);
        }
    }
}
