using MailSeek.Core.Indexing;
using MailSeek.Core.Models;
using MailSeek.Core.Search;
using MailSeek.Core.Stores;
using MailSeek.Core.Sync;

namespace MailSeek.Core.Sources;

/// <summary>A place mail lives: an Outlook data file, a folder of mail files, or an IMAP account.</summary>
public interface IMailSource
{
    /// <summary>
    /// The key is used to look a source up, and list_accounts lets a search be narrowed by it, so
    /// it has to stay stable.
    /// </summary>
    string Key { get; }
    string Path { get; }
    string Kind { get; }
    string DefaultDisplayName { get; }

    bool Exists { get; }
    long Length { get; }

    StoreAccess Probe();
    SourceStamp Stamp();

    CrawlResult Crawl(SearchIndex index, CrawlOptions options, IProgress<CrawlProgress>? progress, CancellationToken ct, string? displayName);

    PreviewContent? TryPreview(SearchHit hit);
    Task<string> OpenAsync(SearchHit hit);
    Task<ActionOutcome> ActAsync(SearchHit hit, MailAction action);
}

/// <summary>
/// Every action goes through ActAsync, which reports its result as an ActionOutcome.
/// </summary>
public enum MailAction { Reply, ReplyAll, Forward, Flag, ClearFlag, Move }

/// <summary>The three kinds there are, as they travel in saved settings.</summary>
public static class SourceKinds
{
    /// <summary>
    /// Persisted in saved settings, so these values must never change.
    /// </summary>
    public const string OutlookDataFile = "pst";
    public const string MailboxFolder = "mailbox";
    public const string ImapAccount = "imap";
}
