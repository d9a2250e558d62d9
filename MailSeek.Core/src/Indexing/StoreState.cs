namespace MailSeek.Core.Indexing;

/// <summary>What the index holds of one store: each document by its nid, with the version it was
/// indexed at, and the documents that carry no usable nid.</summary>
public sealed class StoreState
{
    /// <summary>One indexed document. A struct, so a missing entry reads as <c>Id</c> null.</summary>
    public readonly record struct Entry(string Id, long Version);

    public Dictionary<uint, Entry> ByNid { get; } = new();

    public List<string> UnknownNidIds { get; } = [];
}
