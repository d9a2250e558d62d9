using System.Runtime;
using MailSeek.Core.Diagnostics;
using MailSeek.Core.Indexing;
using MailSeek.Core.Models;
using MailSeek.Core.Search;
using MailSeek.Core.Settings;
using MailSeek.Core.Stores;
using MailSeek.Core.Text;

namespace MailSeek.Core.Sync;

/// <summary>
/// Keeps the index in step with the stores: discovers stores, polls them and crawls
/// the ones that changed. Crawls never overlap.
/// </summary>
public sealed class IndexCoordinator : IDisposable
{
    private readonly SearchIndex _index;
    private readonly AppSettings _settings;
    private readonly SyncState _state;
    private readonly SemaphoreSlim _crawlGate = new(1, 1);
    private CancellationTokenSource? _current;
    private Timer? _timer;
    private readonly Dictionary<string, StoreStatus> _stores = new(StringComparer.Ordinal);
    private readonly Dictionary<string, Sources.IMailSource> _sources = new(StringComparer.Ordinal);
    private readonly Dictionary<string, (string Name, string StoreId)> _outlookStores = new(StringComparer.OrdinalIgnoreCase);
    private readonly object _gate = new();
    private bool _syncRequested;
    private bool _bypassCooldown;

    public event Action? Changed;
    public event Action<StoreStatus>? StoreChanged;

    public IndexCoordinator(SearchIndex index, AppSettings settings, SyncState state)
    {
        _index = index;
        _settings = settings;
        _state = state;
        RefreshStores();
    }

    public bool IsBusy { get; private set; }
    /// <summary>How long a store is left alone after a completed crawl before it is looked at
    /// again, unless a sweep was asked for.</summary>
    public static TimeSpan RescanCooldown { get; set; } = TimeSpan.FromMinutes(15);
    /// <summary>How long a store that Outlook holds open is left alone after a completed crawl:
    /// each read of it goes through Outlook's lock.</summary>
    public static TimeSpan OpenFileRescanInterval { get; set; } = TimeSpan.FromHours(3);
    /// <summary>How long after an unreadable read the store is tried again on its own.</summary>
    public static TimeSpan StaleRetryDelay { get; set; } = TimeSpan.FromMinutes(20);

    public SearchIndex Index => _index;
    public AppSettings Settings => _settings;
    public Func<SearchHit, string, Task<string?>>? OutlookOpener { get; set; }
    /// <summary>An action made through Outlook — how a message in a store Outlook is connected
    /// to is moved, forwarded or deleted.</summary>
    public Func<SearchHit, string, Sources.MailAction, Task<Sources.ActionOutcome>>? OutlookActor { get; set; }

    Task<string?> OpenThroughOutlook(SearchHit hit, string path)
        => OutlookOpener is null ? Task.FromResult<string?>("Outlook is not available from here.") : OutlookOpener(hit, path);

    Task<Sources.ActionOutcome> ActThroughOutlook(SearchHit hit, string path, Sources.MailAction action)
        => OutlookActor is null
            ? Task.FromResult(Sources.ActionOutcome.Failed("Outlook is not available from here."))
            : OutlookActor(hit, path, action);

    public IReadOnlyList<StoreStatus> Stores
    {
        get { lock (_gate) return _stores.Values.OrderBy(s => s.DisplayName, StringComparer.OrdinalIgnoreCase).ToList(); }
    }

    public StoreStatus? GetStore(string key) { lock (_gate) return _stores.TryGetValue(key, out var s) ? s : null; }

    public StoreStatus? GetStoreByPath(string path) => GetStore(StoreKey.For(path));

    /// <summary>Recomputes the set of stores from settings, discovery and Outlook's reports.</summary>
    public void RefreshStores()
    {
        // What should be present.
        var desired = new Dictionary<string, (string Path, bool Enabled, bool Manual, string Kind)>(StringComparer.OrdinalIgnoreCase);
        foreach (var configured in _settings.Stores)
            if (!string.IsNullOrWhiteSpace(configured.Path))
                desired[StoreKey.Normalize(configured.Path)] = (configured.Path, configured.Enabled, configured.Manual,
                    string.IsNullOrWhiteSpace(configured.Kind) ? "pst" : configured.Kind);

        if (_settings.AutoDiscoverStores)
        {
            foreach (var path in StoreDiscovery.Discover())
            {
                var normalized = StoreKey.Normalize(path);
                if (!desired.ContainsKey(normalized)) desired[normalized] = (path, true, false, "pst");
            }
            lock (_gate)
            {
                foreach (var entry in _outlookStores)
                {
                    var normalized = StoreKey.Normalize(entry.Key);
                    if (!desired.ContainsKey(normalized)) desired[normalized] = (entry.Key, true, false, "pst");
                }
            }
        }

        // How many messages each known store has.
        var counts = new Dictionary<string, int>(StringComparer.Ordinal);
        try { foreach (var s in _index.GetStoreSummaries()) counts[s.Key] = s.Count; }
        catch { /* first run: no index yet */ }

        lock (_gate)
        {
            var keep = new HashSet<string>(StringComparer.Ordinal);
            foreach (var (normalized, (path, enabled, manual, kind)) in desired)
            {
                // The key comes from StoreKey.For, not the normalized path; both the index and the
                // sync state use this key.
                var key = StoreKey.For(path);
                keep.Add(key);
                if (!_stores.TryGetValue(key, out var st))
                {
                    st = new StoreStatus { Key = key, Path = path };
                    _stores[key] = st;
                }
                // A source is rebuilt when the configured kind changes, so switching a path's kind
                // takes effect without a restart.
                if (!_sources.TryGetValue(key, out var source) || source.Kind != kind)
                {
                    source = Sources.SourceFactory.Create(path, kind, OpenThroughOutlook, ActThroughOutlook, _settings);
                    _sources[key] = source;
                }
                st.Kind = source.Kind;
                // The name and store id Outlook reports win over the source's default; the lookup
                // is by the raw path, case-insensitive.
                st.DisplayName = _outlookStores.TryGetValue(path, out var rec) && !string.IsNullOrWhiteSpace(rec.Name)
                    ? rec.Name : source.DefaultDisplayName;
                st.OutlookStoreId = _outlookStores.TryGetValue(path, out rec) ? rec.StoreId : st.OutlookStoreId;
                st.Enabled = enabled;
                st.Manual = manual;
                st.DocCount = counts.TryGetValue(key, out var c) ? c : 0;

                var info = _state.Stores.TryGetValue(key, out var si) ? si : null;
                st.LastCrawl = info?.LastCrawlUtc;
                var exists = source.Exists;
                st.FileLength = exists ? source.Length : 0;
                // A store that is being crawled keeps its state; the crawl itself sets the outcome
                // when it ends.
                if (st.State == StoreState.Indexing) continue;
                if (!st.Enabled) st.State = StoreState.Disabled;
                else if (!exists) st.State = StoreState.Missing;
                else if (st.State is StoreState.Unknown or StoreState.Missing or StoreState.Disabled)
                    st.State = info?.LastCrawlCompleted == true ? StoreState.UpToDate : StoreState.Waiting;
            }
            // Stores that have disappeared from settings and discovery are dropped from the list.
            foreach (var key in _stores.Keys.Where(k => !keep.Contains(k)).ToList())
            {
                _stores.Remove(key);
                _sources.Remove(key);
            }
        }

        RefreshWatchers();
        Changed?.Invoke();
    }

    /// <summary>Whether the IMAP mailboxes are watched for change on the server. Off, they
    /// are only looked at again on each sync pass; on, a change comes back by itself.</summary>
    public bool WatchMailServers { get; set; }

    void RefreshWatchers()
    {
        // Turning watching off does not stop watchers already running; they are stopped only on
        // Dispose.
        if (!WatchMailServers) return;
        List<(string Key, Sources.IMailSource? Source, bool Enabled)> stores;
        lock (_gate)
            stores = _stores.Values.Where(st => st.Kind == "imap")
                .Select(st => (st.Key, st.Enabled, Src: _sources.TryGetValue(st.Key, out var s) ? s : null))
                .Select(x => (x.Key, x.Src, x.Enabled))
                .Where(x => x.Src is not null).ToList();

        var wanted = stores.Where(a => a.Enabled).Select(a => a.Key).ToHashSet(StringComparer.Ordinal);
        lock (_watcherGate)
        {
            foreach (var key in _watchers.Keys.Where(k => !wanted.Contains(k)).ToList())
            {
                _watchers[key].Dispose();
                _watchers.Remove(key);
            }
            foreach (var (key, source, _) in stores.Where(a => a.Enabled))
            {
                if (_watchers.ContainsKey(key) || source is not Sources.Imap.ImapSource im) continue;
                // The callback checks this store alone and bypasses its cooldown.
                var watcher = new Sources.Imap.ImapWatcher(im.Account, () => RequestSync(key));
                _watchers[key] = watcher;
                watcher.Start();
                Log.Info($"[{im.DefaultDisplayName}] waiting on the server for new mail");
            }
        }
    }

    readonly object _watcherGate = new();
    readonly Dictionary<string, Sources.Imap.ImapWatcher> _watchers = new(StringComparer.Ordinal);

    /// <summary>Whether each watched account currently holds a live connection and is waiting on
    /// the server.</summary>
    public IReadOnlyDictionary<string, bool> WatchedAccounts
    {
        get { lock (_watcherGate) return _watchers.ToDictionary(w => w.Key, w => w.Value.Watching); }
    }

    readonly HashSet<string> _outlookAccounts = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Records an Outlook account address; it counts among the user's own addresses.</summary>
    public void NoteOutlookAccount(string smtpAddress)
    {
        if (string.IsNullOrWhiteSpace(smtpAddress) || !smtpAddress.Contains('@')) return;
        lock (_gate) _outlookAccounts.Add(smtpAddress.Trim());
    }

    /// <summary>Addresses that belong to the person using this computer: the configured ones,
    /// then those Outlook has reported, then the address part of any store name that holds one.</summary>
    public IReadOnlyCollection<string> OwnAddresses
    {
        get
        {
            var own = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var address in _settings.OwnAddresses)
                if (address.Contains('@')) own.Add(address.Trim());
            lock (_gate)
            {
                foreach (var address in _outlookAccounts) own.Add(address);
                foreach (var st in _stores.Values)
                {
                    var name = st.DisplayName;
                    var at = name.IndexOf('@');
                    // A name beginning with '@' or without one is skipped; the address starts after
                    // the last space before it and ends at the first space after it.
                    if (at <= 0) continue;
                    var start = name.LastIndexOf(' ', at) + 1;
                    var end = name.IndexOf(' ', at);
                    own.Add((end < 0 ? name[start..] : name[start..end]).Trim());
                }
            }
            return own;
        }
    }

    /// <summary>Records a store Outlook reports as open, with its display name and store id.
    /// A store seen for the first time refreshes the store list; a known one takes the new name.</summary>
    public void NoteOutlookStore(string path, string displayName, string storeId)
    {
        if (string.IsNullOrWhiteSpace(path)) return;
        bool firstSeen;
        lock (_gate)
        {
            firstSeen = !_outlookStores.ContainsKey(path);
            _outlookStores[path] = (displayName, storeId);
        }
        // A known store only takes the new name and id, with no rebuild of the store list.
        if (firstSeen) RefreshStores();
        else if (GetStoreByPath(path) is { } st)
        {
            st.DisplayName = displayName;
            st.OutlookStoreId = storeId;
            StoreChanged?.Invoke(st);
        }
    }

    /// <summary>The source for a store, or null if the store is not known.</summary>
    public Sources.IMailSource? GetSource(string key)
    {
        lock (_gate) return _sources.TryGetValue(key, out var s) ? s : null;
    }

    public PreviewContent? TryPreview(SearchHit hit) => GetSource(hit.StoreKey)?.TryPreview(hit);

    public Task<string?> OpenAsync(SearchHit hit)
        => GetSource(hit.StoreKey) is { } s ? s.OpenAsync(hit) : Task.FromResult<string?>("The message's source is no longer configured.");

    public Task<Sources.ActionOutcome> ActAsync(SearchHit hit, Sources.MailAction action)
        => GetSource(hit.StoreKey) is { } s ? s.ActAsync(hit, action) : Task.FromResult(Sources.ActionOutcome.Failed("The message's source is no longer configured."));

    public void SetStoreEnabled(string key, bool enabled)
    {
        var st = GetStore(key);
        if (st is null) return;
        var setting = _settings.Stores.FirstOrDefault(s => StoreKey.Normalize(s.Path) == StoreKey.Normalize(st.Path));
        if (setting is null)
        {
            setting = new StoreSetting { Path = st.Path, Manual = st.Manual, Kind = st.Kind };
            _settings.Stores.Add(setting);
        }
        setting.Enabled = enabled;
        _settings.Save();
        if (!enabled)
        {
            // Turning a store off removes its messages and sync state, so turning it on again
            // crawls it from scratch.
            try { _index.DeleteStore(key); _index.Commit(); }
            catch (Exception ex) { Log.Warn($"could not remove store {key}: {ex.Message}"); }
            lock (_gate) _state.Stores.Remove(key);
            _state.Save();
        }
        RefreshStores();
    }

    public void AddManualStore(string path)
    {
        // Adding a path already in settings, in any spelling that normalizes the same, does
        // nothing.
        if (_settings.Stores.Any(s => StoreKey.Normalize(s.Path) == StoreKey.Normalize(path))) return;
        _settings.Stores.Add(new StoreSetting
        {
            Path = path,
            Enabled = true,
            Manual = true,
            Kind = Sources.SourceFactory.KindOf(path)
        });
        _settings.Save();
        RefreshStores();
        RequestSync(force: false);
    }

    public void RemoveManualStore(string key)
    {
        var st = GetStore(key);
        if (st is null) return;
        _settings.Stores.RemoveAll(s => StoreKey.Normalize(s.Path) == StoreKey.Normalize(st.Path));
        _settings.Save();
        try { _index.DeleteStore(key); _index.Commit(); }
        catch (Exception ex) { Log.Warn($"could not remove store {key}: {ex.Message}"); }
        lock (_gate) _state.Stores.Remove(key);
        _state.Save();
        RefreshStores();
    }

    /// <summary>Starts polling: a first pass after three seconds, then one every configured
    /// file check interval, never more often than every fifteen seconds.</summary>
    public void Start()
    {
        if (_timer is null)
            _timer = new Timer(_ => RequestSync(force: false), null, TimeSpan.FromSeconds(3),
                TimeSpan.FromSeconds(Math.Max(15, _settings.FileCheckIntervalSeconds)));
    }

    /// <param name="afterOutlookClosed">Outlook was closed: the next pass looks at every
    /// changed store without waiting out its cooldown.</param>
    public void RequestSync(bool force, bool afterOutlookClosed = false)
    {
        // Only a flag is set; the pass run by this request, or one already running and repeating,
        // consumes it.
        if (afterOutlookClosed || force) _bypassCooldown = true;
        _ = Task.Run(async () =>
        {
            try { await SyncAsync(force, CancellationToken.None).ConfigureAwait(false); }
            catch (Exception ex) { Log.Error($"sync failed: {ex}"); }
        });
    }

    /// <summary>Checks one store now, bypassing the cooldown. Used when a server reports
    /// new mail.</summary>
    public void RequestSync(string storeKey)
        => _ = Task.Run(async () =>
        {
            try { await SyncAsync(false, CancellationToken.None, storeKey).ConfigureAwait(false); }
            catch (Exception ex) { Log.Error($"sync of {storeKey} failed: {ex}"); }
        });

    public void CancelCurrent() => _current?.Cancel();

    /// <summary>Runs sync passes until no further pass was asked for; with a store key, the first
    /// pass looks at only that store.</summary>
    public async Task SyncAsync(bool force, CancellationToken ct, string? onlyStoreKey = null)
    {
        // Zero timeout: a second caller never queues behind a running crawl. It marks that another
        // pass is wanted and returns at once, so timer ticks and watcher callbacks cannot pile up
        // waiting on the gate.
        if (!await _crawlGate.WaitAsync(0, ct).ConfigureAwait(false))
        {
            // A crawl is already running. Ask for another pass afterwards so a file that changed
            // during it (or a request that arrived then) is not lost until the next poll tick —
            // unless this was a single-store request, which is not worth repeating for everyone.
            if (onlyStoreKey is null) _syncRequested = true;
            return;
        }
        try
        {
            do
            {
                // Cleared before the pass starts, so a request that arrives during the pass sets
                // it again and the loop runs one more pass instead of dropping it.
                _syncRequested = false;
                var bypass = force || _bypassCooldown || onlyStoreKey is not null;
                // The bypass is used up by this pass; later queued passes honour the cooldown
                // unless a new request sets it again.
                _bypassCooldown = false;
                using var linked = CancellationTokenSource.CreateLinkedTokenSource(ct);
                // Kept so CancelCurrent and Dispose can cancel the running pass; it is cleared in
                // the finally block when the last pass ends.
                _current = linked;
                await RunOnceAsync(force, bypass, linked.Token, onlyStoreKey).ConfigureAwait(false);
                // Only the first pass of a forced sync is forced; a repeat caused by a request
                // queued meanwhile is judged like a timer poll.
                force = false; // queued passes are ordinary poll-driven ones
                // Such a request was for every store, so a repeat after a single-store pass looks
                // at all of them.
                onlyStoreKey = null;
            } while (_syncRequested && !ct.IsCancellationRequested);
        }
        finally
        {
            _current = null;
            _crawlGate.Release();
        }
        // A request that came after the last check above but before the release found the gate
        // taken and only set the flag; it gets its pass now.
        if (_syncRequested && !ct.IsCancellationRequested) RequestSync(force: false);
    }

    /// <param name="bypassCooldown">Look at every store that looks changed even if it was crawled
    /// moments ago: the request is a sweep, not the timer's own poll.</param>
    async Task RunOnceAsync(bool force, bool bypassCooldown, CancellationToken ct, string? onlyStoreKey = null)
    {
        RefreshStores();

        var enabled = Stores.Where(s => s.Enabled && (onlyStoreKey is null || s.Key == onlyStoreKey)).ToList();
        var crawled = 0;
        foreach (var st in enabled)
        {
            ct.ThrowIfCancellationRequested();
            Sources.IMailSource? source;
            lock (_gate) _sources.TryGetValue(st.Key, out source);
            if (source is null || !source.Exists)
            {
                Update(st, s => s.State = StoreState.Missing);
                continue;
            }

            // The source's stamp is taken once; everything below is judged against it.
            var sourceStamp = source.Stamp();
            var info = _state.Get(st.Key, st.Path);
            var attachments = AttachmentIndexOptions.From(_settings);
            var profileStamp = CrawlOptions.ProfileStampFor(attachments);
            var profileChanged = info.IndexProfile != profileStamp;
            // A store is skipped only when both its stamp and the index profile match the state
            // saved by the last completed crawl; a change of attachment settings forces a full
            // re-read even for an unchanged file.
            if (!force && !profileChanged && sourceStamp.Matches(info))
            {
                Update(st, s =>
                {
                    s.State = StoreState.UpToDate;
                    s.LastCrawl = info.LastCrawlUtc;
                });
                continue;
            }

            // Honoured only after the stamp check shows a change, so a store that settled back is
            // still marked up to date; a forced sync ignores the retry time.
            if (!force && info.RetryAfterUtc is { } retryAfter && DateTime.UtcNow < retryAfter)
            {
                Update(st, s =>
                {
                    s.State = StoreState.Waiting;
                    s.LastCrawl = info.LastCrawlUtc;
                    s.Detail = "Outlook was writing the file; trying again later";
                });
                continue;
            }

            var access = source.Probe();
            if (!access.Readable)
            {
                Update(st, s => { s.State = StoreState.Locked; s.Detail = access.Reason ?? ""; });
                continue;
            }

            // A store crawled a moment ago is left alone for a while; one Outlook holds open is
            // left alone longer.
            var cooldown = access.OpenInOutlook ? OpenFileRescanInterval : RescanCooldown;
            // The cooldown applies only after a completed crawl; an interrupted or failed one is
            // looked at again on the next pass. For example, with the default fifteen minutes, a
            // store crawled ten minutes ago is reported up to date, and one that Outlook holds
            // open waits three hours.
            if (!bypassCooldown && !profileChanged && info.LastCrawlCompleted
                && info.LastCrawlUtc is { } last && DateTime.UtcNow - last < cooldown)
            {
                Update(st, s =>
                {
                    s.State = StoreState.UpToDate;
                    s.LastCrawl = info.LastCrawlUtc;
                });
                continue;
            }

            IsBusy = true;
            Update(st, s =>
            {
                s.State = StoreState.Indexing;
                s.Scanned = 0; s.Indexed = 0; s.Total = 0; s.Detail = "";
            });

            var profile = _settings.Performance;
            var options = CrawlOptions.FromProfile(profile);
            options.IndexJunk = _settings.IndexJunk;
            options.Attachments = attachments;
            options.ReindexAll = profileChanged;
            if (access.OpenInOutlook)
            {
                // Outlook is sharing the machine: no more than four crawl threads.
                options.MaxDegreeOfParallelism = Math.Min(options.MaxDegreeOfParallelism, 4);
            }
            foreach (var folder in _settings.ExcludedFolders) options.ExcludedFolderNames.Add(folder);
            if (profileChanged)
                Log.Info($"[{st.DisplayName}] re-reading every item: index profile changed from '{info.IndexProfile ?? "none"}' to '{profileStamp}'");

            var progress = new Progress<CrawlProgress>(p => Update(st, s =>
            {
                s.Total = p.Total; s.Scanned = p.Scanned; s.Indexed = p.Indexed;
                s.Detail = p.Phase.StartsWith("Paused", StringComparison.Ordinal) ? p.Phase : (p.CurrentFolder ?? "");
            }));

            var length = sourceStamp.Length;
            var mem = SystemMemory.Query();
            Log.Info($"[{st.DisplayName}] starting crawl of {st.Path} ({length / 1_048_576.0:N0} MB{(access.OpenInOutlook ? ", open in Outlook, reading through its lock" : "")}); profile '{profile.Name}': {profile.Describe()}; free memory {MemoryStatus.Format(mem.AvailableBytes)} of {MemoryStatus.Format(mem.TotalBytes)}");
            CrawlResult result;
            try { result = await Task.Run(() => source.Crawl(_index, options, progress, ct, st.DisplayName), ct).ConfigureAwait(false); }
            catch (Exception ex)
            {
                // A crawl that throws leaves the store interrupted or failed, not indexing; the
                // exception still leaves the pass.
                var cancelled = ex is OperationCanceledException;
                Update(st, s => { s.State = cancelled ? StoreState.Waiting : StoreState.Error; s.Detail = cancelled ? "Interrupted" : ex.Message; });
                throw;
            }
            finally { IsBusy = false; }
            crawled++;

            // Set for every outcome, so the cooldown check still needs LastCrawlCompleted to tell
            // a finished crawl from an interrupted one.
            info.LastCrawlUtc = DateTime.UtcNow;
            info.LastCrawlCompleted = result.Completed;
            // A read that found the file changing under it is tried again on its own after a delay.
            bool staleRead = !result.Completed && result.Error is not null
                && result.Error.Contains("changed while", StringComparison.OrdinalIgnoreCase);
            info.RetryAfterUtc = staleRead ? DateTime.UtcNow + StaleRetryDelay : null;
            info.Total = result.Total;
            info.Indexed = result.Indexed;
            // The stamp and profile are saved only for a completed crawl, so a partial crawl never
            // makes the store look up to date.
            if (result.Completed)
            {
                info.FileWriteTimeUtcAtCrawl = sourceStamp.WriteTimeUtc;
                info.FileLengthAtCrawl = length;
                info.IndexProfile = profileStamp;
            }
            _state.Save();
            // What the store holds after this crawl, from the index itself: an incremental crawl
            // finds only a few messages.
            var docCount = 0;
            // Counted again from the index, since the crawl result covers only the items read in
            // this run.
            try { docCount = _index.GetStoreSummaries().FirstOrDefault(x => x.Key == st.Key)?.Count ?? 0; } catch { }
            Update(st, s =>
            {
                s.LastCrawl = info.LastCrawlUtc;
                s.DocCount = docCount;
                if (result.Completed) { s.State = StoreState.UpToDate; s.Detail = ""; }
                else if (staleRead) { s.State = StoreState.Waiting; s.Detail = result.Error; }
                else if (result.Error is not null && result.Error.Contains("locked", StringComparison.OrdinalIgnoreCase)) { s.State = StoreState.Locked; s.Detail = result.Error; }
                else if (result.Error is not null) { s.State = StoreState.Error; s.Detail = result.Error; }
                else { s.State = StoreState.Waiting; s.Detail = "Interrupted"; }
            });
        }

        // A crawl leaves much garbage behind, a good part of it on the large object heap; one
        // compacting collection after a pass that crawled gives that memory back.
        if (crawled > 0) ReleaseMemory();
        Changed?.Invoke();
    }

    /// <summary>Compacts the large object heap once with a full blocking collection and logs the
    /// working set before and after.</summary>
    static void ReleaseMemory()
    {
        try
        {
            var before = SystemMemory.ProcessWorkingSet();
            // The mode resets to default after the next blocking collection, so the compaction
            // happens just once.
            GCSettings.LargeObjectHeapCompactionMode = GCLargeObjectHeapCompactionMode.CompactOnce;
            GC.Collect(GC.MaxGeneration, GCCollectionMode.Aggressive, blocking: true, compacting: true);
            Log.Info("memory released after sync: working set " + MemoryStatus.Format(before)
                + " -> " + MemoryStatus.Format(SystemMemory.ProcessWorkingSet()));
        }
        catch (Exception ex) { Log.Debug("release memory: " + ex.Message); }
    }

    /// <summary>Deletes the index and crawls every store from scratch.</summary>
    public async Task RebuildAsync(CancellationToken ct)
    {
        CancelCurrent();
        // Waits for the running crawl to stop before deleting, so no crawl writes into an index
        // that is being cleared.
        await _crawlGate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            _index.DeleteAll();
            _state.Reset();
            // Every store is shown as waiting or disabled straight away, before the new crawl gets
            // to it.
            lock (_gate) foreach (var s in _stores.Values) { s.DocCount = 0; s.State = s.Enabled ? StoreState.Waiting : StoreState.Disabled; s.LastCrawl = null; }
            Changed?.Invoke();
        }
        finally { _crawlGate.Release(); }
        // The gate is released first, since SyncAsync takes it again and would otherwise return at
        // once.
        await SyncAsync(force: true, ct).ConfigureAwait(false);
    }

    void Update(StoreStatus st, Action<StoreStatus> change)
    {
        // Changes to status objects are made under the lock that readers of Stores take; the event
        // is raised outside it.
        lock (_gate) change(st);
        StoreChanged?.Invoke(st);
    }

    public void Dispose()
    {
        _timer?.Dispose();
        _current?.Cancel();
        lock (_watcherGate)
        {
            foreach (var w in _watchers.Values) { try { w.Dispose(); } catch { } }
            _watchers.Clear();
        }
    }
}
