namespace MailSeek.Core.Settings;

using System.Text.Json;
using System.Text.Json.Serialization;

/// <summary>
/// Per-store record of how far the crawl got, overall and at the last crawl. A restarted session
/// resumes from <see cref="LastCrawlUtc"/>; a store whose file changed since
/// (<see cref="FileWriteTimeUtcAtCrawl"/>) gets a full pass instead.
/// </summary>
public sealed class StoreSyncInfo
{
    /// <summary>When the last crawl completed, or null when one never has.</summary>
    public DateTime? LastCrawlUtc
    {
        get; set;
    }

    /// <summary>File `LastWriteTimeUtc` captured at that crawl, to detect the file having changed.</summary>
    public DateTime? FileWriteTimeUtcAtCrawl
    {
        get; set;
    }

    /// <summary>File length captured at that crawl.</summary>
    public long FileLengthAtCrawl
    {
        get; set;
    }

    /// <summary>Items the crawl enumerated.</summary>
    public int Total
    {
        get; set;
    }

    /// <summary>Items actually written to the index (after incremental skips).</summary>
    public int Indexed
    {
        get; set;
    }

    /// <summary>False when the crawl was stopped or threw partway — forces a full pass next time.</summary>
    public bool LastCrawlCompleted
    {
        get; set;
    }

    /// <summary>When the last reconciliation sweep for this store completed, or null when one never has.</summary>
    public DateTime? LastSweepUtc
    {
        get; set;
    }

    /// <summary>
    /// The index profile the indexed entries were built under (<c>IndexProfile.Hash</c>).
    /// When the running build's profile differs, every item is reindexed.
    /// Null on state written before this field existed.
    /// </summary>
    public string? IndexProfile
    {
        get; set;
    }

    /// <summary>
    /// Earliest time the next crawl of this store may start. Set when a crawl hits a
    /// user-interactive prompt that will not be answered in a scheduled run, so the next
    /// crawl does not raise the same dialog; null when the store is free to be crawled.
    /// </summary>
    public DateTime? RetryAfterUtc
    {
        get; set;
    }

    /// <summary>Store path, for the per-store breakdown.</summary>
    public string Path
    {
        get; set;
    } = "";
}

/// <summary>
/// Persisted crawl state at <c>AppPaths.StateFile</c>, so incremental sync survives restarts.
/// Thread-safe.
/// </summary>
public sealed class SyncState
{
    /// <summary>Store path → its crawl record.</summary>
    public Dictionary<string, StoreSyncInfo> Stores { get; set; } = [];

    /// <summary>
    /// A single lock guards the Stores dictionary for both Get and Save, so a save never serializes
    /// a half-inserted entry.
    /// </summary>
    private readonly object _gate = new();

    static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    /// <summary>Loads state from disk; a fresh instance when absent or unreadable.</summary>
    public static SyncState Load()
    {
        try
        {
            if (File.Exists(AppPaths.StateFile))
            {
                // A file containing the JSON literal null deserializes to null, which also yields
                // a fresh state.
                return JsonSerializer.Deserialize<SyncState>(File.ReadAllText(AppPaths.StateFile), JsonOptions) ?? new SyncState();
            }
        }
        catch
        {
            // Stale or corrupt state just means the next crawl is a full pass.
        }

        return new SyncState();
    }

    /// <summary>Get (or create) the record for a store. The key is the store's stable ID.</summary>
    /// <param name="storeKey">Stable store identifier (entry ID).</param>
    /// <param name="path">Display path, used for the per-store breakdown.</param>
    public StoreSyncInfo Get(string storeKey, string path)
    {
        lock (_gate)
        {
            // The first call for a key records its path; later calls return the existing record
            // and ignore a different path.
            if (!Stores.TryGetValue(storeKey, out StoreSyncInfo? info))
            {
                info = new StoreSyncInfo { Path = path };
                Stores[storeKey] = info;
            }

            // The returned record is shared and mutable, and its fields are changed outside the
            // lock.
            return info;
        }
    }

    /// <summary>Persist to disk atomically (write-then-rename). Failures are swallowed. No-op when <see cref="Persist"/> is off.</summary>
    public void Save()
    {
        // A non-persisting copy skips the lock and disk entirely.
        if (!Persist)
        {
            return;
        }

        lock (_gate)
        {
            try
            {
                Directory.CreateDirectory(AppPaths.DataDir);
                // Writing to a side file and then renaming means a crash mid-write leaves the
                // previous state file intact rather than truncated.
                string tmp = AppPaths.StateFile + ".tmp";
                File.WriteAllText(tmp, JsonSerializer.Serialize(this, JsonOptions));
                File.Move(tmp, AppPaths.StateFile, overwrite: true);
            }
            catch
            {
                // Worst case the next crawl redoes a store.
            }
        }
    }

    /// <summary>
    /// Whether <c>Save</c> writes to disk. Set false for a private copy that must not
    /// overwrite the shared state file.
    /// </summary>
    [JsonIgnore]
    public bool Persist
    {
        get; set;
    } = true;

    /// <summary>Drop all records so every store gets a full pass next time.</summary>
    public void Reset()
    {
        lock (_gate)
        {
            Stores.Clear();
        }

        // Save runs after the lock is released, and it takes the lock itself; the lock is not
        // re-entered, so callers see an empty file on disk unless Persist is off.
        Save();
    }
}
