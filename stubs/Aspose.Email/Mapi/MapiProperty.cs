// Stand-in for Aspose.Email (paid library, not available here): MAPI property values.
namespace Aspose.Email.Mapi
{
    public sealed class MapiProperty
    {
        public long Tag { get; }

        public MapiProperty(long tag)
        {
            Tag = tag;
        }

        public bool GetBoolean()
        {
            throw new NotSupportedException("Property values are not written yet.");
        }

        public long GetLong()
        {
            throw new NotSupportedException("Property values are not written yet.");
        }
    }

    public sealed class MapiPropertyCollection : Dictionary<long, MapiProperty>
    {
    }
}
