// Part of a stand-in for the XstReader library: it reads a JSON description of a store, not real
// .pst/.ost files (see README.md, "stubs/XstReader").
namespace XstReader;

public sealed class XstFolder
{
    private readonly IReadOnlyList<XstFolder> _folders;
    private readonly IReadOnlyList<XstMessage> _messages;

    internal XstFolder(string displayName, uint nid, int contentCount,
        IReadOnlyList<XstFolder> folders, IReadOnlyList<XstMessage> messages)
    {
        DisplayName = displayName;
        NidValue = nid;
        ContentCount = contentCount;
        _folders = folders;
        _messages = messages;
    }

    public string DisplayName { get; }

    public uint NidValue { get; }

    /// <summary>The folder's own count of its messages: the description's "contentCount" when it
    /// gives one, which like a real store's count may disagree with the messages listed.</summary>
    public int ContentCount { get; }

    public IEnumerable<XstFolder> Folders => _folders;

    /// <summary>The messages in the order the description lists them.</summary>
    public IEnumerable<XstMessage> GetMessages() => _messages;
}
