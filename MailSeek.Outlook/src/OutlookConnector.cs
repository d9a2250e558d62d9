using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using MailSeek.Core.Diagnostics;
using MailSeek.Core.Models;
using MailSeek.Core.Indexing;
using MailSeek.Core.Search;
using MailSeek.Core.Sources;
using MailSeek.Core.Settings;
using MailSeek.Core.Stores;
using MailSeek.Core.Sync;
using MailSeek.Core.Text;

namespace MailSeek.Outlook;

using Outlook = Microsoft.Office.Interop.Outlook;

/// <summary>
/// The live tie-in to running desktop Outlook, on a dedicated STA thread.
/// Everything COM goes through it, and COM objects are per-thread, so nothing is
/// cached across calls.
/// </summary>
public sealed partial class OutlookConnector : IDisposable
{
    // ============================================================ properties
    // Outlook/MAPI property tags the sweep filters on. PR_LOCAL_COMMIT_TIME_MAX
    // is the store-wide change watermark.
    private const string PropTag = "http://schemas.microsoft.com/mapi/proptag/";
    private const string PrLocalCommitTimeMax = "http://schemas.microsoft.com/mapi/proptag/0x670A0040";
    private const string PrLastModified = "http://schemas.microsoft.com/mapi/proptag/0x30080040";

    // Properties the lookup of an item inside its folder filters on.
    private const string PrSearchKey = "http://schemas.microsoft.com/mapi/proptag/0x300B0102";
    private const string PrInternetMessageId = "http://schemas.microsoft.com/mapi/proptag/0x1035001F";

    // ============================================================= state
    private readonly SearchIndex _index;
    private readonly IndexCoordinator _coordinator;
    private readonly AppSettings _settings;
    private readonly SyncState _state;
    private readonly StaThread _sta = new("MailSeek.Outlook");

    private Outlook.Application? _app;
    private Outlook.NameSpace? _ns;
    private readonly List<Outlook.Items> _watchedItems = new(); // keep sinks alive
    private readonly Dictionary<string, OutlookStoreInfo> _stores = new(StringComparer.Ordinal);
    private System.Threading.Timer? _pollTimer;
    private System.Threading.Timer? _sweepTimer;
    private System.Threading.Timer? _commitTimer;
    /// <summary>
    /// These are read from timer threads and written from the STA thread.
    /// </summary>
    private volatile bool _connected;
    private volatile bool _sweeping;
    /// <summary>
    /// This is an int rather than a bool so it can be set and tested with Interlocked from both the
    /// STA thread and the timer thread.
    /// </summary>
    private int _dirty;
    private bool _disposed;

    public event Action<string>? StatusChanged;
    public string Status { get; private set; } = "Outlook: not running";
    public bool IsConnected => _connected;
    public event Action<int>? ItemsIndexed;

    public OutlookConnector(SearchIndex index, IndexCoordinator coordinator, AppSettings settings, SyncState state)
    {
        _index = index;
        _coordinator = coordinator;
        _settings = settings;
        _state = state;
        // The STA thread runs from construction, so Invoke calls work before Start is called.
        _sta.Start();
    }

    /// <summary>Start all the periodic machinery. All of it is a no-op while
    /// Outlook is not running.</summary>
    public void Start()
    {
        // The first poll runs after 1 s and then every 8 s. The commit timer runs every 20 s.
        _pollTimer ??= new System.Threading.Timer(_ => Poll(), null, TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(8));
        _commitTimer ??= new System.Threading.Timer(_ => CommitIfDirty(), null, TimeSpan.FromSeconds(20), TimeSpan.FromSeconds(20));
        // The sweep interval is clamped to at least 20 s, so a setting of 5 still sweeps every 20
        // s.
        var sweep = TimeSpan.FromSeconds(Math.Max(20, _settings.OutlookSweepIntervalSeconds));
        _sweepTimer ??= new System.Threading.Timer(
            _ => { if (_connected && !_sweeping) _ = SweepAllAsync(null, CancellationToken.None); },
            null, sweep, sweep);
    }

    /// <summary>Called by the coordinator before it starts a crawl or a sync.</summary>
    public bool TryConnectNow()
        => _sta.Invoke(() => TryConnect());

    /// <summary>
    /// The snapshot is taken on the STA thread, which owns the store map.
    /// </summary>
    public IReadOnlyList<OutlookStoreInfo> GetStores()
        => _sta.Invoke(() => _stores.Values.ToList());

    public IReadOnlyList<string> DebugStores() => _sta.Invoke(() =>
    {
        var list = new List<string>();
        if (_ns is null) { list.Add("not connected"); return list; }
        Outlook.Stores? stores = null;
        try
        {
            stores = _ns.Stores;
            list.Add($"Stores.Count = {stores.Count}; Folders.Count = {_ns.Folders.Count}; profile = {_ns.CurrentProfileName}");
            // Outlook collections are 1-based.
            for (int i = 1; i <= stores.Count; i++)
            {
                Outlook.Store? s = null;
                try
                {
                    s = stores[i];
                    string dname = "?"; try { dname = s.DisplayName; } catch (Exception ex) { dname = "ERR " + ex.Message; }
                    string fp = "?"; try { fp = s.FilePath; } catch (Exception ex) { fp = "ERR " + ex.Message; }
                    string type = "?"; try { type = s.ExchangeStoreType.ToString(); } catch (Exception ex) { type = "ERR " + ex.Message; }
                    string cached = "?"; try { cached = s.IsCachedExchange.ToString(); } catch { }
                    string pstPath = "-";
                    string recordKey = "-";
                    try { pstPath = s.PropertyAccessor.GetProperty(PropTag + "0x6700001F") as string ?? "null"; } catch (Exception ex) { pstPath = "ERR " + ex.Message.Trim(); }
                    try { recordKey = s.PropertyAccessor.GetProperty(PropTag + "0x0FF90102") is byte[] b ? Convert.ToHexString(b) : "?"; } catch (Exception ex) { recordKey = "ERR " + ex.Message.Trim(); }
                    list.Add($"[{i}] {dname} | {type} | cached={cached} | FilePath='{fp}' | PR_PST_PATH='{pstPath}' | recordKey={recordKey}");
                }
                catch (Exception ex) { list.Add($"[{i}] ERR {ex.Message}"); }
                finally { OutlookInterop.Release(s); }
            }
            var rootFolders = _ns.Folders;
            for (int i = 1; i <= rootFolders.Count; i++)
            {
                Outlook.MAPIFolder? f = null;
                try { f = rootFolders[i]; list.Add($"root folder [{i}] {f.Name} store={f.Store?.DisplayName}"); }
                catch (Exception ex) { list.Add($"root folder [{i}] ERR {ex.Message}"); }
                finally { OutlookInterop.Release(f); }
            }
        }
        catch (Exception ex) { list.Add("ERR " + ex); }
        finally { OutlookInterop.Release(stores); }
        return list;
    });

    // ============================================================ connecting
    private void Poll()
    {
        if (_disposed) return;
        try
        {
            bool running = OutlookInterop.IsOutlookRunning();
            // The STA work is queued and not awaited, so a slow connect does not hold up the poll
            // timer thread.
            if (running && !_connected)
                _sta.InvokeAsync(() => TryConnect());
            else if (!running && _connected)
                _sta.InvokeAsync(() => HandleDisconnected("Outlook closed"));
        }
        catch (Exception ex) { Log.Warn("outlook poll: " + ex.Message); }
    }

    private void OnQuit()
    {
        Log.Info("Outlook is quitting");
        HandleDisconnected("Outlook closing");
    }

    private void HandleDisconnected(string why)
    {
        // Repeated quit and poll notifications after the first disconnect return here, so cleanup
        // and the follow-up sync happen only once.
        if (!_connected && _app is null) return;
        Cleanup();
        SetStatus("Outlook: not running");

        // Outlook may still be abandoning its session for a few seconds after
        // closing the window. Only once the process is actually gone is Outlook's
        // store file released, so that is when the catch-up sweep can finish it.
        _ = Task.Run(async () =>
        {
            var sw = Stopwatch.StartNew();
            // The wait polls every 2 s for up to 3 minutes. After that the sync is requested
            // whether or not the process has exited.
            while (OutlookInterop.IsOutlookRunning() && sw.Elapsed < TimeSpan.FromMinutes(3))
                await Task.Delay(2000).ConfigureAwait(false);
            await Task.Delay(1500).ConfigureAwait(false); // file handles sometimes trail the process
            _coordinator.RequestSync(false, true);
        });
    }

    private void SetStatus(string s)
    {
        // Repeating the same status raises no event.
        if (Status == s) return;
        Status = s;
        // Exceptions thrown by subscribers are swallowed so they cannot break the caller on the
        // STA thread.
        try { StatusChanged?.Invoke(s); } catch { }
    }

    // ============================================================ same-thread helpers
    private void RefreshStores()
    {
        if (_ns is null) return;
        // The map is rebuilt from scratch. Stores that were removed disappear, and stores without
        // a resolvable path are never entered.
        _stores.Clear();
        Outlook.Stores? stores = null;
        try
        {
            stores = _ns.Stores;
            for (int i = 1, n = stores.Count; i <= n; i++)
            {
                Outlook.Store? store = null;
                try
                {
                    store = stores[i];
                    string path = ResolveStorePath(store);
                    if (string.IsNullOrWhiteSpace(path))
                    {
                        Log.Warn($"store '{SafeName(store)}' has no resolvable file path; live updates for it are disabled");
                        continue;
                    }
                    bool pstProvider = false;
                    try { pstProvider = store.ExchangeStoreType == Outlook.OlExchangeStoreType.olNotExchange; } catch { }
                    var info = new OutlookStoreInfo(store.StoreID, store.DisplayName, path, pstProvider);
                    // Stores are keyed by StoreID, which is what live items report through their
                    // folder.
                    _stores[info.StoreId] = info;
                    _coordinator.NoteOutlookStore(path, info.DisplayName, info.StoreId);
                }
                catch (Exception ex) { Log.Warn("store enumeration: " + ex.Message); }
                finally { OutlookInterop.Release(store); }
            }
        }
        catch (Exception ex) { Log.Warn("stores: " + ex.Message); }
        finally { OutlookInterop.Release(stores); }
    }

    private void NoteAccounts()
    {
        if (_ns is null) return;
        Outlook.Accounts? accounts = null;
        try
        {
            accounts = _ns.Accounts;
            for (int i = 1, n = accounts.Count; i <= n; i++)
            {
                Outlook.Account? a = null;
                try
                {
                    a = accounts[i];
                    // Both the SMTP address and the user name are passed to the coordinator. A
                    // failure on one account is skipped silently.
                    _coordinator.NoteOutlookAccount(a.SmtpAddress);
                    _coordinator.NoteOutlookAccount(a.UserName);
                }
                catch { }
                finally { OutlookInterop.Release(a); }
            }
        }
        catch (Exception ex) { Log.Debug("accounts: " + ex.Message); }
        finally { OutlookInterop.Release(accounts); }
    }

    private static string SafeName(Outlook.Store store)
    {
        try { return store.DisplayName; } catch { return "?"; }
    }

    /// <summary>
    /// A store's file path. Outlook's own FilePath comes first; when it is empty,
    /// the profile section that carries the store's record key names the file,
    /// and last a unique display-name match among the discovered stores.
    /// </summary>
    private static string ResolveStorePath(Outlook.Store store)
    {
        try
        {
            string fp = store.FilePath;
            if (!string.IsNullOrWhiteSpace(fp)) return fp;
        }
        catch { }

        try
        {
            // Only a 16-byte record key is looked up among the profile sections. The file it names
            // must also exist on disk.
            if (store.PropertyAccessor.GetProperty(PropTag + "0x0FF90102") is byte[] recordKey && recordKey.Length == 16)
            {
                var storePaths = StoreDiscovery.ProfileSectionPaths();
                if (storePaths.TryGetValue(Convert.ToHexString(recordKey), out string? profileFile) && File.Exists(profileFile))
                    return profileFile;
            }
        }
        catch { }

        try
        {
            string name = store.DisplayName;
            var matches = StoreDiscovery.Discover()
                .Where(p => string.Equals(StoreKey.DisplayName(p), name, StringComparison.OrdinalIgnoreCase))
                .ToList();
            // A display-name match is used only when exactly one discovered file has that name.
            // Zero or several matches fall through to "".
            if (matches.Count == 1) return matches[0];
        }
        catch { }
        return "";
    }

    public IReadOnlyList<string> VerifyNids(string storeDisplayName, int count, string? fileOverride = null)
    {
        // Compares the newest Inbox items as Outlook sees them (EntryID-derived
        // NID, PR_SEARCH_KEY, message id) with the candidate file: by NID first,
        // then by subject anywhere in the file's Inbox folders.
        return _sta.Invoke(() =>
        {
            var rows = new List<string>();
            if (_ns is null) { rows.Add("not connected"); return rows; }

            var store = _stores.Values.FirstOrDefault(s =>
                string.Equals(s.DisplayName, storeDisplayName, StringComparison.OrdinalIgnoreCase));
            if (store is null) { rows.Add("store not found: " + storeDisplayName); return rows; }
            // Only the file path is replaced. The StoreID used to open the store is still
            // Outlook's.
            if (fileOverride is not null) store = store with { FilePath = fileOverride };

            Outlook.Store? st = null; Outlook.MAPIFolder? inbox = null; Outlook.Items? items = null;
            try
            {
                st = _ns.GetStoreFromID(store.StoreId);
                inbox = st.GetDefaultFolder(Outlook.OlDefaultFolders.olFolderInbox);
                items = inbox.Items;
                rows.Add($"store {store.DisplayName} pstProvider={store.PstProvider} file={store.FilePath} " +
                         $"inbox={inbox.FolderPath} items={items.Count}");

                // relative path of the Inbox inside the file = skip the first
                // backslash segment of Outlook's FolderPath (the store display name)
                string relInbox = RelativeFolderPath(inbox.FolderPath);

                var outlookRows = new List<(string EntryId, uint Masked, string Subject, string SearchKey, string MessageId)>();
                // No more rows are read than the Inbox holds.
                int n = Math.Min(count, items.Count);
                ((Microsoft.Office.Interop.Outlook._Items)items).Sort("[ReceivedTime]", false);
                for (int i = 1; i <= n; i++)
                {
                    object? o = null;
                    try
                    {
                        o = items[i];
                        dynamic d = o;
                        string entryId = d.EntryID;
                        string subject = (string)(d.Subject ?? "");
                        string sk = "-";
                        try { sk = (d.PropertyAccessor.GetProperty(PrSearchKey) is byte[] b) ? Convert.ToHexString(b) : "?"; } catch { }
                        string mid = "-";
                        try { mid = d.PropertyAccessor.GetProperty(PrInternetMessageId) as string ?? "-"; } catch { }
                        outlookRows.Add((entryId, OutlookInterop.NidFromPstEntryId(entryId), subject, sk, mid));
                    }
                    catch (Exception ex) { rows.Add("item error: " + ex.Message); }
                    finally { OutlookInterop.Release(o); }
                }

                // read the candidate file once
                using var xst = new XstReader.XstFile(store.FilePath) { ProcessSignedOrEncryptedOnLoad = false };
                var fileByNid = new Dictionary<uint, string>();          // NID → subject
                var fileBySubject = new Dictionary<string, (uint Nid, string Sk, string Mid)>(StringComparer.Ordinal);
                try
                {
                    // If the file cannot be read, the maps stay empty or partial and each Outlook
                    // row is then reported as not found.
                    CollectNids(xst.RootFolder, 0, ref fileByNid, ref fileBySubject);
                }
                catch (Exception ex) { rows.Add("file read error (locked?): " + ex.Message); }

                foreach (var (entryId, masked, subject, sk, mid) in outlookRows)
                {
                    bool byNid = fileByNid.TryGetValue(masked, out string? fileSubject);
                    // A NID hit counts as MATCH only when the file's subject equals Outlook's
                    // subject exactly (ordinal comparison).
                    bool subjectMatches = byNid && string.Equals(fileSubject, subject, StringComparison.Ordinal);
                    // Message ids longer than 12 characters are cut to 12 plus an ellipsis to keep
                    // the row short.
                    rows.Add($"entryid={entryId} nid=0x{masked:X} searchkey={sk} msgid={(mid.Length > 12 ? mid[..12] + "…" : mid)} " +
                             $"-> {(byNid ? (subjectMatches ? "MATCH" : "SUBJECT DIFFERS") : "nid not found in file Inbox")}");
                    // if NID miss, check if this same subject appears at a DIFFERENT NID
                    if (!subjectMatches && subject.Length > 0 && fileBySubject.TryGetValue(subject, out var hit))
                    {
                        rows.Add($"      same subject in file: nid=0x{hit.Nid:X} searchkey={hit.Sk} msgid={(hit.Mid.Length > 12 ? hit.Mid[..12] + "…" : hit.Mid)}");
                    }
                }
            }
            catch (Exception ex) { rows.Add("ERR " + ex.Message); }
            finally { OutlookInterop.Release(items); OutlookInterop.Release(inbox); OutlookInterop.Release(st); }
            return rows;
        });
    }

    private static void CollectNids(XstReader.XstFolder folder, int depth,
        ref Dictionary<uint, string> byNid, ref Dictionary<string, (uint Nid, string Sk, string Mid)> bySubject)
    {
        // Recursion stops below 30 levels of folders.
        if (depth > 30) return;
        foreach (var sub in folder.Folders)
        {
            if (string.Equals(sub.DisplayName, "Inbox", StringComparison.OrdinalIgnoreCase))
            {
                foreach (var msg in sub.GetMessages())
                {
                    // In the NID map, a later message with the same NID overwrites an earlier one.
                    // In the subject map, the first message seen with a subject is kept.
                    byNid[msg.NidValue] = msg.Subject ?? "";
                    if (!string.IsNullOrEmpty(msg.Subject) && !bySubject.ContainsKey(msg.Subject))
                    {
                        string sk = "-";
                        try { sk = msg.Properties[XstReader.ElementProperties.PropertyCanonicalName.PR_SEARCH_KEY]?.Value is byte[] b ? Convert.ToHexString(b) : "-"; } catch { }
                        bySubject[msg.Subject] = (msg.NidValue, sk, msg.InternetMessageId ?? "-");
                    }
                }
            }
            CollectNids(sub, depth + 1, ref byNid, ref bySubject);
        }
    }

    // ============================================================ live events

    private void OnNewMailEx(string entryIdCollection)
    {
        if (string.IsNullOrEmpty(entryIdCollection)) return;
        int changed = 0;
        // The collection is comma-separated. Blanks are trimmed and empty entries dropped, and
        // each id is looked up without a store id.
        foreach (var entryId in entryIdCollection.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            if (IndexEntryId(entryId, null)) changed++;
        if (changed > 0) AfterLiveIndex(changed);
    }

    private void OnItemAdd(object item)
    {
        try
        {
            // The COM object handed to the event handler is released here after indexing, whether
            // or not it was indexed.
            if (IndexItem(item)) AfterLiveIndex(1);
        }
        finally { OutlookInterop.Release(item); }
    }

    private void OnItemChange(object item)
    {
        try
        {
            if (IndexItem(item)) AfterLiveIndex(1);
        }
        finally { OutlookInterop.Release(item); }
    }

    private void AfterLiveIndex(int n)
    {
        // The index is refreshed now so results show the change. The commit itself is left to the
        // 20-second commit timer.
        Interlocked.Exchange(ref _dirty, 1);
        try { _index.Refresh(); } catch { }
        try { ItemsIndexed?.Invoke(n); } catch { }
    }

    private void CommitIfDirty()
    {
        // The flag is cleared before committing, so a live change that lands during the commit
        // sets it again and is committed on the next tick.
        if (Interlocked.Exchange(ref _dirty, 0) == 0) return;
        try { _index.Commit(); }
        catch (Exception ex) { Log.Warn("commit: " + ex.Message); }
    }

    private bool IndexEntryId(string entryId, string? storeId)
    {
        if (_ns is null) return false;
        object? item = null;
        try
        {
            item = storeId is null
                ? _ns.GetItemFromID(entryId)
                : _ns.GetItemFromID(entryId, storeId);
            // A null lookup result counts as not indexed.
            return item is not null && IndexItem(item);
        }
        catch (COMException ex) { Log.Debug("GetItemFromID failed: " + ex.Message); return false; }
        finally { OutlookInterop.Release(item); }
    }

    /// <summary>Run on the STA thread. Releases nothing it does not own.</summary>
    private bool IndexItem(object item)
    {
        Outlook.MAPIFolder? folder = null;
        Outlook.Store? store = null;
        try
        {
            dynamic d = item;
            folder = d.Parent as Outlook.MAPIFolder;
            if (folder is null) return false;
            store = folder.Store;
            if (store is null) return false;

            // A store not yet known triggers one re-enumeration, which covers stores added after
            // connecting. A store still unknown after that, for example one with no resolvable
            // path, is not indexed.
            if (!_stores.TryGetValue(store.StoreID, out var info))
            {
                RefreshStores();
                if (!_stores.TryGetValue(store.StoreID, out info)) return false;
            }
            var ctxStore = _coordinator.GetStoreByPath(info.FilePath);
            // Only a store the coordinator explicitly marks disabled is skipped here. A store it
            // does not know yet is still indexed live, unlike the sweep, which needs Enabled to be
            // true.
            if (ctxStore is { Enabled: false }) return false;

            var ctx = new OutlookItemMapper.StoreContext(
                StoreKey.For(info.FilePath), ctxStore?.DisplayName ?? info.DisplayName, info.StoreId, info.PstProvider);
            string folderPath = RelativeFolderPath(folder.FolderPath);
            if (IsExcludedPath(folderPath)) return false;

            var doc = OutlookItemMapper.Map(item, ctx, folderPath,
                ExistingIdFor(item, ctx), AttachmentIndexOptions.From(_settings));
            if (doc is null) return false;

            _index.AddOrUpdate(doc);
            return true;
        }
        catch (Exception ex) { Log.Debug("index live item: " + ex.Message); return false; }
        finally { OutlookInterop.Release(store); OutlookInterop.Release(folder); }
    }

    private Func<OutlookItemMapper.LiveItemHints, SearchIndex.ExistingDocument?>? ExistingIdFor(
        object item, OutlookItemMapper.StoreContext ctx)
        => hints =>
        {
            try
            {
                return _index.FindExisting(ctx.StoreKey, hints.MessageId, hints.FolderPath,
                    hints.Subject, hints.DateUtc);
            }
            catch { return null; }
        };

    /// <summary>Turns Outlook's "\Inbox\2024" into "Inbox\2024", which is the form
    /// the index stores. Returns "" when the folder is the store root.</summary>
    private static string RelativeFolderPath(string folderPath)
    {
        if (string.IsNullOrEmpty(folderPath)) return "";
        // Outlook's path starts with the store name. "\\Personal\\Inbox\\2024" becomes
        // "Inbox\\2024", and "\\Personal" (the root) becomes "".
        string p = folderPath.TrimStart('\\');
        int i = p.IndexOf('\\');
        return i < 0 ? "" : p[(i + 1)..];
    }

    private bool IsExcludedPath(string relPath)
    {
        // The store root (empty path) is never excluded.
        if (relPath.Length == 0) return false;
        // The options are rebuilt on each call, so changes to the exclusion settings apply from
        // the next item.
        var opts = new CrawlOptions
        {
            IndexJunk = _settings.IndexJunk
        };
        foreach (var e in _settings.ExcludedFolders) opts.ExcludedFolderNames.Add(e);
        // A path is excluded when any one of its segments is an excluded name, so everything below
        // an excluded folder is excluded too.
        foreach (var seg in relPath.Split('\\'))
            if (opts.IsExcludedFolderName(seg)) return true;
        return false;
    }

    // ============================================================ sweep

    /// <summary>The catch-up pass. Reads each folder's message table with a DASL
    /// restriction on PR_LAST_MODIFICATION_TIME so only recent items materialise
    /// as COM objects.</summary>
    /// <param name="sinceUtc">null = incremental since the last sweep;
    /// DateTime.MinValue = full walk (first index / rebuild).</param>
    public async Task<int> SweepAllAsync(DateTime? sinceUtc, CancellationToken ct)
    {
        // A second call while a sweep is running returns 0 at once rather than waiting for it.
        if (!_connected || _sweeping) return 0;
        _sweeping = true;
        try
        {
            var stores = await _sta.InvokeAsync(() => _stores.Values.ToList()).ConfigureAwait(false);
            int total = 0;
            foreach (var store in stores)
            {
                ct.ThrowIfCancellationRequested();
                total += await SweepStoreAsync(store, sinceUtc, ct).ConfigureAwait(false);
            }
            // The commit runs at the end only if something was indexed. Per-folder progress has
            // already set the dirty flag.
            if (total > 0) CommitIfDirty();
            return total;
        }
        catch (Exception ex) { Log.Warn("sweep failed: " + ex.Message); return 0; }
        finally { _sweeping = false; }
    }

    /// <summary>Walks one store in full through Outlook. Returns 0 when Outlook
    /// does not serve a store with that key.</summary>
    public Task<int> CrawlStoreViaOutlookAsync(string storeKey, CancellationToken ct)
    {
        // The store map is read on the STA thread, which rebuilds it when a live item arrives.
        var info = _sta.Invoke(() => _stores.Values.FirstOrDefault(s => StoreKey.For(s.FilePath) == storeKey));
        if (info is null) return Task.FromResult(0);
        return SweepStoreAsync(info, DateTime.MinValue, ct);
    }

    private async Task<int> SweepStoreAsync(OutlookStoreInfo store, DateTime? sinceUtc, CancellationToken ct)
    {
        string key = StoreKey.For(store.FilePath);
        var status = _coordinator.GetStoreByPath(store.FilePath);
        // A store the coordinator does not know, or has disabled, is never swept.
        if (status is not { Enabled: true }) return 0;

        var sync = _state.Get(key, store.FilePath);
        DateTime? since = sync.LastSweepUtc;
        // A completed crawl that is newer than the last sweep is the later
        // starting point.
        if (sync.LastCrawlCompleted && sync.LastCrawlUtc is { } lastGood
            && (since is null || lastGood > since.Value))
            since = lastGood;

        // The caller's explicit value wins, then the stored watermark. A store with neither is
        // looked back three days.
        var when = sinceUtc ?? since ?? DateTime.UtcNow.AddDays(-3);
        // This is taken before any folder is read, so an item changed while the walk is running
        // falls inside the next sweep's window rather than between two windows.
        var startedUtc = DateTime.UtcNow; // recorded as the next sweep's starting point
        // DateTime.MinValue means a full walk: no time window at all.
        bool full = when == DateTime.MinValue;
        // For example, a last sweep at 10:00 UTC gives a window from 09:58. Items changed right at
        // the boundary are seen twice, and the existing-document lookup makes the second pass an
        // update.
        if (!full) when = when.AddMinutes(-2); // small overlap; dedup handles it

        var folderList = await _sta.InvokeAsync(() => ListFolders(store)).ConfigureAwait(false);
        int indexed = 0;
        foreach (var (entryId, path) in folderList)
        {
            ct.ThrowIfCancellationRequested();
            if (IsExcludedPath(path)) continue;
            // Each folder is a separate STA call, so other Outlook work such as opening or
            // previewing can run between folders.
            int n = await _sta.InvokeAsync(() => SweepFolder(store, entryId, path, full ? null : when)).ConfigureAwait(false);
            indexed += n;
            if (n > 0)
            {
                Interlocked.Exchange(ref _dirty, 1);
                try { _index.Refresh(); } catch { }
                try { ItemsIndexed?.Invoke(n); } catch { }
            }
        }

        // This is reached only when every folder was visited. A cancellation or a thrown exception
        // leaves the old watermark, so the next sweep covers the same window again.
        sync.LastSweepUtc = startedUtc;
        _state.Save();
        if (indexed > 0) Log.Info($"[{store.DisplayName}] swept {indexed} changed items via Outlook");
        return indexed;
    }

    /// <summary>Every folder of a store with its EntryID. The walk is metadata-
    /// only: no item cursors, no watermark reads, nothing that downloads messages.</summary>
    private List<(string EntryId, string Path)> ListFolders(OutlookStoreInfo store)
    {
        var list = new List<(string, string)>();
        if (_ns is null) return list;
        Outlook.Store? st = null;
        Outlook.MAPIFolder? root = null;
        try
        {
            st = _ns.GetStoreFromID(store.StoreId);
            root = st.GetRootFolder();
            WalkFolders(root, "", list, 0);
        }
        catch (Exception ex) { Log.Warn("list folders of " + store.DisplayName + ": " + ex.Message); }
        finally { OutlookInterop.Release(root); OutlookInterop.Release(st); }
        return list;
    }

    /// <summary>Run on the STA thread. Returns how many items were indexed.</summary>
    private int SweepFolder(OutlookStoreInfo store, string folderEntryId, string path, DateTime? sinceUtc)
    {
        if (_ns is null) return 0;
        Outlook.MAPIFolder? folder = null;
        Outlook.Table? table = null;
        int indexed = 0;
        try
        {
            folder = _ns.GetFolderFromID(folderEntryId, store.StoreId);

            // PR_LOCAL_COMMIT_TIME_MAX is a mutation watermark. If it is older
            // than the sweep window, no item in this folder changed since the
            // last sweep — skip the table entirely.
            if (sinceUtc is not null)
            {
                try
                {
                    // When the folder's newest commit is older than the window start, the table is
                    // never opened. This is the cheap path for untouched folders on each
                    // incremental sweep.
                    if (folder.PropertyAccessor.GetProperty(PrLocalCommitTimeMax) is DateTime t)
                    {
                        // The watermark is read as local wall time and converted, so it compares
                        // with the UTC window start.
                        var local = DateTime.SpecifyKind(t, DateTimeKind.Local);
                        if (local.ToUniversalTime() < sinceUtc.Value) return 0;
                    }
                }
                catch { /* watermark unreadable: scan anyway */ }
            }

            string restriction = "";
            if (sinceUtc is not null)
            {
                // PR_LAST_MODIFICATION_TIME is what makes catch-up cheap: a
                // restricted table holds only recent items, so the per-item COM
                // objects below are created for a handful of candidates instead of
                // tens of thousands. DASL wants local wall time.
                var local = sinceUtc.Value.ToLocalTime();
                string iso = local.ToString("g", System.Globalization.CultureInfo.CurrentCulture);
                restriction = $"@SQL=\"{PrLastModified}\" >= '{iso}'";
            }
            // Without a restriction (full walk), the table holds every item in the folder.
            table = restriction.Length == 0
                ? folder.GetTable(Type.Missing, Type.Missing)
                : folder.GetTable(restriction, Type.Missing);

            // Read the EntryIDs off the table first and only then bind item
            // objects, so the table is not walked while items are mapped.
            var ids = new List<string>();
            // An incremental sweep binds at most 5000 items per folder per pass. A full walk (null
            // window) is unbounded.
            int cap = sinceUtc is null ? int.MaxValue : 5000;
            while (!table.EndOfTable)
            {
                Outlook.Row row = table.GetNextRow();
                try { ids.Add((string)row["EntryID"]); }
                finally { OutlookInterop.Release(row); }
                // Rows are read until the end of the table or until the cap is reached, whichever
                // comes first.
                if (ids.Count >= cap) break;
            }
            if (sinceUtc is null && ids.Count > 0)
                Log.Info($"[{store.DisplayName}] crawling '{path}' through Outlook: {ids.Count:N0} items");

            var ctx = new OutlookItemMapper.StoreContext(
                StoreKey.For(store.FilePath),
                _coordinator.GetStoreByPath(store.FilePath)?.DisplayName ?? store.DisplayName,
                store.StoreId, store.PstProvider);
            var opt = AttachmentIndexOptions.From(_settings);
            foreach (string id in ids)
            {
                object? item = null;
                try
                {
                    item = _ns.GetItemFromID(id, store.StoreId);
                    var doc = OutlookItemMapper.Map(item, ctx, path, ExistingIdFor(item, ctx), opt);
                    // A null result from the mapper means the item produces no document. It is not
                    // counted.
                    if (doc is null) continue;
                    _index.AddOrUpdate(doc);
                    indexed++;
                }
                catch (Exception ex) { Log.Debug("sweep item failed: " + ex.Message); }
                finally { OutlookInterop.Release(item); }
            }
        }
        catch (Exception ex) { Log.Debug($"sweep folder '{path}': {ex.Message}"); }
        finally { OutlookInterop.Release(table); OutlookInterop.Release(folder); }
        return indexed;
    }

    // ============================================================ actions

    /// <summary>Opens the item in a normal Outlook inspector. EntryID is the fast
    /// path; the store-routed Find is the fallback for items that moved since they
    /// were indexed.</summary>
    public Task<string?> OpenItemAsync(SearchHit hit, string storePath) =>
        _sta.InvokeAsync(() =>
        {
            try
            {
                if (!EnsureApplication(true)) return "Outlook could not be started.";
                object? item = LocateItem(hit, storePath);
                if (item is null) return "The item could not be located in Outlook. It may have been moved or deleted since it was indexed.";
                // The item is displayed modelessly, so this call returns while the inspector stays
                // open.
                try { dynamic d = item; d.Display(false); }
                finally { OutlookInterop.Release(item); }
                return null;
            }
            catch (Exception ex) { Log.Warn("open item: " + ex.Message); return ex.Message; }
        });

    /// <summary>Runs a mail action on the item in its own store.</summary>
    public Task<ActionOutcome> ActAsync(SearchHit hit, string storePath, MailAction action) =>
        _sta.InvokeAsync(() =>
        {
            if (!EnsureApplication(true))
                return ActionOutcome.Failed("Outlook could not be started.");

            // The flag target is decided once, before any retry, so a retry never
            // flips it back.
            bool? flagTarget = action switch
            {
                MailAction.FlagForFollowUp => !IsFlagged(hit, storePath),
                MailAction.ClearFlag => false,
                _ => null
            };

            // Outlook can report an item as changed while it is being updated.
            // Look it up again and retry a few times, skipping the EntryID path
            // after the first attempt.
            for (int attempt = 1; attempt <= 4; attempt++)
            {
                // Only the first attempt uses the EntryID. Retries find the item inside its folder
                // instead.
                try { return ActOnce(hit, storePath, action, flagTarget, skipEntryId: attempt > 1); }
                catch (Exception ex) when (IsObjectChanged(ex) && attempt < 4)
                {
                    Log.Debug($"{action}: the item changed while it was being updated; looking it up again ({attempt})");
                    // The backoff grows with each attempt: 500, 1000 and 1500 ms before the
                    // second, third and fourth tries. The STA thread is blocked for that time.
                    Thread.Sleep(500 * attempt);
                }
                catch (Exception ex) when (IsObjectChanged(ex))
                {
                    Log.Warn($"{action}: {ex.Message}");
                    return ActionOutcome.Failed(
                        "Outlook was still updating this message. Please try again in a moment.");
                }
            }
            return ActionOutcome.Failed("Outlook was still updating this message. Please try again in a moment.");
        });

    /// <summary>"has been changed" both as a raw HRESULT from the message API and
    /// as the message Outlook puts on some of its own exceptions.</summary>
    private static bool IsObjectChanged(Exception ex)
        => ex.HResult == unchecked((int)0x80040109)
           || ex.InnerException?.HResult == unchecked((int)0x80040109)
           || ex.Message.Contains("has been changed", StringComparison.OrdinalIgnoreCase);

    private bool IsFlagged(SearchHit hit, string storePath)
    {
        object? item = null;
        try
        {
            item = LocateItem(hit, storePath);
            // An item that cannot be located counts as not flagged, so FlagForFollowUp will set
            // the flag.
            return item is not null && (bool)((dynamic)item).IsMarkedAsTask;
        }
        catch { return false; }
        finally { OutlookInterop.Release(item); }
    }

    /// <param name="flagTarget">Desired flag state for the flag actions,
    /// decided once by the caller — see ActAsync.</param>
    /// <param name="skipEntryId">Skip the EntryID path and locate the item
    /// inside its folder only.</param>
    private ActionOutcome ActOnce(SearchHit hit, string storePath, MailAction action, bool? flagTarget = null, bool skipEntryId = false)
    {
        object? item = null;
        try
        {
            item = LocateItem(hit, storePath, skipEntryId);
            if (item is null) return ActionOutcome.Failed("The item could not be located in Outlook. It may have been moved or deleted since it was indexed.");
            dynamic d = item;
            switch (action)
            {
                case MailAction.Reply:
                    return Compose(d.Reply());
                case MailAction.ReplyAll:
                    return Compose(d.ReplyAll());
                case MailAction.Forward:
                    return Compose(d.Forward());
                case MailAction.FlagForFollowUp:
                case MailAction.ClearFlag:
                    // When the caller did not decide a target, FlagForFollowUp means set and
                    // ClearFlag means clear.
                    bool want = flagTarget ?? action == MailAction.FlagForFollowUp;
                    // When the item is already in the wanted state, nothing is saved or
                    // re-indexed, and the outcome is still Done.
                    if ((bool)d.IsMarkedAsTask != want)
                    {
                        if (want) d.MarkAsTask(Outlook.OlMarkInterval.olMarkNoDate);
                        else d.ClearTaskFlag();
                        d.Save();
                        Reindex(item);
                    }
                    return ActionOutcome.Done(want ? "Flagged for follow-up" : "Flag cleared");
                case MailAction.MoveToFolder:
                    return MoveItem(item, hit);
                default:
                    return ActionOutcome.Failed("Unknown action.");
            }
        }
        catch (Exception ex) when (ex is Microsoft.CSharp.RuntimeBinder.RuntimeBinderException
                                    || ex is MissingMemberException
                                    || ex.HResult == unchecked((int)0x80020006)      // DISP_E_UNKNOWNNAME
                                    || ex.HResult == unchecked((int)0x80020003))     // DISP_E_MEMBERNOTFOUND
        {
            return ActionOutcome.Failed(MailActions.Title(action) + " is not available for this kind of item.");
        }
        catch (Exception ex) when (!IsObjectChanged(ex))
        {
            // "has been changed" propagates to ActAsync's retry loop. Anything else
            // is reported as the action's own failure.
            Log.Warn($"{action}: {ex.Message}");
            return ActionOutcome.Failed(ex.Message);
        }
        finally { OutlookInterop.Release(item); }
    }

    /// <summary>Re-index an item after we changed it, so the result list reflects
    /// flag edits without waiting for the next sweep. Runs on the STA thread.</summary>
    private void Reindex(object item)
    {
        try { if (IndexItem(item)) AfterLiveIndex(1); }
        catch (Exception ex) { Log.Debug("re-index after an action: " + ex.Message); }
    }

    /// <summary>Opens an unsent draft over the item. It is left for the user to send; the
    /// indexer picks it up from Sent Items afterwards, like any other message.</summary>
    private static ActionOutcome Compose(object? draft)
    {
        if (draft is null) return ActionOutcome.Failed("Outlook did not create the message.");
        try { ((dynamic)draft).Display(false); return ActionOutcome.Done(null); }
        finally { OutlookInterop.Release(draft); }
    }

    /// <summary>Lets the user pick a folder and moves the item there, then updates
    /// the index to the item's new location.</summary>
    private ActionOutcome MoveItem(object item, SearchHit hit)
    {
        // The connection is read once, so a disconnect during the action cannot null it out
        // between the check and its use.
        var ns = _ns;
        if (ns is null) return ActionOutcome.Failed("Outlook is not connected.");
        Outlook.MAPIFolder? target = null;
        object? moved = null;
        try
        {
            target = ns.PickFolder();
            // Dismissing the picker is reported as cancelled, not as a failure.
            if (target is null) return ActionOutcome.Cancelled;

            dynamic d = item;
            moved = d.Move(target);      // the moved copy, which has a new EntryID

            // Drop the old row; the moved copy is indexed at its new home below.
            try { _index.Delete(hit.Id); }
            catch (Exception ex) { Log.Debug("moved item: " + ex.Message); }

            bool indexedAtNewHome = false;
            if (moved is not null)
            {
                try { indexedAtNewHome = IndexItem(moved); }
                catch (Exception ex) { Log.Debug("index moved item: " + ex.Message); }
            }
            // This runs even when the moved copy was not indexed, so the deletion above marks the
            // index dirty and gets committed.
            AfterLiveIndex(indexedAtNewHome ? 1 : 0);

            string where;
            try { where = (target.FolderPath ?? target.Name ?? "").TrimStart('\\'); }
            catch { where = "the chosen folder"; }
            return ActionOutcome.Done("Moved to " + where);
        }
        finally { OutlookInterop.Release(moved); OutlookInterop.Release(target); }
    }

    // ============================================================ preview

    /// <summary>Reads the item itself, with no dependence on the indexed copy, and
    /// backfills the index when the indexed body was empty.</summary>
    public Task<PreviewContent?> FetchPreviewAsync(SearchHit hit, string storePath, bool indexedBodyWasEmpty) =>
        _sta.InvokeAsync(() =>
        {
            if (!EnsureApplication(false)) return null;
            object? item = null;
            try
            {
                item = LocateItem(hit, storePath);
                if (item is null) return null;

                dynamic d = item;
                string body = ""; string? html = null;
                try
                {
                    // Only mail and post items carry HTMLBody. Other items, or an empty HTML body,
                    // fall back to the plain body.
                    html = item is Outlook.MailItem mail ? mail.HTMLBody
                         : item is Outlook.PostItem post ? post.HTMLBody : null;
                    if (string.IsNullOrWhiteSpace(html)) { html = null; body = TextUtil.NormalizeWhitespace((string?)d.Body ?? ""); }
                    else body = HtmlToText.Convert(html);
                }
                catch
                {
                    // If reading HTML throws, the plain body is still tried, and it stays empty
                    // when that fails as well.
                    try { body = TextUtil.NormalizeWhitespace((string?)d.Body ?? ""); } catch { }
                }

                var attachments = new List<AttachmentPreview>();
                Outlook.Attachments? atts = null;
                try
                {
                    atts = (Outlook.Attachments)d.Attachments;
                    int n = atts.Count;
                    for (int i = 1; i <= n; i++)
                    {
                        Outlook.Attachment? att = null;
                        try
                        {
                            att = atts[i];
                            // Only attachments stored by value are considered. Embedded items and
                            // OLE objects are skipped.
                            if (att.Type != Outlook.OlAttachmentType.olByValue) continue; // embedded items, OLE
                            // hidden attachments — signature images, logos, inline
                            // pictures, tracking pixels — are message chrome, not
                            // documents
                            bool hidden = false;
                            try
                            {
                                if (att.PropertyAccessor.GetProperty(PropTag + "0x7FFE000B") is bool h) hidden = h;
                            }
                            catch { }
                            if (hidden) continue;
                            string fileName = att.FileName ?? att.DisplayName ?? "";
                            // An attachment with neither a file name nor a display name is skipped
                            // entirely.
                            if (fileName.Length == 0) continue;
                            long size = 0; try { size = att.Size; } catch { }

                            if (!AttachmentText.IsSupported(fileName))
                            {
                                attachments.Add(new AttachmentPreview(fileName, size, "", "preview not available for this file type"));
                                continue;
                            }
                            // The size limit is 30 MB (31,457,280 bytes). Larger attachments are
                            // listed with a note but not extracted.
                            if (size > 30L * 1024 * 1024)
                            {
                                attachments.Add(new AttachmentPreview(fileName, size, "", "too large to preview"));
                                continue;
                            }
                            // Each attachment gets a unique temp file name that keeps the original
                            // extension. The file is deleted in the finally block below, even when
                            // extraction fails.
                            string tmp = Path.Combine(Path.GetTempPath(), "AllMailFound",
                                Guid.NewGuid().ToString("N") + Path.GetExtension(fileName));
                            Directory.CreateDirectory(Path.GetDirectoryName(tmp)!);
                            try
                            {
                                att.SaveAsFile(tmp);
                                string text = AttachmentText.Extract(fileName, File.ReadAllBytes(tmp), 200000);
                                attachments.Add(new AttachmentPreview(fileName, size, text,
                                    text.Length == 0 ? "no readable text" : null));
                            }
                            finally { try { File.Delete(tmp); } catch { } }
                        }
                        catch (Exception ex) { Log.Debug("attachment preview: " + ex.Message); }
                        finally { OutlookInterop.Release(att); }
                    }
                }
                catch { }
                finally { OutlookInterop.Release(atts); }

                // Backfill the index when its copy had no body.
                if (indexedBodyWasEmpty && body.Length > 0)
                {
                    try { if (IndexItem(item)) AfterLiveIndex(1); }
                    catch { /* best effort */ }
                }

                return new PreviewContent { Body = body, Html = html, Attachments = attachments, Source = "Outlook" };
            }
            catch (Exception ex) { Log.Debug("fetch preview: " + ex.Message); return null; }
            finally { OutlookInterop.Release(item); }
        });

    /// <summary>
    /// Resolve a search hit to its Outlook object. EntryID first; otherwise a
    /// lookup inside the hit's folder in its own store.
    /// </summary>
    private object? LocateItem(SearchHit hit, string storePath, bool skipEntryId = false)
    {
        var ns = _ns;
        if (ns is null) return null;

        object? item = null;
        // The EntryID lookup is scoped to the hit's store when a StoreId is recorded. A failed
        // lookup falls through to the folder search.
        if (!skipEntryId && !string.IsNullOrEmpty(hit.EntryId))
        {
            try
            {
                item = string.IsNullOrEmpty(hit.StoreId)
                    ? ns.GetItemFromID(hit.EntryId)
                    : ns.GetItemFromID(hit.EntryId, hit.StoreId);
            }
            catch { item = null; }
        }
        if (item is null && storePath is not null)
        {
            var folder = FindFolder(ns, storePath, hit.FolderPath, out _);
            if (folder is not null)
            {
                try { item = FindInFolder(folder, hit); }
                finally { OutlookInterop.Release(folder); }
            }
        }
        // The returned object is owned and released by the caller.
        return item;
    }

    /// <summary>The folder at <paramref name="relPath"/> inside the store whose file
    /// is <paramref name="storePath"/>, or null when either is not found.</summary>
    private Outlook.MAPIFolder? FindFolder(Outlook.NameSpace ns, string storePath, string relPath, out string? storeId)
    {
        storeId = null;
        // Store files are compared by their normalized path, not by display name.
        string wanted = StoreKey.Normalize(storePath);
        Outlook.Stores? stores = null;
        try
        {
            stores = ns.Stores;
            for (int i = 1, n = stores.Count; i <= n; i++)
            {
                Outlook.Store? store = null;
                try
                {
                    store = stores[i];
                    string path = ResolveStorePath(store);
                    if (path.Length == 0 || StoreKey.Normalize(path) != wanted) continue;
                    storeId = store.StoreID;
                    Outlook.MAPIFolder folder = store.GetRootFolder();
                    foreach (var name in relPath.Split('\\', StringSplitOptions.RemoveEmptyEntries))
                    {
                        Outlook.MAPIFolder? next = null;
                        try { next = folder.Folders[name]; } catch { }
                        // Each level's folder is released as soon as its child is fetched. Only
                        // the final folder is handed to the caller, who owns it.
                        OutlookInterop.Release(folder);
                        // Once the first store whose file matches is found, a missing folder on
                        // the path ends the search with null. Other stores are not tried.
                        if (next is null) return null;
                        folder = next;
                    }
                    return folder;
                }
                finally { OutlookInterop.Release(store); }
            }
        }
        catch (Exception ex) { Log.Warn("find folder: " + ex.Message); }
        finally { OutlookInterop.Release(stores); }
        return null;
    }

    /// <summary>
    /// Find the Outlook item for a search hit inside one folder: by the
    /// PR_SEARCH_KEY carried in the document id, then by message id, then by
    /// subject with a matching date.
    /// </summary>
    private static object? FindInFolder(Outlook.MAPIFolder folder, SearchHit hit)
    {
        Outlook.Items? items = null;
        try
        {
            items = folder.Items;

            // Document ids are expected as "<prefix>:x<hex>", where the hex after the 'x' is
            // PR_SEARCH_KEY. For "s1:x00AB…" (32 or more hex digits) the first lookup runs with
            // "00AB…". An id with no colon, a colon at position 0, or no 'x' marker leaves
            // searchKeyHex empty and skips this lookup.
            int splitPoint = hit.Id.IndexOf(':');
            string searchKeyHex = splitPoint > 0 ? hit.Id[(splitPoint + 1)..] : "";
            // document ids carry the PR_SEARCH_KEY hex after an 'x' marker
            if (searchKeyHex.StartsWith('x')) searchKeyHex = searchKeyHex[1..]; else searchKeyHex = "";
            if (searchKeyHex.Length >= 32 && searchKeyHex.All(Uri.IsHexDigit))
            {
                try
                {
                    var found = items.Find($"@SQL=\"{PrSearchKey}\" = '{searchKeyHex}'");
                    if (found is not null) return found;
                }
                catch { }
            }
            if (!string.IsNullOrEmpty(hit.InternetMessageId))
            {
                try
                {
                    // Message-id lookup, exact, single folder.
                    var found = items.Find($"@SQL=\"{PrInternetMessageId}\" = '{hit.InternetMessageId.Replace("'", "''")}'");
                    if (found is not null) return found;
                }
                catch { }
            }
            if (!string.IsNullOrEmpty(hit.Subject))
            {
                try
                {
                    // Subjects are quoted the same way for the Jet filter.
                    var candidate = items.Find("[Subject] = '" + hit.Subject.Replace("'", "''") + "'");
                    while (candidate is not null)
                    {
                        DateTime? received = null;
                        try { received = (DateTime?)((dynamic)candidate).ReceivedTime; }
                        catch
                        {
                            try { received = (DateTime?)((dynamic)candidate).LastModificationTime; }
                            catch { }
                        }
                        // A subject match is accepted when its time is within 3 minutes of the
                        // hit's date. For example, hit 10:00 and received 10:02 is accepted, while
                        // 10:04 moves on to FindNext. When either date is unknown, the first
                        // subject match is taken.
                        if (hit.Date is null || received is null || Math.Abs((received.Value - hit.Date.Value).TotalMinutes) < 3)
                            return candidate;
                        // Rejected candidates are released here because only the returned one
                        // passes to the caller.
                        OutlookInterop.Release(candidate);
                        candidate = items.FindNext();
                    }
                }
                catch { }
            }
            return null;
        }
        finally { OutlookInterop.Release(items); }
    }

    // ============================================================ shutdown

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        // Timers stop first so no new poll, sweep or commit tick starts during shutdown.
        _pollTimer?.Dispose();
        _sweepTimer?.Dispose();
        _commitTimer?.Dispose();
        // Cleanup touches COM objects, so it has to run on the STA thread that created them,
        // before that thread is disposed.
        try { _sta.Invoke(() => { Cleanup(); return 0; }); } catch { }
        _sta.Dispose();
    }

    // ============================================================ walkers

    internal static void WalkFolders(Outlook.MAPIFolder folder, string path, List<(string, string)> list, int depth)
    {
        // Paths are built relative to the root, parents before children. The root itself is not
        // listed.
        if (depth > 40) return; // guards pathological shortcut loops
        Outlook.Folders? subs = null;
        try
        {
            subs = folder.Folders;
            for (int i = 1, n = subs.Count; i <= n; i++)
            {
                Outlook.MAPIFolder? sub = null;
                try
                {
                    sub = subs[i];
                    string name = sub.Name ?? "";
                    string p = path.Length == 0 ? name : path + "\\" + name;
                    // A folder whose Name or EntryID cannot be read is skipped along with its
                    // whole subtree.
                    list.Add((sub.EntryID, p));
                    WalkFolders(sub, p, list, depth + 1);
                }
                catch { }
                finally { OutlookInterop.Release(sub); }
            }
        }
        catch { }
        finally { OutlookInterop.Release(subs); }
    }

}
