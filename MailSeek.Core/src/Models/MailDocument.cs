/*
 * Carries one stored item's identity, location and extracted content as init-only properties that
 * are set once by an object initializer. Id and StoreKey must be given. Most other strings default
 * to empty, the recipient and attachment lists to empty arrays, Kind to mail and IsRead to true.
 */
namespace MailSeek.Core.Models;

public sealed class MailDocument
{
    // --- Identity & location ---
    public required string Id { get; init; }
    public required string StoreKey { get; init; }
    public string StoreName { get; init; } = "";
    public uint Nid { get; init; }
    /// <summary>
    /// Unlike the other strings, EntryId, StoreId and InternetMessageId have no default, so they
    /// stay null when an initializer leaves them out.
    /// </summary>
    public string EntryId { get; init; }
    public string StoreId { get; init; }
    public string InternetMessageId { get; init; }

    // --- Content ---
    /// <summary>mail | appointment | contact | task | note | other.</summary>
    public string Kind { get; init; } = MessageKinds.Mail;
    public string MessageClass { get; init; } = "";
    public string Subject { get; init; } = "";
    public string FromName { get; init; } = "";
    public string FromAddress { get; init; } = "";
    public IReadOnlyList<Party> To { get; init; } = Array.Empty<Party>();
    public IReadOnlyList<Party> Cc { get; init; } = Array.Empty<Party>();
    public IReadOnlyList<Party> Bcc { get; init; } = Array.Empty<Party>();
    public string FolderPath { get; init; } = "";
    /// <summary>
    /// Both dates are nullable, so a missing timestamp stays distinct from a real one.
    /// </summary>
    public DateTime? Date { get; init; }
    public DateTime? Modified { get; init; }
    public long Version { get; init; }
    public bool HasAttachments { get; init; }
    public string Body { get; init; } = "";
    public IReadOnlyList<string> AttachmentNames { get; init; } = Array.Empty<string>();
    public string AttachmentText { get; init; } = "";
    public int Size { get; init; }
    public string ThreadKey { get; init; } = "";
    /// <summary>Read state. Defaults to read.</summary>
    public bool IsRead { get; init; } = true;
}
