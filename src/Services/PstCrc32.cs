/*
 * Computes the table-driven CRC-32 over a slice of a byte array, using a 256-entry table that is
 * built once on first use of the class.
 */
namespace IxsaTra.Services
{
    /// <summary>
    /// The MS-PST CRC-32: the reflected table of polynomial 0xEDB88320, initial value 0 and no
    /// final XOR.
    /// </summary>
    public static class PstCrc32
    {
        private static readonly uint[] Table = BuildTable();

        public static uint Compute(byte[] buffer, int offset, int count)
        {
            uint crc = 0;
            // Because crc starts at 0, a count of 0 returns 0.
            for (int i = offset; i < offset + count; i++)
            {
                crc = Table[(crc ^ buffer[i]) & 0xFF] ^ (crc >> 8);
            }

            return crc;
        }

        private static uint[] BuildTable()
        {
            var table = new uint[256];
            for (uint n = 0; n < 256; n++)
            {
                uint c = n;
                for (int k = 0; k < 8; k++)
                {
                    // Each table entry is n shifted right eight times, XORing in the polynomial
                    // whenever the bit shifted out is 1.
                    c = (c & 1) != 0 ? 0xEDB88320 ^ (c >> 1) : c >> 1;
                }

                table[n] = c;
            }

            return table;
        }
    }
}
