/*
 * Indexes the messages of an IMAP account into the search index, and fetches single messages back
 * for preview, opening and flagging. A crawl connects once and walks the selectable folders that
 * pass the exclusion and account checks. For each folder it compares the server's UIDs and unseen
 * flags with a JSON record kept on disk, and fetches bodies only for new messages, for messages
 * whose read state moved, or for all of them on a full reindex. Messages gone from the server,
 * folders no longer read and folders renumbered under a new UIDVALIDITY are deleted from the index
 * by Nid, and the record is saved and the index committed even when a crawl stops early. Preview,
 * open and flag each open their own connection and find the message by recomputing Nids over the
 * record's UIDs, so they only reach messages that the last saved record lists.
 */
using System.Diagnostics;
using System.IO;
using System.Text.Json;
using MailKit;
using MailKit.Net.Imap;
using MailKit.Search;
using MailKit.Security;
using MimeKit;
using MailSeek.Core.Diagnostics;
using MailSeek.Core.Indexing;
using MailSeek.Core.Models;
using MailSeek.Core.Search;
using MailSeek.Core.Settings;
using MailSeek.Core.Stores;

namespace MailSeek.Core.Sources.Imap;

/// <summary>
/// Mail on a mail server, read with IMAP.
///
/// Each message is indexed under a Nid made from its folder path and uid. Previewing,
/// opening and flagging fetch the one message they need.
///
/// Which folders are read is decided by the account's settings and the crawl's
/// excluded folder names. What is held for each folder is kept between runs, so only
/// what changed is read again.
/// </summary>
public sealed class ImapSource : IMailSource
{
    private readonly MailAccountSetting _account;
    /// <summary>
    /// Returns the stored password for an account key, or null when none is stored; null is what
    /// makes Probe report no access and Connect throw.
    /// </summary>
    private readonly Func<string, string?> _password;

    public ImapSource(MailAccountSetting account, Func<string, string?>? password = null)
    {
        _account = account.Complete();
        // When no loader is given, the password comes from MailCredentials.Load; Test and
        // ListFolders pass a lambda that returns the password typed into the settings window.
        _password = password ?? MailCredentials.Load;
    }

    public MailAccountSetting Account => _account;

    public string Key => StoreKey.For(_account.Key);
    public string Path => _account.Key;

    public string Kind => "imap";
    public string DefaultDisplayName => string.IsNullOrWhiteSpace(_account.DisplayName) ? _account.Key : _account.DisplayName;

    /// <summary>
    /// There is no local file behind this source, so it always reports as existing with a length of
    /// 0.
    /// </summary>
    public bool Exists => true;
    public long Length => 0;

    /// <summary>
    /// Only checks that a password is stored; no connection is made, so a wrong password or an
    /// unreachable host still probes as accessible.
    /// </summary>
    public StoreAccess Probe() =>
        _password(_account.Key) is null
            ? new StoreAccess(false, false, "No password is stored for this account. Enter it again in Settings.")
            : new StoreAccess(true, false, null);

    /// <summary>
    /// The stamp is the current time on every call, so two stamps never compare equal; whether a
    /// crawl is worth running is left to the folder record.
    /// </summary>
    public SourceStamp Stamp() => new(DateTime.UtcNow, 0);

    // ---------------------------------------------------------------------
    // connecting
    // ---------------------------------------------------------------------

    internal ImapClient Connect(CancellationToken ct)
    {
        // A missing password fails as an AuthenticationException, the same type a refused login
        // raises, so Crawl reports both through the same handler.
        var password = _password(_account.Key)
            ?? throw new AuthenticationException("No password is stored for this account.");
        // MailKit takes this timeout in milliseconds, which makes it two minutes per server
        // operation.
        var client = new ImapClient { Timeout = 120_000 };
        try
        {
            // Any Security value other than "starttls" or "none", null included, connects with TLS
            // from the start.
            var secure = _account.Security switch
            {
                "starttls" => SecureSocketOptions.StartTls,
                "none" => SecureSocketOptions.None,
                _ => SecureSocketOptions.SslOnConnect,
            };
            // If connecting or authenticating throws, the client is disposed before the exception
            // moves on; on success the caller owns the client and must dispose it.
            client.Connect(_account.Host, _account.Port, secure, ct);
            client.Authenticate(_account.User, password, ct);
            return client;
        }
        catch
        {
            client.Dispose();
            throw;
        }
    }

    /// <summary>Every folder that is read, excluding the ones this account skips.</summary>
    private IEnumerable<IMailFolder> Folders(ImapClient client, CrawlOptions options)
    {
        // Only the first personal namespace is listed, and GetFolders is called with false so
        // unsubscribed folders are included too.
        var root = client.PersonalNamespaces.Count > 0 ? client.PersonalNamespaces[0] : null;
        var folders = root is null ? [] : client.GetFolders(root, false).ToList();
        if (!folders.Any(f => f.FullName.Equals("INBOX", StringComparison.OrdinalIgnoreCase)))
        {
            // The inbox was not among the listed folders: take it from the client.
            IMailFolder? inbox;
            // Reading Inbox can throw on some connections; a failure here only means the inbox is
            // left out.
            try { inbox = client.Inbox; } catch { inbox = null; }
            if (inbox is not null) folders.Insert(0, inbox);
        }
        foreach (var folder in folders)
        {
            // Folders that cannot be opened (NoSelect) or are only placeholders (NonExistent) hold
            // no messages to read.
            if (folder.Attributes.HasFlag(FolderAttributes.NoSelect)
                || folder.Attributes.HasFlag(FolderAttributes.NonExistent))
                continue;
            var path = PathOf(folder);
            // A folder is dropped when any segment of its path is an excluded name, so excluding
            // "Trash" also drops "Trash\Old".
            if (path.Split('\\').Any(options.IsExcludedFolderName)) continue;
            if (!_account.Reads(path)) continue;
            // The sequence is lazy and runs server calls as it goes; Crawl turns it into a list
            // once, before any folder is opened.
            yield return folder;
        }
    }

    /// <summary>
    /// The folder's path in this program's own style (a backslash is the separator),
    /// not the server's.
    /// </summary>
    private static string PathOf(IMailFolder folder)
    {
        var path = folder.FullName;
        // A separator of '\0' means the server reports no hierarchy, so the name is kept as it is
        // apart from the '/' replacement below.
        if (folder.DirectorySeparator != '\0' && folder.DirectorySeparator != '\\')
            path = path.Replace(folder.DirectorySeparator, '\\');
        // Example: "Archive/Old" with separator '/' becomes "Archive\Old", and "INBOX.Sent" with
        // separator '.' becomes "INBOX\Sent"; a '/' inside a name becomes a separator in either
        // case.
        return path.Replace('/', '\\');
    }

    /// <summary>Nid = hash of the folder path and the uid, so a result points at the folder as well.</summary>
    public static uint NidOf(string folderPath, uint uid)
    {
        uint hash = 2166136261;
        // The path is lowercased first, so "INBOX" and "inbox" give the same Nid, in line with the
        // case-insensitive folder comparisons elsewhere; each UTF-16 char is xored in whole, not
        // byte by byte.
        foreach (var ch in folderPath.ToLowerInvariant())
        {
            hash ^= ch;
            hash *= 16777619;
        }
        // One fixed byte is mixed in between the path and the uid before the uid's bytes follow.
        hash ^= 0x3A;
        hash *= 16777619;
        // The uid goes in one byte at a time, lowest first: for uid 0x01020304 the bytes are 04,
        // 03, 02 and 01.
        for (int i = 0; i < 32; i += 8)
        {
            hash ^= (byte)(uid >> i);
            hash *= 16777619;
        }
        // 0 is never returned; a hash that comes out as 0 is given as 1.
        return hash == 0 ? 1u : hash;
    }

    // ---------------------------------------------------------------------
    // testing a set of settings
    // ---------------------------------------------------------------------

    /// <summary>Connect and look at the account, for the Account Settings window's Test.</summary>
    public static (int folders, long messages, string? error) Test(MailAccountSetting account, string password)
    {
        try
        {
            // A throwaway source built only to reuse Connect with the password typed in, rather
            // than a stored one.
            var source = new ImapSource(account.Complete(), _ => password);
            using var client = source.Connect(CancellationToken.None);
            int folders = 0;
            long messages = 0;
            var root = client.PersonalNamespaces.Count > 0 ? client.PersonalNamespaces[0] : null;
            if (root is not null)
            {
                // The count covers every selectable folder in the first personal namespace,
                // without the account's folder choice, the crawl's exclusions or the inbox
                // fallback that Folders applies.
                foreach (var folder in client.GetFolders(root, false))
                {
                    if (folder.Attributes.HasFlag(FolderAttributes.NoSelect)
                        || folder.Attributes.HasFlag(FolderAttributes.NonExistent)) continue;
                    folders++;
                    try
                    {
                        // A STATUS that fails is swallowed, so that folder still adds to the
                        // folder count but adds nothing to the message count.
                        folder.Status(StatusItems.Count);
                        messages += folder.Count;
                    }
                    catch { }
                }
            }
            client.Disconnect(true);
            return (folders, messages, null);
        }
        catch (Exception ex)
        {
            // Any failure, including a refused login, is returned as its message, with zero
            // counts, instead of being thrown.
            return (0, 0, ex.Message);
        }
    }

    /// <summary>
    /// The folders on an account with how many messages each holds, for the folder
    /// chooser.
    /// </summary>
    public static (IReadOnlyList<(string path, int messages)> folders, string? error) ListFolders(
        MailAccountSetting account, string password)
    {
        try
        {
            var source = new ImapSource(account.Complete(), _ => password);
            using var client = source.Connect(CancellationToken.None);
            var found = new List<(string, int)>();
            var root = client.PersonalNamespaces.Count > 0 ? client.PersonalNamespaces[0] : null;
            if (root is not null)
            {
                foreach (var folder in client.GetFolders(root, false))
                {
                    if (folder.Attributes.HasFlag(FolderAttributes.NoSelect)
                        || folder.Attributes.HasFlag(FolderAttributes.NonExistent)) continue;
                    var count = 0;
                    // A folder whose STATUS fails is still listed, with a count of 0.
                    try { folder.Status(StatusItems.Count); count = folder.Count; } catch { }
                    found.Add((PathOf(folder), count));
                }
            }
            client.Disconnect(true);
            // Sorted by path, ignoring case, so the chooser lists folders in a stable order
            // whatever order the server sent.
            return (found.OrderBy(f => f.Item1, StringComparer.OrdinalIgnoreCase).ToList(), null);
        }
        catch (Exception ex)
        {
            // On failure the list is empty and the error text says why.
            return (Array.Empty<(string, int)>(), ex.Message);
        }
    }

    // ---------------------------------------------------------------------
    // crawl
    // ---------------------------------------------------------------------

    /// <summary>
    /// What is kept between runs, per folder: which UIDs are in the index and which
    /// were unseen at the last look, so a message whose read state changed elsewhere
    /// can be caught up.
    /// </summary>
    private string RecordPath =>
        System.IO.Path.Combine(AppPaths.DataDir, "imap-state", Key + ".json");

    private AccountRecord LoadRecord()
    {
        try
        {
            // A missing, unreadable or malformed file, or one holding JSON null, gives an empty
            // record, so every folder is read as if it were new.
            if (File.Exists(RecordPath))
                return JsonSerializer.Deserialize<AccountRecord>(File.ReadAllText(RecordPath)) ?? new AccountRecord();
        }
        catch (Exception ex) { Log.Debug("imap state: " + ex.Message); }
        return new AccountRecord();
    }

    private void SaveRecord(AccountRecord record)
    {
        try
        {
            Directory.CreateDirectory(System.IO.Path.GetDirectoryName(RecordPath)!);
            // Writing to a temporary file and then moving it over the real one means a failed
            // write leaves the older record in place rather than a half-written one.
            var tmp = RecordPath + ".tmp";
            File.WriteAllText(tmp, JsonSerializer.Serialize(record));
            File.Move(tmp, RecordPath, true);
        }
        catch (Exception ex) { Log.Warn("imap state could not be saved: " + ex.Message); }
    }

    /// <summary>
    /// Forgets the record of what was read, so adding the account again starts from
    /// a clean slate.
    /// </summary>
    public void ForgetState()
    {
        // A missing file or a failed delete is ignored; the index entries themselves are not
        // touched here.
        try { File.Delete(RecordPath); } catch { }
    }

    /// <summary>What is kept for an account between crawls.</summary>
    private sealed class AccountRecord
    {
        /// <summary>Folder path (as shown in searches) to what is held for it.</summary>
        public Dictionary<string, FolderRecord> Folders { get; set; } =
            new(StringComparer.OrdinalIgnoreCase);
    }

    private sealed class FolderRecord
    {
        /// <summary>
        /// 0 means the folder has never been read; CrawlFolder only compares it with the server
        /// once it is non-zero.
        /// </summary>
        public uint UidValidity { get; set; }
        /// <summary>The UIDs in the index, as listed on the server.</summary>
        public string Present { get; set; } = "";
        /// <summary>The UIDs that were unseen at the last look.</summary>
        public string Unseen { get; set; } = "";
    }

    public CrawlResult Crawl(SearchIndex index, CrawlOptions options, IProgress<CrawlProgress>? progress,
        CancellationToken ct, string displayName)
    {
        var sw = Stopwatch.StartNew();
        int scanned = 0, indexed = 0, deleted = 0, errors = 0;
        // Loaded once at the start; CrawlFolder updates it in memory folder by folder, and it is
        // written back only in the finally block.
        var record = LoadRecord();
        bool finished = false;
        string? error = null;

        try
        {
            using var client = Connect(ct);
            var folders = Folders(client, options).ToList();
            progress?.Report(new CrawlProgress(displayName, "Scanning", 0, 0, 0, 0, 0, null));

            foreach (var folder in folders)
            {
                ct.ThrowIfCancellationRequested();
                var path = PathOf(folder);
                try
                {
                    var (scannedFolder, indexedFolder, deletedFolder) = CrawlFolder(folder, path, index, options,
                        record, ct, displayName, progress, () => (scanned, indexed, deleted));
                    scanned += scannedFolder;
                    indexed += indexedFolder;
                    deleted += deletedFolder;
                }
                catch (OperationCanceledException) { throw; }
                catch (Exception ex)
                {
                    errors++;
                    Log.Warn($"[{displayName}] {path}: {ex.Message}");
                }
                progress?.Report(new CrawlProgress(displayName, "Indexing", scanned, scanned, indexed, deleted, errors, path));
            }

            // A folder the account no longer reads at all: its messages come out of the index.
            var present = folders.Select(PathOf).ToHashSet(StringComparer.OrdinalIgnoreCase);
            // A folder that failed above is still in the list, so it is not treated as dropped;
            // this removal is only reached when every folder finished without cancellation.
            foreach (var (path, fr) in record.Folders.Where(f => !present.Contains(f.Key)).ToList())
            {
                // The removed messages are counted in deleted so the final totals and the commit
                // decision include them.
                foreach (var uid in UidSet.Decode(fr.Present))
                {
                    index.DeleteByNid(Key, NidOf(path, uid));
                    deleted++;
                }
                record.Folders.Remove(path);
                Log.Info($"[{displayName}] {path} is no longer read; its messages have been removed from the index");
            }

            // A failed logout does not turn a completed crawl into a failed one.
            try { client.Disconnect(true, ct); } catch { }
            finished = true;
        }
        catch (OperationCanceledException)
        {
            // A cancelled crawl reports an error text but is not counted among the errors.
            error = "Interrupted.";
        }
        catch (AuthenticationException ex)
        {
            error = "The server refused the user name or password (" + ex.Message + ").";
            errors++;
        }
        catch (Exception ex)
        {
            error = ex.Message;
            errors++;
        }
        finally
        {
            // Saving in finally keeps the progress of the folders that finished before a
            // cancellation or failure; the folder being read at that moment keeps its old entry.
            SaveRecord(record);
            // Committing only when something was added or removed avoids an index commit on runs
            // that changed nothing.
            if (indexed > 0 || deleted > 0)
                try { index.Commit(); } catch (Exception ex) { Log.Warn("commit: " + ex.Message); }
        }

        progress?.Report(new CrawlProgress(displayName, finished ? "Done" : "Interrupted",
            scanned, scanned, indexed, deleted, errors, null));
        Log.Info($"[{displayName}] {(finished ? "completed" : "stopped")}: {scanned:N0} on the server, {indexed:N0} indexed, {deleted:N0} removed, {errors:N0} errors in {sw.Elapsed.TotalSeconds:F1}s");
        return new CrawlResult(finished, scanned, scanned, indexed, deleted, errors, sw.Elapsed, error);
    }

    /// <summary>One folder: only what is new or whose read state changed is fetched in full.</summary>
    private (int scanned, int indexed, int deleted) CrawlFolder(IMailFolder folder, string path,
        SearchIndex index, CrawlOptions options, AccountRecord record, CancellationToken ct,
        string displayName, IProgress<CrawlProgress>? progress, Func<(int scanned, int indexed, int deleted)> totals)
    {
        // Opened read-only, as the crawl only reads from the folder.
        folder.Open(FolderAccess.ReadOnly, ct);
        if (!record.Folders.TryGetValue(path, out var fr)) fr = new FolderRecord();
        var uidValidity = folder.UidValidity;

        var present = UidSet.Decode(fr.Present);
        var wasUnseen = UidSet.Decode(fr.Unseen);

        // A new UIDVALIDITY means the numbering itself changed, so what is held for
        // this folder cannot be matched to the server any more: read it again.
        if (fr.UidValidity != 0 && fr.UidValidity != uidValidity)
        {
            Log.Info($"[{displayName}] {path}: the server renumbered this folder; reading it again in full");
            // These deletions are not counted in deleted; every message is then read again as new
            // because present is now empty.
            foreach (var uid in present) index.DeleteByNid(Key, NidOf(path, uid));
            present.Clear();
            wasUnseen.Clear();
        }

        // Flags and size are all that is read about each message; the body is only
        // asked for when there is something to index or to catch up.
        var summaries = folder.Count == 0
            ? []
            : folder.Fetch(0, -1, MessageSummaryItems.UniqueId
                | MessageSummaryItems.Flags | MessageSummaryItems.Size, ct).ToList();
        var serverNow = new SortedSet<uint>(summaries.Select(s => s.UniqueId.Id));
        // A message whose flags did not come back is not counted as unseen.
        var unseenNow = new SortedSet<uint>(summaries
            .Where(s => s.Flags.HasValue && !s.Flags.Value.HasFlag(MessageFlags.Seen))
            .Select(s => s.UniqueId.Id));

        // What this run has to do: anything new, anything whose read state moved,
        // and everything when a full reindex is asked for.
        var toRead = new List<IMessageSummary>();
        foreach (var s in summaries)
        {
            var uid = s.UniqueId.Id;
            bool isNew = !present.Contains(uid);
            // Example: uid 7 was unseen at the last look and is seen now, so it is read again to
            // update its read state; uid 8 seen before and seen now is skipped.
            bool readChanged = !isNew
                && (wasUnseen.Contains(uid) ? !unseenNow.Contains(uid) : unseenNow.Contains(uid));
            if (isNew || readChanged || options.ReindexAll) toRead.Add(s);
        }

        // Gone from the server: out it comes.
        int deleted = 0;
        // Every UID the record held that the server no longer lists is removed from the index by
        // its Nid.
        foreach (var uid in present.Where(u => !serverNow.Contains(u)).ToList())
        {
            index.DeleteByNid(Key, NidOf(path, uid));
            deleted++;
        }

        int indexedNow = 0;
        foreach (var summary in toRead)
        {
            ct.ThrowIfCancellationRequested();
            try
            {
                var message = folder.GetMessage(summary.UniqueId, ct);
                // A message whose flags did not come back is treated as read.
                var read = (summary.Flags ?? MessageFlags.Seen).HasFlag(MessageFlags.Seen);
                var doc = MimeDocumentMapper.Map(message, Key, NidOf(path, summary.UniqueId.Id),
                    read ? 1 : 0, summary.Size ?? 0, path, displayName, options.Attachments,
                    DateTime.Now, read);
                index.AddOrUpdate(doc);
                indexedNow++;
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex)
            {
                // A message that fails to fetch or map is logged and skipped without adding to the
                // error count; it is still recorded as present below, so the next run reads it
                // again only if its read state moves or a full reindex is asked for.
                Log.Debug($"[{displayName}] {path} message {summary.UniqueId}: {ex.Message}");
            }
            // Reports whenever the number indexed so far is a multiple of 50, including while it
            // is still 0.
            if (indexedNow % 50 == 0)
            {
                var (sc, ix, dl) = totals();
                // The folder's whole server count is added to earlier folders' totals even though
                // this folder is not finished yet.
                progress?.Report(new CrawlProgress(displayName, "Indexing", sc + serverNow.Count,
                    sc + serverNow.Count, ix + indexedNow, dl + deleted, 0, path));
            }
        }

        // The entry is replaced with what the server holds now, not with what was indexed; it
        // takes effect on disk only when Crawl saves the record.
        record.Folders[path] = new FolderRecord
        {
            UidValidity = uidValidity,
            Present = UidSet.Encode(serverNow),
            Unseen = UidSet.Encode(unseenNow),
        };
        // Closed with false so nothing is expunged; a failure to close does not undo the folder's
        // results.
        try { folder.Close(false, ct); } catch { }
        return (serverNow.Count, indexedNow, deleted);
    }

    // ---------------------------------------------------------------------
    // preview, open, act
    // ---------------------------------------------------------------------

    /// <summary>
    /// The folder and uid a result was read from, found in the kept record by its Nid.
    /// </summary>
    private (IMailFolder folder, UniqueId uid)? Locate(ImapClient client, SearchHit hit, CancellationToken ct)
    {
        // The record is read from disk on each call, so only messages known to the last saved
        // crawl can be found.
        var record = LoadRecord();
        foreach (var (path, fr) in record.Folders)
        {
            // When the hit names its folder, only that folder's UIDs are checked; otherwise every
            // folder is searched and the first UID whose Nid matches wins.
            if (!string.IsNullOrEmpty(hit.FolderPath)
                && !path.Equals(hit.FolderPath, StringComparison.OrdinalIgnoreCase)) continue;
            foreach (var uid in UidSet.Decode(fr.Present))
            {
                if (NidOf(path, uid) != hit.Nid) continue;
                var folder = FolderAt(client, path, ct);
                // The UniqueId is built with the UIDVALIDITY that was recorded; null comes back
                // when the folder is no longer on the server.
                return folder is null ? null : (folder, new UniqueId(fr.UidValidity, uid));
            }
        }
        return null;
    }

    private IMailFolder? FolderAt(ImapClient client, string path, CancellationToken ct)
    {
        try
        {
            var root = client.PersonalNamespaces.Count > 0 ? client.PersonalNamespaces[0] : null;
            if (root is null) return null;
            // A linear walk over every folder in the first personal namespace, matched on the
            // converted path ignoring case; a listing failure is logged and gives null.
            foreach (var folder in client.GetFolders(root, false, ct))
                if (PathOf(folder).Equals(path, StringComparison.OrdinalIgnoreCase)) return folder;
        }
        catch (Exception ex) { Log.Debug("imap folder lookup: " + ex.Message); }
        return null;
    }

    private MimeMessage? Fetch(SearchHit hit, CancellationToken ct)
    {
        // Each call opens and disposes its own connection, so nothing is shared between previews
        // or opens.
        using var client = Connect(ct);
        var located = Locate(client, hit, ct);
        if (located is null) return null;
        var (folder, uid) = located.Value;
        folder.Open(FolderAccess.ReadOnly, ct);
        // The folder is closed whether or not the fetch succeeds, and a failed close is ignored.
        try { return folder.GetMessage(uid, ct); }
        finally { try { folder.Close(false, ct); } catch { } }
    }

    public PreviewContent? TryPreview(SearchHit hit)
    {
        try
        {
            // Any failure, whether connecting, locating or fetching, gives null, the same as a
            // message that could not be found.
            var message = Fetch(hit, CancellationToken.None);
            if (message is null) return null;
            return new PreviewContent
            {
                Body = MimeDocumentMapper.PreviewBody(message),
                Html = string.IsNullOrWhiteSpace(message.HtmlBody) ? null : message.HtmlBody,
                Attachments = MimeDocumentMapper.PreviewAttachments(message),
                Source = "mail server",
            };
        }
        catch (Exception ex)
        {
            Log.Debug("imap preview: " + ex.Message);
            return null;
        }
    }

    /// <summary>
    /// The work runs synchronously on the caller's thread, and the result comes back as an already
    /// completed task: null on success, otherwise text saying why.
    /// </summary>
    public Task<string?> OpenAsync(SearchHit hit)
    {
        try
        {
            var message = Fetch(hit, CancellationToken.None);
            if (message is null) return Task.FromResult<string?>("The message is no longer on the server, or the account could not be reached.");
            var dir = System.IO.Path.Combine(AppPaths.DataDir, "opened");
            Directory.CreateDirectory(dir);
            // The file is named by the Nid and overwritten if it exists, so opening the same
            // result twice reuses one file under the data directory.
            var fileName = System.IO.Path.Combine(dir, $"{hit.Nid}.eml");
            using (var stream = new FileStream(fileName, FileMode.Create, FileAccess.Write))
                message.WriteTo(stream);
            // UseShellExecute hands the .eml file to whatever program the system has set for that
            // type.
            Process.Start(new ProcessStartInfo(fileName) { UseShellExecute = true });
            return Task.FromResult<string?>(null);
        }
        catch (Exception ex)
        {
            return Task.FromResult<string?>(ex.Message);
        }
    }

    public Task<ActionOutcome> ActAsync(SearchHit hit, MailAction action)
    {
        // Only flagging changes the server; every other action fails with a message naming that
        // action.
        if (action is not (MailAction.Flag or MailAction.ClearFlag))
            return Task.FromResult(ActionOutcome.Failed(
                $"{MailActions.Title(action)} is not available for a mail account. Open the message and use your mail program, which can send from this account."));
        try
        {
            using var client = Connect(CancellationToken.None);
            var located = Locate(client, hit, CancellationToken.None);
            if (located is null) return Task.FromResult(ActionOutcome.Failed("The message is no longer on the server."));
            var (folder, uid) = located.Value;
            // Read-write access is needed because flags are changed on the server.
            folder.Open(FolderAccess.ReadWrite, CancellationToken.None);
            try
            {
                bool flagged = false;
                foreach (var s in folder.Fetch([uid], MessageSummaryItems.Flags, CancellationToken.None))
                    flagged = (s.Flags ?? MessageFlags.Flagged).HasFlag(MessageFlags.Flagged);
                // Flag sets the flag when it is clear and clears it when it is set. ClearFlag always
                // aims for clear.
                bool wantFlagged = action == MailAction.Flag ? !flagged : false;
                // Example: a message that is not flagged gets Flag, so wantFlagged is true and the
                // flag is added; ClearFlag on an unflagged message makes no server call but still
                // reports the flag as cleared.
                if (wantFlagged != flagged)
                {
                    if (wantFlagged)
                        folder.AddFlags(new[] { uid }, MessageFlags.Flagged, true, CancellationToken.None);
                    else
                        folder.RemoveFlags(new[] { uid }, MessageFlags.Flagged, true, CancellationToken.None);
                }
                // Only the server's flag is changed here; the search index is not updated by this
                // call.
                return Task.FromResult(ActionOutcome.Done(wantFlagged ? "Flagged on the server" : "Flag cleared on the server"));
            }
            finally { try { folder.Close(false, CancellationToken.None); } catch { } }
        }
        catch (Exception ex)
        {
            // Every failure, including a refused login, is logged and returned as a failed outcome
            // rather than thrown.
            Log.Warn($"{action} over imap: {ex.Message}");
            return Task.FromResult(ActionOutcome.Failed(ex.Message));
        }
    }
}
