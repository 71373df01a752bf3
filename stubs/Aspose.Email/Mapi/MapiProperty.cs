// Stand-in for Aspose.Email (paid library, not available here): MAPI property values.
using System.Buffers.Binary;
using System.Text;
using Aspose.Email.Storage.Pst;
using Aspose.Email.Storage.Pst.Ltp;
using Aspose.Email.Storage.Pst.Ndb;

namespace Aspose.Email.Mapi
{
    /// <summary>
    /// One property value as stored in a PST: its tag (id &lt;&lt; 16 | type) and its bytes (fixed-size values
    /// little-endian at their natural size, strings UTF-16, multi-valued ones in the PST's MV layout).
    /// </summary>
    public sealed class MapiProperty
    {
        internal MapiProperty(long tag, byte[] data, SubnodeEntry? objectNode = null, NamedProperty? name = null)
        {
            Tag = tag;
            Data = data;
            ObjectNode = objectNode;
            Name = name;
        }

        public long Tag { get; }

        internal ushort Id => (ushort)((uint)Tag >> 16);
        internal ushort Type => (ushort)Tag;
        internal byte[] Data { get; }

        /// <summary>For PtypObject: the subnode holding the object (an embedded message, say).</summary>
        internal SubnodeEntry? ObjectNode { get; }

        /// <summary>For a named property (id 0x8000 and above): its name, from the file's name-to-id map.</summary>
        internal NamedProperty? Name { get; }

        internal MapiProperty WithTag(uint tag, NamedProperty? name)
        {
            return new MapiProperty(tag, Data, ObjectNode, name);
        }

        public bool GetBoolean()
        {
            return Type == PropertyTypes.Boolean ? Data.Length > 0 && Data[0] != 0 : GetLong() != 0;
        }

        public long GetLong()
        {
            switch (Type)
            {
                case PropertyTypes.Boolean:
                    return Data.Length > 0 && Data[0] != 0 ? 1 : 0;
                case PropertyTypes.Integer16:
                    return BinaryPrimitives.ReadInt16LittleEndian(Data);
                case PropertyTypes.Integer32:
                case PropertyTypes.ErrorCode:
                    return BinaryPrimitives.ReadInt32LittleEndian(Data);
                case PropertyTypes.Integer64:
                case PropertyTypes.Currency:
                case PropertyTypes.Time:
                    return BinaryPrimitives.ReadInt64LittleEndian(Data);
                case PropertyTypes.Floating32:
                    return (long)BinaryPrimitives.ReadSingleLittleEndian(Data);
                case PropertyTypes.Floating64:
                case PropertyTypes.FloatingTime:
                    return (long)BinaryPrimitives.ReadDoubleLittleEndian(Data);
                default:
                    throw new InvalidCastException($"Property 0x{Tag:X8} is not a number.");
            }
        }

        /// <summary>The string value; for other types a readable form of the value.</summary>
        public override string ToString()
        {
            switch (Type)
            {
                case PropertyTypes.String:
                case PropertyTypes.String8:
                    return GetString();
                case PropertyTypes.Boolean:
                    return GetBoolean() ? "True" : "False";
                case PropertyTypes.Time:
                    return GetDateTime().ToString("u");
                case PropertyTypes.Floating32:
                    return BinaryPrimitives.ReadSingleLittleEndian(Data).ToString(System.Globalization.CultureInfo.InvariantCulture);
                case PropertyTypes.Floating64:
                    return BinaryPrimitives.ReadDoubleLittleEndian(Data).ToString(System.Globalization.CultureInfo.InvariantCulture);
                case PropertyTypes.Guid:
                    return new Guid(Data).ToString();
                case PropertyTypes.String | PropertyTypes.MultipleFlag:
                case PropertyTypes.String8 | PropertyTypes.MultipleFlag:
                    return string.Join("; ", GetStrings());
                default:
                    return PropertyTypes.FixedSize(Type) is > 0 and <= 8
                        ? GetLong().ToString(System.Globalization.CultureInfo.InvariantCulture)
                        : Convert.ToHexString(Data);
            }
        }

        /// <summary>
        /// Internal in this stub, so code outside the assembly can only reach the text through
        /// ToString; in Aspose.Email, GetString is a public method of MapiProperty.
        /// </summary>
        internal string GetString()
        {
            return Type switch
            {
                PropertyTypes.String => DecodeUnicode(Data),
                PropertyTypes.String8 => Encoding.Latin1.GetString(Data).TrimEnd('\0'),
                _ => ToString()
            };
        }

        internal DateTime GetDateTime()
        {
            if (Type != PropertyTypes.Time || Data.Length < 8)
            {
                return DateTime.MinValue;
            }

            long fileTime = BinaryPrimitives.ReadInt64LittleEndian(Data);
            if (fileTime <= 0 || fileTime > DateTime.MaxValue.ToFileTimeUtc())
            {
                return DateTime.MinValue;
            }

            return DateTime.FromFileTimeUtc(fileTime);
        }

        /// <summary>The values of a multi-valued string property.</summary>
        internal IReadOnlyList<string> GetStrings()
        {
            var items = new List<string>();
            if (Data.Length < 4)
            {
                return items;
            }

            int count = BinaryPrimitives.ReadInt32LittleEndian(Data);
            for (int i = 0; i < count && 4 + i * 4 + 4 <= Data.Length; i++)
            {
                int start = BinaryPrimitives.ReadInt32LittleEndian(Data.AsSpan(4 + i * 4));
                int end = i + 1 < count ? BinaryPrimitives.ReadInt32LittleEndian(Data.AsSpan(8 + i * 4)) : Data.Length;
                if (start < 0 || end > Data.Length || end < start)
                {
                    break;
                }

                var slice = Data.AsSpan(start, end - start).ToArray();
                items.Add(Type == (PropertyTypes.String | PropertyTypes.MultipleFlag) ? DecodeUnicode(slice) : Encoding.Latin1.GetString(slice).TrimEnd('\0'));
            }

            return items;
        }

        internal static MapiProperty FromString(uint tag, string value)
        {
            return new MapiProperty(tag, Encoding.Unicode.GetBytes(value));
        }

        internal static MapiProperty FromInt32(uint tag, int value)
        {
            var data = new byte[4];
            BinaryPrimitives.WriteInt32LittleEndian(data, value);
            return new MapiProperty(tag, data);
        }

        internal static MapiProperty FromBoolean(uint tag, bool value)
        {
            return new MapiProperty(tag, new[] { value ? (byte)1 : (byte)0 });
        }

        internal static MapiProperty FromTime(uint tag, DateTime value)
        {
            var data = new byte[8];
            BinaryPrimitives.WriteInt64LittleEndian(data, value.ToUniversalTime().ToFileTimeUtc());
            return new MapiProperty(tag, data);
        }

        private static string DecodeUnicode(byte[] data)
        {
            return Encoding.Unicode.GetString(data, 0, data.Length & ~1).TrimEnd('\0');
        }
    }

    /// <summary>Property values keyed by their full tag (id &lt;&lt; 16 | type).</summary>
    public sealed class MapiPropertyCollection : Dictionary<long, MapiProperty>
    {
        internal void Set(MapiProperty property)
        {
            // One value per property id: a new type replaces the old one.
            foreach (var key in Keys.Where(k => (ushort)((uint)k >> 16) == property.Id && k != property.Tag).ToList())
            {
                Remove(key);
            }

            this[property.Tag] = property;
        }

        internal MapiProperty? Find(ushort id)
        {
            foreach (var property in Values)
            {
                if (property.Id == id)
                {
                    return property;
                }
            }

            return null;
        }

        internal MapiProperty? FindNamed(NamedProperty name)
        {
            foreach (var property in Values)
            {
                if (property.Name != null && property.Name.Equals(name))
                {
                    return property;
                }
            }

            return null;
        }

        internal string? GetString(ushort id)
        {
            var property = Find(id);
            return property == null ? null : property.GetString();
        }

        internal int? GetInt32(ushort id)
        {
            var property = Find(id);
            return property == null || PropertyTypes.FixedSize(property.Type) is 0 or > 8 ? null : (int)property.GetLong();
        }

        internal DateTime GetTime(ushort id)
        {
            return Find(id)?.GetDateTime() ?? DateTime.MinValue;
        }
    }
}
