// Stand-in for Aspose.Email (paid library, not available here): MS-PST node database (NDB) layer, written from the MS-PST specification.
namespace Aspose.Email.Storage.Pst.Ndb;

/// <summary>Encoding of external data blocks (MS-PST 2.2.2.6 bCryptMethod, 5.1 and 5.2).</summary>
internal static class Crypt
{
    public const byte None = 0x00;
    public const byte Permute = 0x01;
    public const byte Cyclic = 0x02;

    // mpbbCrypt from MS-PST 5.1: mpbbR (first 256 bytes) and mpbbS (next 256); mpbbI (last 256) is the inverse of mpbbR.
    private static readonly byte[] R = Convert.FromHexString(
        "41361362A8216EBBF416CC047F64E85D1EF2CB2A74C55E35D295479E962D9A88" +
        "4C7D843FDBAC31B6485FF6C4D8398BE7233B388EC8C1DF25B120A546604E9CFB" +
        "AAD35651457C550007C92B9D859B09A08FADB30F63AB894BD7A7155A716642BF" +
        "264A6B98FAEA7753B270052CFD593A867ECE06EB827857C78D43AFB41CD45BCD" +
        "E2E9274FC3087280CFB0EFF5286DBE304D3492D50E3C2232E5E4F99FC2D10A81" +
        "12E1EE918376E397E6618A1779A4B7DC907A5C8C02A6CA69DE501A1193B95287" +
        "58FCED1D37491B6AE0293399BD6CD994F340546FF0C673B8D63E6518441FDD67" +
        "10F10C19ECAE03A1147BA90BFFF8A3C0A201F72EBC2468750DFEBA2FB5D0DA3D");

    private static readonly byte[] S = Convert.FromHexString(
        "14530F56B3C87A9CEB65481716159F02CC547C83000D0C0BA262A876DBD9EDC7" +
        "C5A4DCAC8574D6D0A79BAE9A967166C36399B8DD73928E847DA55ED15D93B157" +
        "5150808952944F4E0A6BBC8D7F6E47464140440111CB033FF7F4E1A98F3C3AF9" +
        "FBF0193082092EC99DA08649EE6F4D6DC42D813425871B88AAFC06A11238FD4C" +
        "4272641337246A757743FFE6B44B365CE4D8353D45B92CECB7312B290768A30E" +
        "697B189E2139BE281A5B78F523CA2AB0AF3EFE048CE7E5983295D3F64AE8A6EA" +
        "E9F3D52F7020F21F0567AD5510CECDE3273BDABAD7C226D4911DD21C2233F8FA" +
        "F15AEFCF90B68BB5BDC0BF08971E6CE261E0C6C159ABBB58DE5FDF60797EB28A");

    private static readonly byte[] I = Invert(R);

    public static bool IsSupported(byte method) => method is None or Permute or Cyclic;

    public static void Encode(Span<byte> data, byte method, ulong bid) => Apply(data, method, bid, true);

    public static void Decode(Span<byte> data, byte method, ulong bid) => Apply(data, method, bid, false);

    private static void Apply(Span<byte> data, byte method, ulong bid, bool encode)
    {
        if (method == Permute)
        {
            byte[] table = encode ? R : I;
            for (int i = 0; i < data.Length; i++)
            {
                data[i] = table[data[i]];
            }
        }
        else if (method == Cyclic)
        {
            // CryptCyclic (5.2) keyed with the low 32 bits of the block's BID; the same operation encodes and decodes.
            uint key = (uint)bid;
            ushort w = (ushort)(key ^ (key >> 16));
            for (int i = 0; i < data.Length; i++)
            {
                byte b = (byte)(data[i] + (byte)w);
                b = R[b];
                b = (byte)(b + (byte)(w >> 8));
                b = S[b];
                b = (byte)(b - (byte)(w >> 8));
                b = I[b];
                data[i] = (byte)(b - (byte)w);
                w++;
            }
        }
    }

    private static byte[] Invert(byte[] table)
    {
        var inverse = new byte[256];
        for (int i = 0; i < 256; i++)
        {
            inverse[table[i]] = (byte)i;
        }
        return inverse;
    }
}
