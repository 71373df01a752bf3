// Stand-in for Aspose.Email (paid library, not available here): MS-PST node database (NDB) layer, written from the MS-PST specification.
using System.Buffers.Binary;

namespace Aspose.Email.Storage.Pst.Ndb;

/// <summary>A block reference (BREF, MS-PST 2.2.2.4): the BID and the absolute file offset.</summary>
internal readonly record struct BRef(ulong Bid, ulong Ib);

/// <summary>The Unicode HEADER with its ROOT (MS-PST 2.2.2.5, 2.2.2.6): the fields this layer reads and writes.</summary>
internal sealed class PstHeaderData
{
    public const int Size = 564;
    public const ushort UnicodeVersion = 23;

    public ushort Version { get; set; } = UnicodeVersion;
    public byte CryptMethod { get; set; } = Crypt.Permute;
    public ulong BidNextP { get; set; }
    public ulong BidNextB { get; set; }
    public uint Unique { get; set; }
    public uint[] NidCounters { get; } = new uint[32];
    public ulong FileEof { get; set; }
    public ulong AMapLast { get; set; }
    public ulong AMapFree { get; set; }
    public BRef NbtRoot { get; set; }
    public BRef BbtRoot { get; set; }

    /// <summary>A header for a new file; rgnid starts as the spec prescribes for a new PST.</summary>
    public static PstHeaderData CreateNew()
    {
        var header = new PstHeaderData { Unique = 1 };
        Array.Fill(header.NidCounters, 0x400u);
        header.NidCounters[0x03] = 0x4000;   // NID_TYPE_SEARCH_FOLDER
        header.NidCounters[0x04] = 0x10000;  // NID_TYPE_NORMAL_MESSAGE
        header.NidCounters[0x08] = 0x8000;   // NID_TYPE_ASSOC_MESSAGE
        return header;
    }

    public static PstHeaderData Parse(ReadOnlySpan<byte> h)
    {
        if (h.Length < Size)
        {
            throw new InvalidDataException("Not a PST file: the file is shorter than the PST header.");
        }
        if (BinaryPrimitives.ReadUInt32LittleEndian(h) != 0x4E444221)
        {
            throw new InvalidDataException("Not a PST file: the header magic is not \"!BDN\".");
        }
        if (BinaryPrimitives.ReadUInt16LittleEndian(h[8..]) != 0x4D53)
        {
            throw new InvalidDataException("Not a PST file: the client magic is not \"SM\".");
        }
        ushort version = BinaryPrimitives.ReadUInt16LittleEndian(h[10..]);
        if (version is 14 or 15 || version >= 36)
        {
            throw new NotSupportedException($"PST format version {version} is not supported: only Unicode PST files are supported.");
        }
        if (version < UnicodeVersion)
        {
            throw new InvalidDataException($"Invalid PST header: unknown format version {version}.");
        }
        if (BinaryPrimitives.ReadUInt32LittleEndian(h[4..]) != Crc32.Compute(h.Slice(8, 471)))
        {
            throw new InvalidDataException("Invalid PST header: the partial header CRC does not match.");
        }
        if (BinaryPrimitives.ReadUInt32LittleEndian(h[524..]) != Crc32.Compute(h.Slice(8, 516)))
        {
            throw new InvalidDataException("Invalid PST header: the full header CRC does not match.");
        }
        var header = new PstHeaderData
        {
            Version = version,
            CryptMethod = h[513],
            BidNextP = BinaryPrimitives.ReadUInt64LittleEndian(h[32..]),
            Unique = BinaryPrimitives.ReadUInt32LittleEndian(h[40..]),
            FileEof = BinaryPrimitives.ReadUInt64LittleEndian(h[184..]),
            AMapLast = BinaryPrimitives.ReadUInt64LittleEndian(h[192..]),
            AMapFree = BinaryPrimitives.ReadUInt64LittleEndian(h[200..]),
            NbtRoot = ReadBRef(h[216..]),
            BbtRoot = ReadBRef(h[232..]),
            BidNextB = BinaryPrimitives.ReadUInt64LittleEndian(h[516..]),
        };
        for (int i = 0; i < 32; i++)
        {
            header.NidCounters[i] = BinaryPrimitives.ReadUInt32LittleEndian(h[(44 + 4 * i)..]);
        }
        if (!Crypt.IsSupported(header.CryptMethod))
        {
            throw new NotSupportedException($"PST encryption method 0x{header.CryptMethod:X2} is not supported.");
        }
        if (header.NbtRoot.Bid == 0 || header.NbtRoot.Ib == 0 || header.BbtRoot.Bid == 0 || header.BbtRoot.Ib == 0)
        {
            throw new InvalidDataException("Invalid PST header: a B-tree root reference is zero.");
        }
        return header;
    }

    /// <summary>The 564 header bytes, written as a new Unicode file (wVer 23) with both CRCs computed.</summary>
    public byte[] ToBytes()
    {
        var h = new byte[Size];
        var s = h.AsSpan();
        BinaryPrimitives.WriteUInt32LittleEndian(s, 0x4E444221);
        BinaryPrimitives.WriteUInt16LittleEndian(s[8..], 0x4D53);
        BinaryPrimitives.WriteUInt16LittleEndian(s[10..], UnicodeVersion);
        BinaryPrimitives.WriteUInt16LittleEndian(s[12..], 19);   // wVerClient
        h[14] = 0x01;                                            // bPlatformCreate
        h[15] = 0x01;                                            // bPlatformAccess
        BinaryPrimitives.WriteUInt64LittleEndian(s[32..], BidNextP);
        BinaryPrimitives.WriteUInt32LittleEndian(s[40..], Unique);
        for (int i = 0; i < 32; i++)
        {
            BinaryPrimitives.WriteUInt32LittleEndian(s[(44 + 4 * i)..], NidCounters[i]);
        }
        BinaryPrimitives.WriteUInt64LittleEndian(s[184..], FileEof);
        BinaryPrimitives.WriteUInt64LittleEndian(s[192..], AMapLast);
        BinaryPrimitives.WriteUInt64LittleEndian(s[200..], AMapFree);
        WriteBRef(s[216..], NbtRoot);
        WriteBRef(s[232..], BbtRoot);
        h[248] = 0x02;                                           // fAMapValid: VALID_AMAP2
        s.Slice(256, 256).Fill(0xFF);                            // rgbFM and rgbFP (deprecated)
        h[512] = 0x80;                                           // bSentinel
        h[513] = CryptMethod;
        BinaryPrimitives.WriteUInt64LittleEndian(s[516..], BidNextB);
        BinaryPrimitives.WriteUInt32LittleEndian(s[4..], Crc32.Compute(s.Slice(8, 471)));
        BinaryPrimitives.WriteUInt32LittleEndian(s[524..], Crc32.Compute(s.Slice(8, 516)));
        return h;
    }

    public static BRef ReadBRef(ReadOnlySpan<byte> s) =>
        new(BinaryPrimitives.ReadUInt64LittleEndian(s), BinaryPrimitives.ReadUInt64LittleEndian(s[8..]));

    public static void WriteBRef(Span<byte> s, BRef bref)
    {
        BinaryPrimitives.WriteUInt64LittleEndian(s, bref.Bid);
        BinaryPrimitives.WriteUInt64LittleEndian(s[8..], bref.Ib);
    }
}
