// Part of a stand-in for the XstReader library: it reads a JSON description of a store, not real
// .pst/.ost files (see README.md, "stubs/XstReader").
namespace XstReader;

/// <summary>
/// An Outlook data file, given as a JSON description of its folders and messages. The whole
/// description is read and checked when the file opens, so a bad one fails here and not halfway
/// through a crawl; a file that is no such description (a real .pst, say) throws
/// <see cref="InvalidDataException"/> saying so.
/// </summary>
public sealed class XstFile : IDisposable
{
    private XstFolder? _root;

    public XstFile(string path) => _root = StoreDescription.Load(path);

    /// <summary>Descriptions hold no signed or encrypted messages, so this changes nothing here.</summary>
    public bool ProcessSignedOrEncryptedOnLoad { get; set; }

    /// <summary>The description is held in memory whole, so there is no block cache to size.</summary>
    public long BlockCacheBytes { get; set; }

    public XstFolder RootFolder => _root ?? throw new ObjectDisposedException(nameof(XstFile));

    /// <summary>Lets go of the description; folders and messages already handed out stay usable.</summary>
    public void Dispose() => _root = null;
}
