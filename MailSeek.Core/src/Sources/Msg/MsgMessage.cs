namespace MailSeek.Core.Sources.Msg;

/// <summary>What <see cref="MsgFile.Parse(string)"/> reads from an Outlook .msg file.</summary>
public sealed class MsgMessage
{
    public string MessageClass { get; init; } = "IPM.Note";
    public string Subject { get; init; } = "";
    /// <summary>Plain text: the plain body, else the RTF body's text, else the HTML body's text.</summary>
    public string Body { get; init; } = "";
    /// <summary>The HTML body as stored; null when there is none.</summary>
    public string? Html { get; init; }
    public string FromName { get; init; } = "";
    public string FromAddress { get; init; } = "";
    public string? InternetMessageId { get; init; }
    public string ConversationTopic { get; init; } = "";
    public DateTime? Sent { get; init; }
    public DateTime? Received { get; init; }
    public DateTime? Modified { get; init; }
    public bool IsRead { get; init; } = true;
    /// <summary>0 low, 1 normal, 2 high.</summary>
    public int Importance { get; init; } = 1;
    public IReadOnlyList<MsgRecipient> Recipients { get; init; } = [];
    public IReadOnlyList<MsgAttachment> Attachments { get; init; } = [];

    // Recipient types are MAPI's: 1 To, 2 Cc, 3 Bcc.
    public IEnumerable<MsgRecipient> To => Recipients.Where(r => r.Type == 1);
    public IEnumerable<MsgRecipient> Cc => Recipients.Where(r => r.Type == 2);
    public IEnumerable<MsgRecipient> Bcc => Recipients.Where(r => r.Type == 3);

    /// <summary>The message's date: when it was sent, else when it was received.</summary>
    public DateTime? Date => Sent ?? Received;
}

/// <summary>One recipient row; <paramref name="Type"/> is 1 To, 2 Cc or 3 Bcc.</summary>
public sealed record MsgRecipient(string Name, string Address, int Type);

/// <summary>One attachment. <paramref name="Data"/> is null for an embedded message, whose
/// <paramref name="Size"/> comes from the size property; <paramref name="Hidden"/> marks inline
/// parts such as signature images.</summary>
public sealed record MsgAttachment(string Name, byte[]? Data, long Size, bool IsEmbeddedMessage, bool Hidden);
