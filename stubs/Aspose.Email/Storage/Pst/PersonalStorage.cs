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
        private readonly PstStore store;

        internal MessageStore(PstStore store)
        {
            this.store = store;
        }

        /// <summary>Renames the store (PidTagDisplayName of the message store).</summary>
        public void ChangeDisplayName(string displayName)
        {
            store.SetStoreDisplayName(displayName ?? string.Empty);
        }
    }

    /// <summary>
    /// A Unicode PST file. A file opened for reading is never changed; changes to a writable or new
    /// file reach the disk when the storage is disposed.
    /// </summary>
    public sealed class PersonalStorage : IDisposable
    {
        private readonly PstStore store;
        private bool disposed;

        private PersonalStorage(PstStore store)
        {
            this.store = store;
            try
            {
                RootFolder = new FolderInfo(store, PstStore.RootFolderNid);
                Store = new MessageStore(store);
            }
            catch
            {
                store.Dispose();
                throw;
            }
        }

        public FolderInfo RootFolder { get; }
        public MessageStore Store { get; }

        public static PersonalStorage FromFile(string path)
        {
            return FromFile(path, false);
        }

        /// <summary>Opens a PST file; throws when it is not a sound Unicode PST.</summary>
        public static PersonalStorage FromFile(string path, bool writable)
        {
            return new PersonalStorage(PstStore.Open(path, writable));
        }

        /// <summary>A new, empty PST with the store, root folder and standard folders of a minimal PST.</summary>
        public static PersonalStorage Create(string path, FileFormatVersion version)
        {
            return new PersonalStorage(PstStore.Create(path));
        }

        public MapiMessage ExtractMessage(string entryIdString)
        {
            return ExtractMessage(Convert.FromHexString(entryIdString ?? string.Empty));
        }

        public MapiMessage ExtractMessage(byte[] entryId)
        {
            return store.ReadMessage(PstStore.NidFromEntryId(entryId));
        }

        public MapiMessage ExtractMessage(MessageInfo messageInfo)
        {
            return store.ReadMessage((messageInfo ?? throw new ArgumentNullException(nameof(messageInfo))).Nid);
        }

        /// <summary>
        /// Writes the store into files named prefix + 1, 2, ... + ".pst" in the folder: each holds the whole
        /// folder tree and the next messages for as long as its estimated size stays under the chunk size.
        /// </summary>
        public void SplitInto(long chunkSize, string partPrefix, string folder)
        {
            Directory.CreateDirectory(folder);
            int part = 0;
            int messagesInPart = 0;
            long size = 0;
            PstStore? target = null;
            var folderMap = new Dictionary<uint, uint>();
            try
            {
                void StartPart()
                {
                    target?.Dispose();
                    target = null;
                    part++;
                    target = PstStore.Create(Path.Combine(folder, partPrefix + part + ".pst"));
                    target.SetStoreDisplayName(store.DisplayName);
                    folderMap.Clear();
                    CopyTree(target, PstStore.RootFolderNid, PstStore.RootFolderNid, folderMap);
                    target.WritePending();
                    size = target.EstimateFileSize();
                    messagesInPart = 0;
                }

                StartPart();
                foreach (uint sourceFolder in folderMap.Keys.ToList())
                {
                    foreach (var row in store.GetContents(sourceFolder))
                    {
                        MapiMessage message;
                        try
                        {
                            message = store.ReadMessage(row.RowId);
                        }
                        catch (InvalidDataException)
                        {
                            continue;
                        }

                        long messageSize = PstStore.EstimateSize(message);
                        if (messagesInPart > 0 && size + messageSize > chunkSize)
                        {
                            StartPart();
                        }

                        target!.AddMessage(folderMap[sourceFolder], message);
                        size += messageSize;
                        messagesInPart++;
                    }
                }
            }
            finally
            {
                target?.Dispose();
            }
        }

        public void Dispose()
        {
            if (!disposed)
            {
                disposed = true;
                store.Dispose();
            }
        }

        // Recreates the folder tree under the target root; folders the new file already has (by name) are reused.
        private void CopyTree(PstStore target, uint sourceNid, uint targetNid, Dictionary<uint, uint> map)
        {
            map[sourceNid] = targetNid;
            var source = store.GetFolder(sourceNid);
            if (sourceNid == PstStore.RootFolderNid)
            {
                target.RenameFolder(targetNid, source.GetString(0x3001) ?? string.Empty);
            }

            foreach (uint child in store.GetSubfolderNids(sourceNid))
            {
                MapiPropertyCollection properties;
                try
                {
                    properties = store.GetFolder(child);
                }
                catch (InvalidDataException)
                {
                    continue;
                }

                string name = properties.GetString(0x3001) ?? string.Empty;
                uint existing = target.GetSubfolderNids(targetNid)
                    .FirstOrDefault(n => (target.GetFolder(n).GetString(0x3001) ?? string.Empty) == name);
                uint copy = existing != 0 ? existing : target.AddFolder(targetNid, name, properties.GetString(0x3613));
                CopyTree(target, child, copy, map);
            }
        }
    }
}
