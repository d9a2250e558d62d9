/*
 * Exposes one local data file as a mail source. Identity, path and length come from a StoreFile
 * built once from the path, crawling is handed to a fresh XstStoreCrawler, and preview reads a
 * single item by the hit's folder path and nid. Opening and acting are passed to optional
 * callbacks along with the file path, and a missing callback yields a completed result rather than
 * an exception.
 */
using MailSeek.Core.Indexing;
using MailSeek.Core.Models;
using MailSeek.Core.Search;
using MailSeek.Core.Stores;

namespace MailSeek.Core.Sources;

/// <summary>
/// A local Outlook data file, crawled and previewed through XstReader. Opening an item and
/// acting on it are delegated to Outlook through the supplied callbacks.
/// </summary>
public sealed class OutlookDataFileSource : IMailSource
{
    private readonly StoreFile _file;
    private readonly Func<SearchHit, string, Task<string>>? _outlookOpener;
    private readonly Func<SearchHit, string, MailAction, Task<ActionOutcome>>? _outlookActor;

    public OutlookDataFileSource(
        string path,
        Func<SearchHit, string, Task<string>>? outlookOpener,
        Func<SearchHit, string, MailAction, Task<ActionOutcome>>? outlookActor = null)
    {
        _file = new StoreFile(path);
        _outlookOpener = outlookOpener;
        _outlookActor = outlookActor;
    }

    public string Key => _file.Key;
    public string Path => _file.Path;
    public string Kind => "pst";
    public string DefaultDisplayName => _file.Name;
    public bool Exists => File.Exists(_file.Path);
    public long Length => _file.Length;

    public StoreAccess Probe() => StoreFileAccess.Probe(_file.Path);

    public SourceStamp Stamp()
    {
        // A missing file yields the default stamp instead of throwing.
        var fi = new FileInfo(_file.Path);
        return fi.Exists ? new SourceStamp(fi.LastWriteTimeUtc, fi.Length) : default;
    }

    /// <summary>
    /// A new crawler is created on every call, so no crawler state carries over between crawls.
    /// </summary>
    public CrawlResult Crawl(SearchIndex index, CrawlOptions options, IProgress<CrawlProgress>? progress,
        CancellationToken ct, string displayName)
        => new XstStoreCrawler().Crawl(_file, index, options, progress, ct, displayName);

    public PreviewContent TryPreview(SearchHit hit)
        => XstPreviewReader.TryRead(_file.Path, hit.FolderPath, hit.Nid);

    /// <summary>
    /// With no opener, the null-conditional gives null, and ?? turns that into an already-completed
    /// task holding a message.
    /// </summary>
    public Task<string> OpenAsync(SearchHit hit)
        => _outlookOpener?.Invoke(hit, _file.Path)
           ?? Task.FromResult("Outlook is not available from here.");

    public Task<ActionOutcome> ActAsync(SearchHit hit, MailAction action)
        => _outlookActor?.Invoke(hit, _file.Path, action)
           ?? Task.FromResult(ActionOutcome.Failed("Outlook is not available from here."));
}
