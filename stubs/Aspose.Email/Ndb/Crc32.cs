// Stand-in for Aspose.Email (paid library, not available here): MS-PST node database (NDB) layer, written from the MS-PST specification.
namespace Aspose.Email.Storage.Pst.Ndb;

/// <summary>The MS-PST CRC-32 (section 5.3): reflected polynomial 0xEDB88320, initial value 0, no final XOR.</summary>
internal static class Crc32
{
    private static readonly uint[] Table = BuildTable();

    public static uint Compute(ReadOnlySpan<byte> data)
    {
        uint crc = 0;
        foreach (byte b in data)
        {
            crc = Table[(crc ^ b) & 0xFF] ^ (crc >> 8);
        }
        return crc;
    }

    private static uint[] BuildTable()
    {
        var table = new uint[256];
        for (uint i = 0; i < 256; i++)
        {
            uint c = i;
            for (int k = 0; k < 8; k++)
            {
                c = (c & 1) != 0 ? 0xEDB88320u ^ (c >> 1) : c >> 1;
            }
            table[i] = c;
        }
        return table;
    }
}
