// Stand-in for Aspose.Email (paid library, not available here): the messaging layer of MS-PST 2.4 (store, folders, messages) over the NDB and LTP layers.
using System.Buffers.Binary;
using Aspose.Email.Mapi;
using Aspose.Email.Storage.Pst.Ltp;
using Aspose.Email.Storage.Pst.Ndb;

namespace Aspose.Email.Storage.Pst
{
    internal sealed class PstStore : IDisposable
    {
        public const uint MessageStoreNid = 0x21;
        public const uint NameMapNid = 0x61;
        public const uint RootFolderNid = 0x122;
        private const uint NormalFolderType = 0x02;
        private const uint NormalMessageType = 0x04;
        private const uint HierarchyTableType = 0x0D;
        private const uint ContentsTableType = 0x0E;
        private const uint AssociatedContentsTableType = 0x0F;
        private const uint RecipientTableNid = 0x692;
        private const uint AttachmentTableNid = 0x671;

        private static readonly (uint Type, uint Template, uint[] Columns)[] FolderTables =
        {
            (HierarchyTableType, 0x60D, PstTags.HierarchyColumns),
            (ContentsTableType, 0x60E, PstTags.ContentsColumns),
            (AssociatedContentsTableType, 0x60F, PstTags.AssociatedContentsColumns)
        };

        private readonly NodeDatabase db;
        private readonly Dictionary<uint, MapiPropertyCollection> folders = new Dictionary<uint, MapiPropertyCollection>();
        private readonly Dictionary<uint, TableContext> tables = new Dictionary<uint, TableContext>();
        private readonly HashSet<uint> changedTables = new HashSet<uint>();
        private readonly Dictionary<uint, List<uint>> templates = new Dictionary<uint, List<uint>>();
        private byte[] providerUid = new byte[16];
        private NameIdMap names = new NameIdMap();

        private PstStore(NodeDatabase db)
        {
            this.db = db;
        }

        /// <summary>Opens a file and checks that its message store, name map and root folder decode.</summary>
        public static PstStore Open(string path, bool writable)
        {
            var db = NodeDatabase.Open(path, writable);
            var store = new PstStore(db);
            try
            {
                if (!db.Contains(MessageStoreNid) || !db.Contains(RootFolderNid))
                {
                    throw new InvalidDataException("The file has no message store or no root folder.");
                }

                var storeProperties = store.ReadPc(MessageStoreNid);
                if (storeProperties.TryGetValue(PstTags.RecordKey, out var key) && key.Data.Length == 16)
                {
                    store.providerUid = key.Data;
                }

                if (db.Contains(NameMapNid))
                {
                    store.names = NameIdMap.Read(store.ReadPc(NameMapNid));
                }

                store.GetFolder(RootFolderNid);
                return store;
            }
            catch
            {
                // Nothing was changed, so closing writes nothing.
                db.Dispose();
                throw;
            }
        }

        /// <summary>A new store with the nodes of MS-PST 2.7.1 and the folders of 2.7.3.4.</summary>
        public static PstStore Create(string path)
        {
            var store = new PstStore(NodeDatabase.Create(path));
            store.providerUid = Guid.NewGuid().ToByteArray();
            store.WritePc(MessageStoreNid, 0, new[]
            {
                new MapiProperty(PstTags.RecordKey, store.providerUid),
                MapiProperty.FromString(PstTags.DisplayName, "Personal Folders"),
                new MapiProperty(PstTags.IpmSubTreeEntryId, store.EntryId(0x8022)),
                new MapiProperty(PstTags.IpmWastebasketEntryId, store.EntryId(0x8062)),
                new MapiProperty(PstTags.FinderEntryId, store.EntryId(0x8042))
            });
            store.WritePc(NameMapNid, 0, store.names.ToProperties());
            foreach (uint queue in new uint[] { 0x1E1, 0x201 })
            {
                // The search management queue and search activity list, both empty.
                store.db.WriteNode(queue, 0, Array.Empty<byte[]>(), new Dictionary<uint, SubnodeEntry>());
            }

            foreach (var (nid, columns) in new[]
            {
                (0x60Du, PstTags.HierarchyColumns), (0x60Eu, PstTags.ContentsColumns), (0x60Fu, PstTags.AssociatedContentsColumns),
                (0x610u, PstTags.SearchContentsColumns), (0x671u, PstTags.AttachmentColumns), (0x692u, PstTags.RecipientColumns)
            })
            {
                store.tables[nid] = new TableContext(columns);
                store.changedTables.Add(nid);
            }

            store.CreateFolder(RootFolderNid, RootFolderNid, string.Empty, null);
            store.CreateFolder(0x8022, RootFolderNid, "Top of Personal Folders", null);
            store.CreateFolder(0x8042, RootFolderNid, "Search Root", null);
            store.CreateFolder(0x2223, RootFolderNid, "SPAM Search Folder 2", null);
            store.CreateFolder(0x8062, 0x8022, "Deleted Items", null);
            return store;
        }

        public string DisplayName => ReadPc(MessageStoreNid).GetString(0x3001) ?? string.Empty;

        public void SetStoreDisplayName(string name)
        {
            EnsureWritable();
            var properties = ReadPc(MessageStoreNid);
            properties.Set(MapiProperty.FromString(PstTags.DisplayName, name));
            WritePc(MessageStoreNid, db.GetParentNid(MessageStoreNid), properties.Values);
        }

        /// <summary>The 24-byte EntryID of a node: 4 zero flag bytes, the store's provider UID and the NID.</summary>
        public byte[] EntryId(uint nid)
        {
            var entryId = new byte[24];
            providerUid.CopyTo(entryId, 4);
            BinaryPrimitives.WriteUInt32LittleEndian(entryId.AsSpan(20), nid);
            return entryId;
        }

        public static uint NidFromEntryId(byte[] entryId)
        {
            if (entryId == null || entryId.Length < 24)
            {
                throw new ArgumentException("An entry id of this store has 24 bytes.", nameof(entryId));
            }

            return BinaryPrimitives.ReadUInt32LittleEndian(entryId.AsSpan(entryId.Length - 4));
        }

        // ---- folders ----

        public MapiPropertyCollection GetFolder(uint nid)
        {
            if (!folders.TryGetValue(nid, out var properties))
            {
                properties = ReadPc(nid);
                folders[nid] = properties;
            }

            return properties;
        }

        public IReadOnlyList<uint> GetSubfolderNids(uint nid)
        {
            uint hierarchy = TableNid(nid, HierarchyTableType);
            if (!db.Contains(hierarchy) && !tables.ContainsKey(hierarchy))
            {
                return Array.Empty<uint>();
            }

            return GetTable(hierarchy).Rows.Select(r => r.RowId).Where(n => n != nid && db.Contains(n)).ToList();
        }

        /// <summary>The contents table rows of a folder; throws when the table does not decode.</summary>
        public IReadOnlyList<TableRow> GetContents(uint nid)
        {
            uint contents = TableNid(nid, ContentsTableType);
            if (!db.Contains(contents) && !tables.ContainsKey(contents))
            {
                if ((nid & 0x1F) == NormalFolderType)
                {
                    throw new InvalidDataException($"Folder 0x{nid:X} has no contents table.");
                }

                return Array.Empty<TableRow>();
            }

            return GetTable(contents).Rows;
        }

        public uint AddFolder(uint parentNid, string name, string? containerClass)
        {
            EnsureWritable();
            uint nid;
            do
            {
                nid = db.AllocateNid(NormalFolderType);
            }
            while (FolderTables.Any(t => db.Contains(TableNid(nid, t.Type))));

            CreateFolder(nid, parentNid, name, containerClass);
            return nid;
        }

        public void RenameFolder(uint nid, string name)
        {
            EnsureWritable();
            SetFolderProperties(nid, MapiProperty.FromString(PstTags.DisplayName, name));
        }

        private void CreateFolder(uint nid, uint parentNid, string name, string? containerClass)
        {
            var properties = new MapiPropertyCollection();
            properties.Set(MapiProperty.FromString(PstTags.DisplayName, name));
            properties.Set(MapiProperty.FromInt32(PstTags.ContentCount, 0));
            properties.Set(MapiProperty.FromInt32(PstTags.ContentUnreadCount, 0));
            properties.Set(MapiProperty.FromBoolean(PstTags.Subfolders, false));
            if (!string.IsNullOrEmpty(containerClass))
            {
                properties.Set(MapiProperty.FromString(PstTags.ContainerClass, containerClass));
            }

            WritePc(nid, parentNid, properties.Values);
            folders[nid] = properties;
            foreach (var (type, template, columns) in FolderTables)
            {
                uint table = TableNid(nid, type);
                tables[table] = new TableContext(TemplateColumns(template, columns));
                changedTables.Add(table);
            }

            if (parentNid != nid)
            {
                var hierarchy = GetTable(TableNid(parentNid, HierarchyTableType));
                hierarchy.Rows.Add(new TableRow(nid, Copy(properties)));
                changedTables.Add(TableNid(parentNid, HierarchyTableType));
                if (!GetFolder(parentNid).TryGetValue(PstTags.Subfolders, out var has) || !has.GetBoolean())
                {
                    SetFolderProperties(parentNid, MapiProperty.FromBoolean(PstTags.Subfolders, true));
                }
            }
        }

        /// <summary>Changes folder properties in its PC and in its row of the parent's hierarchy table.</summary>
        private void SetFolderProperties(uint nid, params MapiProperty[] changes)
        {
            var properties = GetFolder(nid);
            foreach (var change in changes)
            {
                properties.Set(change);
            }

            uint parent = db.GetParentNid(nid);
            WritePc(nid, parent, properties.Values);
            uint hierarchy = TableNid(parent, HierarchyTableType);
            if (parent == nid || (!db.Contains(hierarchy) && !tables.ContainsKey(hierarchy)))
            {
                return;
            }

            var table = GetTable(hierarchy);
            var row = table.Rows.FirstOrDefault(r => r.RowId == nid);
            if (row != null)
            {
                foreach (var change in changes)
                {
                    row.Values.Set(change);
                }

                changedTables.Add(hierarchy);
            }
        }

        // ---- messages ----

        public MapiMessage ReadMessage(uint nid)
        {
            if ((nid & 0x1F) == 0 || !db.Contains(nid))
            {
                throw new ArgumentException($"The store has no message 0x{nid:X}.");
            }

            var subnodes = db.ReadSubnodes(nid);
            var message = new MapiMessage(Named(PropertyContext.Read(db.ReadBlocks(nid), subnodes)));
            if (subnodes.TryGetValue(RecipientTableNid, out var recipients))
            {
                foreach (var row in TableContext.Read(recipients.Blocks, Merge(recipients.Subnodes, subnodes)).Rows)
                {
                    message.Recipients.Add(Named(row.Values));
                }
            }

            if (subnodes.TryGetValue(AttachmentTableNid, out var attachments))
            {
                foreach (var row in TableContext.Read(attachments.Blocks, Merge(attachments.Subnodes, subnodes)).Rows)
                {
                    if (subnodes.TryGetValue(row.RowId, out var attachment))
                    {
                        var properties = PropertyContext.Read(attachment.Blocks, Merge(attachment.Subnodes, subnodes));
                        message.Attachments.Add(new MapiAttachment(Named(properties)));
                    }
                }
            }

            return message;
        }

        /// <summary>Writes a copy of the message into the folder, with its row in the contents table.</summary>
        public uint AddMessage(uint folderNid, MapiMessage message)
        {
            EnsureWritable();
            uint nid = db.AllocateNid(NormalMessageType);
            var subnodes = new SubnodeBuilder();
            var properties = Remap(message.Properties.Values);
            if (message.Attachments.Count > 0)
            {
                // MSGFLAG_HASATTACH and PidTagHasAttachments follow the attachments actually written.
                int messageFlags = properties.GetInt32(0x0E07) ?? 0;
                properties.Set(MapiProperty.FromInt32(PstTags.MessageFlags, messageFlags | 0x10));
                properties.Set(MapiProperty.FromBoolean(PstTags.HasAttachments, true));
            }

            var recipientRows = message.Recipients.Select(r => Remap(r.Values)).ToList();
            var recipientTable = new TableContext(TemplateColumns(RecipientTableNid, PstTags.RecipientColumns)
                .Concat(recipientRows.SelectMany(r => r.Keys.Select(k => (uint)k))));
            for (int i = 0; i < recipientRows.Count; i++)
            {
                recipientTable.Rows.Add(new TableRow((uint)i, recipientRows[i]));
            }

            var recipientSubnodes = new SubnodeBuilder();
            subnodes.Add(RecipientTableNid, recipientTable.Write(recipientSubnodes), recipientSubnodes.Map);

            if (message.Attachments.Count > 0)
            {
                var attachmentTable = new TableContext(TemplateColumns(AttachmentTableNid, PstTags.AttachmentColumns));
                foreach (var attachment in message.Attachments)
                {
                    var attachmentProperties = Remap(attachment.Properties.Values);
                    var attachmentSubnodes = new SubnodeBuilder();
                    var blocks = PropertyContext.Write(attachmentProperties.Values, attachmentSubnodes);
                    uint attachmentNid = subnodes.AddNew(0x05, blocks, attachmentSubnodes.Map);
                    attachmentTable.Rows.Add(new TableRow(attachmentNid, attachmentProperties));
                }

                var tableSubnodes = new SubnodeBuilder();
                subnodes.Add(AttachmentTableNid, attachmentTable.Write(tableSubnodes), tableSubnodes.Map);
            }

            db.WriteNode(nid, folderNid, PropertyContext.Write(properties.Values, subnodes), subnodes.Map);

            // The contents row keeps only the table's columns (not the body and other large values).
            uint contents = TableNid(folderNid, ContentsTableType);
            var table = GetTable(contents);
            var columnIds = table.Columns.Select(t => (ushort)(t >> 16)).ToHashSet();
            var row = new MapiPropertyCollection();
            foreach (var property in properties.Values.Where(p => columnIds.Contains(p.Id)))
            {
                row[property.Tag] = property;
            }

            table.Rows.Add(new TableRow(nid, row));
            changedTables.Add(contents);

            var folder = GetFolder(folderNid);
            bool read = properties.TryGetValue(PstTags.MessageFlags, out var flags) && (flags.GetLong() & 1) != 0;
            SetFolderProperties(folderNid,
                MapiProperty.FromInt32(PstTags.ContentCount, (folder.GetInt32(0x3602) ?? 0) + 1),
                MapiProperty.FromInt32(PstTags.ContentUnreadCount, (folder.GetInt32(0x3603) ?? 0) + (read ? 0 : 1)));
            return nid;
        }

        /// <summary>A rough size of the message once written, for splitting files by size.</summary>
        public static long EstimateSize(MapiMessage message)
        {
            long size = 1024;
            foreach (var set in message.Recipients.Append(message.Properties).Concat(message.Attachments.Select(a => a.Properties)))
            {
                size += 256 + set.Values.Sum(p => p.Data.Length + 16L + (p.ObjectNode?.Blocks.Sum(b => (long)b.Length) ?? 0));
            }

            return size + size / 8;
        }

        public long EstimateFileSize()
        {
            return db.EstimateSize();
        }

        // ---- LTP access ----

        public MapiPropertyCollection ReadPc(uint nid)
        {
            if (!db.Contains(nid))
            {
                throw new InvalidDataException($"Node 0x{nid:X} is missing.");
            }

            return Named(PropertyContext.Read(db.ReadBlocks(nid), db.ReadSubnodes(nid)));
        }

        private void WritePc(uint nid, uint parentNid, IEnumerable<MapiProperty> properties)
        {
            var subnodes = new SubnodeBuilder();
            db.WriteNode(nid, parentNid, PropertyContext.Write(properties, subnodes), subnodes.Map);
        }

        private TableContext GetTable(uint nid)
        {
            if (!tables.TryGetValue(nid, out var table))
            {
                if (!db.Contains(nid))
                {
                    throw new InvalidDataException($"Table 0x{nid:X} is missing.");
                }

                table = TableContext.Read(db.ReadBlocks(nid), db.ReadSubnodes(nid));
                foreach (var row in table.Rows)
                {
                    Named(row.Values);
                }

                if (db.IsWritable)
                {
                    tables[nid] = table;
                }
            }

            return table;
        }

        private List<uint> TemplateColumns(uint templateNid, uint[] defaults)
        {
            if (!templates.TryGetValue(templateNid, out var columns))
            {
                columns = defaults.ToList();
                try
                {
                    if (tables.ContainsKey(templateNid) || db.Contains(templateNid))
                    {
                        columns = GetTable(templateNid).Columns.ToList();
                    }
                }
                catch (InvalidDataException)
                {
                    // A damaged template: the columns of the specification are used instead.
                }

                templates[templateNid] = columns;
            }

            return columns;
        }

        /// <summary>Attaches the names of named properties (ids from 0x8000) from this file's map.</summary>
        private MapiPropertyCollection Named(MapiPropertyCollection properties)
        {
            foreach (var property in properties.Values.Where(p => p.Id >= 0x8000).ToList())
            {
                properties[property.Tag] = property.WithTag((uint)property.Tag, names.Get(property.Id));
            }

            return properties;
        }

        /// <summary>The properties with named ones moved to this file's ids; unnamed ones from 0x8000 are dropped.</summary>
        private MapiPropertyCollection Remap(IEnumerable<MapiProperty> properties)
        {
            var result = new MapiPropertyCollection();
            foreach (var property in properties)
            {
                if (property.Id < 0x8000)
                {
                    result[property.Tag] = property;
                }
                else if (property.Name != null)
                {
                    uint tag = ((uint)names.GetOrAdd(property.Name) << 16) | property.Type;
                    result[tag] = property.WithTag(tag, property.Name);
                }
            }

            return result;
        }

        private static MapiPropertyCollection Copy(MapiPropertyCollection properties)
        {
            var copy = new MapiPropertyCollection();
            foreach (var (tag, value) in properties)
            {
                copy[tag] = value;
            }

            return copy;
        }

        private static IReadOnlyDictionary<uint, SubnodeEntry> Merge(IReadOnlyDictionary<uint, SubnodeEntry> own, IReadOnlyDictionary<uint, SubnodeEntry> parent)
        {
            if (own.Count == 0)
            {
                return parent;
            }

            var merged = new Dictionary<uint, SubnodeEntry>(parent);
            foreach (var (nid, entry) in own)
            {
                merged[nid] = entry;
            }

            return merged;
        }

        private static uint TableNid(uint folderNid, uint type)
        {
            return (folderNid & ~0x1Fu) | type;
        }

        private void EnsureWritable()
        {
            if (!db.IsWritable)
            {
                throw new InvalidOperationException("The PST file was opened for reading only.");
            }
        }

        // ---- saving ----

        /// <summary>Writes the changed tables and name map into the database (still in memory).</summary>
        public void WritePending()
        {
            foreach (uint nid in changedTables)
            {
                var subnodes = new SubnodeBuilder();
                db.WriteNode(nid, db.Contains(nid) ? db.GetParentNid(nid) : 0, tables[nid].Write(subnodes), subnodes.Map);
            }

            changedTables.Clear();
            if (names.Changed)
            {
                WritePc(NameMapNid, db.Contains(NameMapNid) ? db.GetParentNid(NameMapNid) : 0, names.ToProperties());
                names.Changed = false;
            }
        }

        public void Dispose()
        {
            if (db.IsWritable)
            {
                WritePending();
            }

            db.Dispose();
        }
    }
}
