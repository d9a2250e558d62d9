namespace MailSeek.Core.Sync;

/// <summary>One store as the coordinator sees it: what it is, how much of it is indexed, and
/// what the last or running crawl is doing.</summary>
public sealed class StoreStatus
{
    public string Key { get; init; } = "";
    public string Path { get; init; } = "";
    public string Kind { get; set; } = "";
    public string DisplayName { get; set; } = "";
    /// <summary>The store's id as Outlook reports it, when Outlook has the store open.</summary>
    public string? OutlookStoreId { get; set; }
    public bool Enabled { get; set; }
    public bool Manual { get; set; }
    public int DocCount { get; set; }
    public DateTime? LastCrawl { get; set; }
    public long FileLength { get; set; }
    public StoreState State { get; set; }
    public int Scanned { get; set; }
    public int Indexed { get; set; }
    public int Total { get; set; }
    /// <summary>What the state needs said: the folder being read, or why the store is waiting.</summary>
    public string? Detail { get; set; } = "";
}
