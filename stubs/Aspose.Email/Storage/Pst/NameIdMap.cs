// Stand-in for Aspose.Email (paid library, not available here): the name-to-id map of MS-PST 2.4.7 (named properties), read and written.
using System.Buffers.Binary;
using System.Text;
using Aspose.Email.Mapi;
using Aspose.Email.Storage.Pst.Ndb;

namespace Aspose.Email.Storage.Pst
{
    /// <summary>A named property: a property set GUID with a numeric id (Name null) or a string name.</summary>
    internal sealed record NamedProperty(Guid Guid, uint Lid, string? Name)
    {
        public static readonly Guid PsMapi = new Guid("00020328-0000-0000-C000-000000000046");
        public static readonly Guid PsPublicStrings = new Guid("00020329-0000-0000-C000-000000000046");
        public static readonly Guid Appointment = new Guid("00062002-0000-0000-C000-000000000046");
        public static readonly Guid Address = new Guid("00062004-0000-0000-C000-000000000046");
    }

    /// <summary>
    /// The map at NID 0x61: a PC with the GUID stream (0x0002), the entry stream (0x0003) of 8-byte
    /// NAMEID records (dwPropertyID, N | wGuid &lt;&lt; 1, wPropIdx), the string stream (0x0004) and the
    /// hash buckets (0x1000 + n). A named property's id is 0x8000 + wPropIdx.
    /// </summary>
    internal sealed class NameIdMap
    {
        public const uint BucketCountTag = 0x00010003;
        private const uint GuidStreamTag = 0x00020102;
        private const uint EntryStreamTag = 0x00030102;
        private const uint StringStreamTag = 0x00040102;

        private readonly List<Guid> guids = new List<Guid>();
        private readonly Dictionary<ushort, NamedProperty> byId = new Dictionary<ushort, NamedProperty>();
        private readonly Dictionary<NamedProperty, ushort> byName = new Dictionary<NamedProperty, ushort>();
        private readonly MapiPropertyCollection other = new MapiPropertyCollection();

        public bool Changed { get; set; }

        public static NameIdMap Read(MapiPropertyCollection properties)
        {
            var map = new NameIdMap();
            foreach (var property in properties.Values)
            {
                if (property.Id == 0x0001 || (property.Id > 0x0004 && property.Id < 0x1000))
                {
                    map.other[property.Tag] = property;
                }
            }

            var guidStream = properties.TryGetValue(GuidStreamTag, out var g) ? g.Data : Array.Empty<byte>();
            var entryStream = properties.TryGetValue(EntryStreamTag, out var e) ? e.Data : Array.Empty<byte>();
            var stringStream = properties.TryGetValue(StringStreamTag, out var s) ? s.Data : Array.Empty<byte>();
            for (int i = 0; i + 16 <= guidStream.Length; i += 16)
            {
                map.guids.Add(new Guid(guidStream.AsSpan(i, 16)));
            }

            for (int i = 0; i + 8 <= entryStream.Length; i += 8)
            {
                uint propertyId = BinaryPrimitives.ReadUInt32LittleEndian(entryStream.AsSpan(i));
                ushort guidAndKind = BinaryPrimitives.ReadUInt16LittleEndian(entryStream.AsSpan(i + 4));
                ushort index = BinaryPrimitives.ReadUInt16LittleEndian(entryStream.AsSpan(i + 6));
                int guidIndex = guidAndKind >> 1;
                Guid guid;
                if (guidIndex == 1)
                {
                    guid = NamedProperty.PsMapi;
                }
                else if (guidIndex == 2)
                {
                    guid = NamedProperty.PsPublicStrings;
                }
                else if (guidIndex >= 3 && guidIndex - 3 < map.guids.Count)
                {
                    guid = map.guids[guidIndex - 3];
                }
                else
                {
                    continue;
                }

                NamedProperty name;
                if ((guidAndKind & 1) == 0)
                {
                    name = new NamedProperty(guid, propertyId, null);
                }
                else
                {
                    if (propertyId + 4 > stringStream.Length)
                    {
                        continue;
                    }

                    int length = BinaryPrimitives.ReadInt32LittleEndian(stringStream.AsSpan((int)propertyId));
                    if (length < 0 || propertyId + 4 + length > stringStream.Length)
                    {
                        continue;
                    }

                    name = new NamedProperty(guid, 0, Encoding.Unicode.GetString(stringStream, (int)propertyId + 4, length));
                }

                map.Add((ushort)(0x8000 + index), name);
            }

            return map;
        }

        public NamedProperty? Get(ushort id)
        {
            return byId.TryGetValue(id, out var name) ? name : null;
        }

        /// <summary>The id of the named property in this file, added to the map when new.</summary>
        public ushort GetOrAdd(NamedProperty name)
        {
            if (byName.TryGetValue(name, out var id))
            {
                return id;
            }

            id = (ushort)(byId.Count == 0 ? 0x8000 : byId.Keys.Max() + 1);
            if (id == 0xFFFF || id < 0x8000)
            {
                throw new InvalidOperationException("The file's named property map is full.");
            }

            Add(id, name);
            Changed = true;
            return id;
        }

        /// <summary>The PC of the map, with streams and hash buckets rebuilt.</summary>
        public IEnumerable<MapiProperty> ToProperties()
        {
            int bucketCount = other.TryGetValue(BucketCountTag, out var count) ? (int)count.GetLong() : 251;
            bucketCount = bucketCount > 0 ? bucketCount : 251;
            var result = other.Values.Where(p => p.Tag != BucketCountTag).ToList();
            result.Add(MapiProperty.FromInt32(BucketCountTag, bucketCount));

            var entries = new MemoryStream();
            var strings = new MemoryStream();
            var buckets = new Dictionary<int, MemoryStream>();
            foreach (var (id, name) in byId.OrderBy(p => p.Key))
            {
                int guidIndex = GuidIndex(name.Guid);
                uint propertyId = name.Lid;
                uint hashKey = name.Lid;
                if (name.Name != null)
                {
                    var text = Encoding.Unicode.GetBytes(name.Name);
                    propertyId = (uint)strings.Length;
                    hashKey = Crc32.Compute(text);
                    strings.Write(BitConverter.GetBytes(text.Length));
                    strings.Write(text);
                    while (strings.Length % 4 != 0)
                    {
                        strings.WriteByte(0);
                    }
                }

                ushort guidAndKind = (ushort)((guidIndex << 1) | (name.Name != null ? 1 : 0));
                entries.Write(Record(propertyId, guidAndKind, (ushort)(id - 0x8000)));
                int bucket = (int)((hashKey ^ guidAndKind) % (uint)bucketCount);
                if (!buckets.TryGetValue(bucket, out var stream))
                {
                    buckets[bucket] = stream = new MemoryStream();
                }

                stream.Write(Record(hashKey, guidAndKind, (ushort)(id - 0x8000)));
            }

            result.Add(new MapiProperty(GuidStreamTag, guids.SelectMany(g => g.ToByteArray()).ToArray()));
            result.Add(new MapiProperty(EntryStreamTag, entries.ToArray()));
            result.Add(new MapiProperty(StringStreamTag, strings.ToArray()));
            foreach (var (bucket, stream) in buckets)
            {
                result.Add(new MapiProperty((uint)((0x1000 + bucket) << 16) | 0x0102, stream.ToArray()));
            }

            return result;
        }

        private void Add(ushort id, NamedProperty name)
        {
            byId[id] = name;
            byName.TryAdd(name, id);
        }

        private int GuidIndex(Guid guid)
        {
            if (guid == NamedProperty.PsMapi)
            {
                return 1;
            }

            if (guid == NamedProperty.PsPublicStrings)
            {
                return 2;
            }

            int index = guids.IndexOf(guid);
            if (index < 0)
            {
                guids.Add(guid);
                index = guids.Count - 1;
            }

            return index + 3;
        }

        private static byte[] Record(uint propertyId, ushort guidAndKind, ushort index)
        {
            var record = new byte[8];
            BinaryPrimitives.WriteUInt32LittleEndian(record, propertyId);
            BinaryPrimitives.WriteUInt16LittleEndian(record.AsSpan(4), guidAndKind);
            BinaryPrimitives.WriteUInt16LittleEndian(record.AsSpan(6), index);
            return record;
        }
    }
}
