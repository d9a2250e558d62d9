using MailSeek.Core.Settings;

namespace MailSeek.Core.Text;

/// <summary>
/// Whether and how much attachment text goes into the index. Off unless the user turns on
/// <see cref="AppSettings.IndexAttachmentContent"/>, since reading every attachment makes a crawl
/// much slower.
/// </summary>
public sealed class AttachmentIndexOptions
{
    /// <summary>No attachment text at all.</summary>
    public static readonly AttachmentIndexOptions Off = new(false);

    private AttachmentIndexOptions(bool enabled) => Enabled = enabled;

    public static AttachmentIndexOptions From(AppSettings settings) =>
        settings.IndexAttachmentContent ? new AttachmentIndexOptions(true) : Off;

    public bool Enabled { get; }

    /// <summary>Attachments larger than this are listed by name but not read.</summary>
    public long MaxBytesPerAttachment { get; } = 20L * 1024 * 1024;

    /// <summary>The most attachment text kept for one message, all attachments together.</summary>
    public int MaxCharsPerMessage { get; } = 100_000;

    /// <summary>
    /// Names what this profile extracts; it is part of the crawl's profile stamp, so changing
    /// the setting makes the next crawl read every store again.
    /// </summary>
    public string Stamp => Enabled ? $"att1:{MaxBytesPerAttachment}:{MaxCharsPerMessage}" : "att:off";

    /// <summary>True when an attachment of this name and (encoded or declared) size is to be read:
    /// extraction is on, the size is within the limit and the file type is one that has text.</summary>
    public bool Accepts(string name, long size) =>
        Enabled && size <= MaxBytesPerAttachment && AttachmentText.IsSupported(name);
}
