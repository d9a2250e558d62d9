// Part of a stand-in for the XstReader library: it reads a JSON description of a store, not real
// .pst/.ost files (see README.md, "stubs/XstReader").
namespace XstReader;

public sealed class XstAttachment
{
    private readonly byte[] _content;

    internal XstAttachment(string? fileName, string? displayName, string? description, byte[] content,
        int size, bool embeddedMessage, bool hidden)
    {
        FileNameForSaving = fileName;
        DisplayName = displayName;
        Description = description;
        _content = content;
        Size = size;
        IsFile = !embeddedMessage;
        Hide = hidden;
    }

    public string? FileNameForSaving { get; }
    public string? DisplayName { get; }
    public string? Description { get; }

    /// <summary>The attachment's recorded size (PidTagAttachSize), which need not equal its content's.</summary>
    public int Size { get; }

    /// <summary>False for an embedded message, which carries no file bytes.</summary>
    public bool IsFile { get; }

    /// <summary>Hidden (PidTagAttachmentHidden), as inline images are.</summary>
    public bool Hide { get; }

    public void SaveToStream(Stream stream) => stream.Write(_content);
}
