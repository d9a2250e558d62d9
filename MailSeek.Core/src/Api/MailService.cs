using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using MailSeek.Core.Indexing;
using MailSeek.Core.Search;
using MailSeek.Core.Sync;

namespace MailSeek.Core.Api;

/// <summary>
/// What the index offers to a program outside the app (the MCP server): searching, reading one
/// message, showing it in its mail program, and the list of mailboxes. Read-only.
/// </summary>
public sealed class MailService(SearchIndex index, IndexCoordinator coordinator)
{
    /// <summary>One message per line, so never indented; nulls are written, since JSON-RPC needs an
    /// explicit null id. Text is left as readable as JSON allows.</summary>
    public static readonly JsonSerializerOptions Json = new()
    {
        WriteIndented = false,
        DefaultIgnoreCondition = JsonIgnoreCondition.Never,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    };

    public string Version { get; } = typeof(MailService).Assembly.GetName().Version?.ToString(3) ?? "0.0.0";

    public SearchDto Search(SearchQuery query)
    {
        var request = new SearchRequest
        {
            Query = query.Query,
            Take = Math.Max(1, query.Take),
            Skip = Math.Max(0, query.Skip),
            HideDuplicates = query.HideDuplicates,
            Kinds = query.Kinds ?? [],
            OwnAddresses = coordinator.OwnAddresses,
        };
        var notes = new List<string>();
        if (query.Sort is { } sort)
        {
            if (Enum.TryParse<SortMode>(sort, true, out var mode)) request.Sort = mode;
            else notes.Add($"sort '{sort}' is not one of newest, oldest, relevance; newest first");
        }
        if (query.Direction is { } direction)
        {
            if (Enum.TryParse<MailDirection>(direction, true, out var d)) request.Direction = d;
            else notes.Add($"direction '{direction}' is not one of both, sent, received; ignored");
        }
        // Both dates are whole days and inclusive: the range runs to the end of the to_date.
        if (query.FromDate is { } fromDate)
        {
            if (DateParsing.TryParsePoint(fromDate, DateTime.Now, false, out var from)) request.From = from;
            else notes.Add($"from_date '{fromDate}' is not a date; ignored");
        }
        if (query.ToDate is { } toDate)
        {
            if (DateParsing.TryParsePoint(toDate, DateTime.Now, true, out var to)) request.To = to;
            else notes.Add($"to_date '{toDate}' is not a date; ignored");
        }
        if (!string.IsNullOrWhiteSpace(query.Account))
        {
            var keys = AccountKeys(query.Account.Trim());
            if (keys.Count == 0)
                return new SearchDto(0, 0, request.Skip, query.Query, 0, [],
                    $"No account matches '{query.Account}'. The accounts are: {string.Join(", ", Accounts().Select(a => a.Name))}.");
            request.StoreKeys = keys;
        }

        var response = index.Search(request);
        var hits = response.Hits.Select(h => new HitDto(
            h.Id, h.Date?.ToString("yyyy-MM-dd HH:mm"), h.Kind, h.Subject, h.FromName, h.FromAddress,
            h.To, h.Cc, h.FolderPath, h.StoreName, h.HasAttachments, h.AttachmentNames,
            Marked(h.Snippet), h.ThreadKey, h.Size, h.IsRead, h.DuplicateCount)).ToList();
        return new SearchDto(response.TotalHits - response.Collapsed, hits.Count, request.Skip, query.Query,
            Math.Round(response.Elapsed.TotalMilliseconds, 1), hits, notes.Count == 0 ? null : string.Join("; ", notes));
    }

    /// <summary>Highlights travel as markdown bold, which an assistant reads as emphasis.</summary>
    static string? Marked(string? text)
        => string.IsNullOrEmpty(text) ? null : text.Replace(SearchHit.HighlightStart, "**").Replace(SearchHit.HighlightEnd, "**");

    /// <summary>The stores an account name, part of one, or key names.</summary>
    List<string> AccountKeys(string account)
    {
        var all = Accounts();
        var exact = all.Where(a => a.Key.Equals(account, StringComparison.OrdinalIgnoreCase)
                                   || a.Name.Equals(account, StringComparison.OrdinalIgnoreCase)).ToList();
        return (exact.Count > 0 ? exact : all.Where(a => a.Name.Contains(account, StringComparison.OrdinalIgnoreCase)))
            .Select(a => a.Key).ToList();
    }

    /// <summary>One message's full text by its id, the body and then the attachments' text cut
    /// together at <paramref name="maxChars"/>; null when the id is not in the index.</summary>
    public MessageDto? Get(string id, int maxChars)
    {
        var hit = index.Get(id);
        if (hit is null) return null;
        var body = hit.Body ?? "";
        var attachments = hit.AttachmentText ?? "";
        var limit = Math.Max(0, maxChars);
        var truncated = body.Length + attachments.Length > limit;
        if (body.Length > limit) body = body[..limit];
        if (attachments.Length > limit - body.Length) attachments = attachments[..(limit - body.Length)];
        return new MessageDto(hit.Id, hit.Date?.ToString("yyyy-MM-dd HH:mm"), hit.Kind, hit.Subject, hit.FromName,
            hit.FromAddress, hit.To, hit.Cc, hit.FolderPath, hit.StoreName, hit.AttachmentNames, body,
            attachments.Length == 0 ? null : attachments, truncated);
    }

    /// <summary>Null when the message was shown, else why not.</summary>
    public async Task<string?> OpenAsync(string id)
    {
        var hit = index.Get(id);
        if (hit is null) return "No message with id " + id + ".";
        return await coordinator.OpenAsync(hit).ConfigureAwait(false);
    }

    /// <summary>The mailboxes in the index with how many messages each holds.</summary>
    public IReadOnlyList<AccountDto> Accounts()
    {
        var stores = coordinator.Stores.ToDictionary(s => s.Key, StringComparer.Ordinal);
        return index.GetStoreSummaries()
            .Select(s => stores.TryGetValue(s.Key, out var st)
                ? new AccountDto(s.Key, string.IsNullOrEmpty(st.DisplayName) ? s.Name : st.DisplayName, st.Kind, st.Path, s.Count)
                : new AccountDto(s.Key, s.Name, null, null, s.Count))
            .OrderBy(a => a.Name, StringComparer.OrdinalIgnoreCase).ToList();
    }
}

/// <summary>One message as <see cref="MailService.Get"/> gives it.</summary>
public sealed record MessageDto(
    string Id, string? Date, string Kind, string Subject, string From, string FromAddress,
    string To, string Cc, string Folder, string Account, IReadOnlyList<string> Attachments,
    string Body, string? AttachmentText, bool Truncated);

/// <summary>One indexed mailbox; Kind and Path are null for a store no longer configured.</summary>
public sealed record AccountDto(string Key, string Name, string? Kind, string? Path, int Messages);
