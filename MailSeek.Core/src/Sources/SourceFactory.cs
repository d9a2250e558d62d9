using MailSeek.Core.Settings;
using MailSeek.Core.Search;

namespace MailSeek.Core.Sources;

/// <summary>Write time and length of a source, compared against the last
/// completed crawl.</summary>
public readonly record struct SourceStamp(DateTime? WriteTimeUtc, long Length)
{
    /// <summary>
    /// Any change in write time or length, or an unfinished last crawl, forces a rescan; a null
    /// write time matches only a null recorded time.
    /// </summary>
    public bool Matches(StoreSyncInfo info) =>
        info.LastCrawlCompleted &&
        info.FileWriteTimeUtcAtCrawl == WriteTimeUtc &&
        info.FileLengthAtCrawl == Length;
}

public static class SourceFactory
{
    /// <summary>
    /// Choose the source kind for a configured source path: an imap:// locator
    /// is an IMAP account, a folder is a directory mailbox, a .pst or .ost file
    /// is an Outlook data file, anything else is a mailbox.
    /// </summary>
    public static string KindOf(string path)
    {
        if (path.StartsWith("imap://", StringComparison.OrdinalIgnoreCase))
            return "imap";
        // An existing folder is a mailbox even if its name ends in .pst.
        if (Directory.Exists(path))
            return "mailbox";
        var ext = Path.GetExtension(path);
        return ext.Equals(".pst", StringComparison.OrdinalIgnoreCase)
            || ext.Equals(".ost", StringComparison.OrdinalIgnoreCase) ? "pst" : "mailbox";
    }

    public static IMailSource Create(
        string path,
        string? kind = null,
        Func<SearchHit, string, Task<string>>? outlookOpener = null,
        Func<SearchHit, string, MailAction, Task<ActionOutcome>>? outlookActor = null,
        AppSettings? settings = null) =>
        (string.IsNullOrWhiteSpace(kind) ? KindOf(path) : kind) switch
        {
            "imap" => new Imap.ImapSource(
                settings?.Accounts.FirstOrDefault(a => string.Equals(a.Key, path, StringComparison.OrdinalIgnoreCase)) ?? new MailAccountSetting { Key = path }, null),
            "mailbox" => new MailboxFolderSource(path),
            _ => new OutlookDataFileSource(path, outlookOpener, outlookActor),
        };
}
