// Stand-in for Aspose.Email (paid library, not available here): MS-PST node database (NDB) layer, written from the MS-PST specification.
namespace Aspose.Email.Storage.Pst.Ndb;

/// <summary>A subnode of a node (an SLENTRY, MS-PST 2.2.2.8.3.3.1.1) with its data blocks and its own nested subnodes.</summary>
internal sealed class SubnodeEntry
{
    private static readonly IReadOnlyDictionary<uint, SubnodeEntry> NoSubnodes = new Dictionary<uint, SubnodeEntry>();

    public SubnodeEntry(uint nid, IReadOnlyList<byte[]> blocks, IReadOnlyDictionary<uint, SubnodeEntry> subnodes)
    {
        Nid = nid;
        Blocks = blocks ?? Array.Empty<byte[]>();
        Subnodes = subnodes ?? NoSubnodes;
    }

    public uint Nid { get; }

    /// <summary>The subnode's data blocks, decoded (each at most <see cref="NodeDatabase.MaxBlockData"/> bytes).</summary>
    public IReadOnlyList<byte[]> Blocks { get; }

    /// <summary>Nested subnodes; never null.</summary>
    public IReadOnlyDictionary<uint, SubnodeEntry> Subnodes { get; }
}
