/*
 * Positional records carry a search request with its paging defaults (20 taken, none skipped,
 * duplicates hidden), each hit it returns, and a result page with counts, timing and an optional
 * note.
 */
namespace MailSeek.Core.Api;

/// <summary>Everything needed to run a search.</summary>
public sealed record SearchQuery(
    string Query,
    int Take = 20,
    int Skip = 0,
    string? Sort = null,
    string? FromDate = null,
    string? ToDate = null,
    string? Account = null,
    IReadOnlyList<string>? Kinds = null,
    string? Direction = null,
    bool HideDuplicates = true);

/// <summary>One search hit.</summary>
public sealed record HitDto(
    string Id, string? Date, string? Kind, string? Subject, string? From, string? FromAddress,
    string? To, string? Cc, string? Folder, string? Account, bool HasAttachments,
    IReadOnlyList<string> Attachments, string? Snippet, string? Thread, int Size,
    bool Read, int Copies);

/// <summary>
/// Total and Shown are separate counts beside Skip, and Note may be left out because it defaults to
/// null.
/// </summary>
public sealed record SearchDto(
    int Total, int Shown, int Skip, string Query, double Milliseconds,
    IReadOnlyList<HitDto> Hits, string? Note = null);
