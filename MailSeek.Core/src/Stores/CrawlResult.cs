/*
 * Immutable record of a crawl's counts, elapsed time and optional error message.
 */
namespace MailSeek.Core.Stores;

/// <summary>
/// Outcome of a crawl.
/// </summary>
public sealed record CrawlResult(
    bool Completed,
    int Total,
    int Scanned,
    int Indexed,
    int Deleted,
    int Errors,
    TimeSpan Elapsed,
    string? Error = null)
{
    /// <summary>
    /// Sets Completed to false and zeroes every count, keeping only the given elapsed time and
    /// error text.
    /// </summary>
    public static CrawlResult Failed(string error, TimeSpan elapsed) =>
        new(false, Total: 0, Scanned: 0, Indexed: 0, Deleted: 0, Errors: 0, elapsed, error);
}
