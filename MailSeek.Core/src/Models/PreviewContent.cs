namespace MailSeek.Core.Models;

/// <summary>What a source shows of one message: its text, its HTML and its attachments.</summary>
public sealed class PreviewContent
{
    public string Body { get; init; } = "";
    /// <summary>The HTML the message asked to be seen as; null when it has none.</summary>
    public string? Html { get; init; }
    public IReadOnlyList<AttachmentPreview> Attachments { get; init; } = Array.Empty<AttachmentPreview>();
    /// <summary>Where the preview was read from, for display: "mail file", "mail server", ...</summary>
    public string Source { get; init; } = "";
}

/// <summary>One attachment in a preview; <paramref name="Note"/> says why no text is shown.</summary>
public sealed record AttachmentPreview(string Name, long Size, string Text, string? Note);
