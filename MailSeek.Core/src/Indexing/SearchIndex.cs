using System.Diagnostics;
using System.Security.Cryptography;
using Lucene.Net.Analysis;
using Lucene.Net.Documents;
using Lucene.Net.Index;
using Lucene.Net.Search;
using Lucene.Net.Search.Highlight;
using Lucene.Net.Store;
using MailSeek.Core.Models;
using MailSeek.Core.Search;
using MailSeek.Core.Settings;
using MailSeek.Core.Stores;

namespace MailSeek.Core.Indexing;

/// <summary>
/// The Lucene index of every store's messages, in one folder on disk. Writes from any thread;
/// searches see what was added even before it is committed.
/// </summary>
public sealed class SearchIndex : IDisposable
{
    /// <summary>Characters of body around the best match that a snippet shows.</summary>
    const int SnippetChars = 180;

    readonly Lucene.Net.Store.Directory _directory;
    readonly Analyzer _analyzer = MailAnalyzer.Create();
    readonly IndexWriter _writer;
    readonly SearcherManager _searchers;

    /// <param name="path">The index folder; made when missing.</param>
    /// <param name="encrypt">Make a new index encrypted at rest. A folder that holds an encrypted
    /// index is always opened as one, whatever this says.</param>
    public SearchIndex(string path, bool encrypt = false)
    {
        _directory = OpenDirectory(path, encrypt);
        _writer = new IndexWriter(_directory, new IndexWriterConfig(LuceneConst.Version, _analyzer)
        {
            OpenMode = OpenMode.CREATE_OR_APPEND,
        });
        // Readers come from the writer, so uncommitted changes are searchable; true applies
        // deletes to them.
        _searchers = new SearcherManager(_writer, true, null);
    }

    /// <summary>Ticks of the instant in UTC; an unspecified kind counts as local time, and no date
    /// is 0.</summary>
    public static long ToUtcTicks(DateTime? value) => value is { } v ? v.ToUniversalTime().Ticks : 0;

    static Lucene.Net.Store.Directory OpenDirectory(string path, bool encrypt)
    {
        // Made absolute so that one folder always gives the same key name, however the path was
        // written.
        path = Path.GetFullPath(path);
        System.IO.Directory.CreateDirectory(path);
        var plain = FSDirectory.Open(path);
        var marker = Path.Combine(path, EncryptedDirectory.Marker);
        // No marker: either a plain index, or a new one about to become encrypted.
        if (!File.Exists(marker))
        {
            // Only a new index is made encrypted: one already written in the clear stays so.
            if (!encrypt || DirectoryReader.IndexExists(plain)) return plain;
            // Written before any encrypted file exists, so the next open treats the folder as
            // encrypted even if nothing was committed.
            File.WriteAllText(marker, "");
        }
        return new EncryptedDirectory(plain, KeyFor(path));
    }

    /// <summary>The index key is kept the way an account's password is, under the index's path.</summary>
    static byte[] KeyFor(string path)
    {
        var name = "index:" + StoreKey.Normalize(path);
        // A key is made only when none is saved under this name. After that, every open of the
        // same path gets the same key.
        if (MailCredentials.Load(name) is { } saved) return Convert.FromBase64String(saved);
        var key = RandomNumberGenerator.GetBytes(32);
        MailCredentials.Save(name, Convert.ToBase64String(key));
        return key;
    }

    // ---------------------------------------------------------------------
    // writing
    // ---------------------------------------------------------------------

    /// <summary>Adds the document, replacing any with the same id.</summary>
    public void AddOrUpdate(MailDocument d) => _writer.UpdateDocument(new Term(IndexFields.Id, d.Id), ToLucene(d));

    /// <summary>
    /// Like the other writes, this is seen by searches after the next refresh and kept on disk only
    /// after Commit.
    /// </summary>
    public void Delete(string id) => _writer.DeleteDocuments(new Term(IndexFields.Id, id));

    /// <summary>
    /// Both terms must match. The nid is formatted as ToLucene stores it.
    /// </summary>
    public void DeleteByNid(string storeKey, uint nid) => _writer.DeleteDocuments(new BooleanQuery
    {
        { new TermQuery(new Term(IndexFields.Store, storeKey)), Occur.MUST },
        { new TermQuery(new Term(IndexFields.Nid, nid.ToString())), Occur.MUST },
    });

    public void DeleteStore(string storeKey) => _writer.DeleteDocuments(new Term(IndexFields.Store, storeKey));

    public void DeleteAll()
    {
        _writer.DeleteAll();
        // Unlike the other writes, this one is committed at once.
        _writer.Commit();
    }

    public void Commit() => _writer.Commit();

    static Document ToLucene(MailDocument d)
    {
        // The sender comes first, then To, Cc and Bcc, so People and Address cover every party.
        var all = d.To.Concat(d.Cc).Concat(d.Bcc).Prepend(new Party(d.FromName, d.FromAddress)).ToList();
        var doc = new Document
        {
            new StringField(IndexFields.Id, d.Id, Field.Store.YES),
            new StringField(IndexFields.Store, d.StoreKey, Field.Store.YES),
            new StoredField(IndexFields.StoreName, d.StoreName),
            new TextField(IndexFields.StoreText, d.StoreName, Field.Store.NO),
            new StringField(IndexFields.Nid, d.Nid.ToString(), Field.Store.YES),
            new StoredField(IndexFields.Version, d.Version),
            new StringField(IndexFields.Kind, d.Kind, Field.Store.YES),
            new StoredField(IndexFields.MessageClass, d.MessageClass),
            new TextField(IndexFields.Subject, d.Subject, Field.Store.YES),
            new TextField(IndexFields.Body, d.Body, Field.Store.YES),
            new TextField(IndexFields.FromName, d.FromName, Field.Store.YES),
            new StoredField(IndexFields.From, d.FromAddress),
            new TextField(IndexFields.FromAddress, AddressTokens.Expand(d.FromAddress), Field.Store.NO),
            new TextField(IndexFields.ToName, AddressTokens.Names(d.To), Field.Store.NO),
            new TextField(IndexFields.ToAddress, AddressTokens.Expand(d.To), Field.Store.NO),
            new StoredField(IndexFields.To, AddressTokens.Display(d.To)),
            new TextField(IndexFields.CcName, AddressTokens.Names(d.Cc), Field.Store.NO),
            new TextField(IndexFields.CcAddress, AddressTokens.Expand(d.Cc), Field.Store.NO),
            new StoredField(IndexFields.Cc, AddressTokens.Display(d.Cc)),
            new TextField(IndexFields.BccName, AddressTokens.Names(d.Bcc), Field.Store.NO),
            new TextField(IndexFields.BccAddress, AddressTokens.Expand(d.Bcc), Field.Store.NO),
            new StoredField(IndexFields.Bcc, AddressTokens.Display(d.Bcc)),
            new TextField(IndexFields.People, AddressTokens.Names(all), Field.Store.NO),
            new TextField(IndexFields.Address, AddressTokens.Expand(all), Field.Store.NO),
            new TextField(IndexFields.Folder, d.FolderPath, Field.Store.NO),
            new StringField(IndexFields.FolderExact, d.FolderPath, Field.Store.YES),
            new TextField(IndexFields.Attachments, string.Join('\n', d.AttachmentNames), Field.Store.YES),
            new TextField(IndexFields.AttachmentBody, d.AttachmentText, Field.Store.YES),
            new StringField(IndexFields.HasAttachments, d.HasAttachments ? "1" : "0", Field.Store.YES),
            new NumericDocValuesField(IndexFields.DateSort, ToUtcTicks(d.Date)),
            new StoredField(IndexFields.Modified, ToUtcTicks(d.Modified)),
            new StoredField(IndexFields.Size, d.Size),
            new StoredField(IndexFields.Read, d.IsRead ? 1 : 0),
        };
        // Items without a date are left out of the range field, so any date bound excludes them.
        if (d.Date is not null) doc.Add(new Int64Field(IndexFields.Date, ToUtcTicks(d.Date), Field.Store.YES));
        // ThreadKey must not be null; empty means no thread, so the field is left out.
        if (d.ThreadKey.Length > 0) doc.Add(new StringField(IndexFields.Thread, d.ThreadKey, Field.Store.YES));
        if (!string.IsNullOrEmpty(d.EntryId)) doc.Add(new StoredField(IndexFields.EntryId, d.EntryId));
        if (!string.IsNullOrEmpty(d.StoreId)) doc.Add(new StoredField(IndexFields.StoreId, d.StoreId));
        if (!string.IsNullOrEmpty(d.InternetMessageId)) doc.Add(new StoredField(IndexFields.MessageId, d.InternetMessageId));
        return doc;
    }

    // ---------------------------------------------------------------------
    // reading
    // ---------------------------------------------------------------------

    T WithSearcher<T>(Func<IndexSearcher, T> read)
    {
        // Each read sees every write made before it, at the cost of a possible reopen.
        _searchers.MaybeRefreshBlocking();
        var searcher = _searchers.Acquire();
        try { return read(searcher); }
        finally { _searchers.Release(searcher); }
    }

    /// <summary>Every document of one store by its nid and version, for an incremental crawl.</summary>
    public StoreState LoadStoreState(string storeKey) => WithSearcher(searcher =>
    {
        var state = new StoreState();
        var fields = new HashSet<string> { IndexFields.Id, IndexFields.Nid, IndexFields.Version };
        // MaxDoc bounds every document, so all of the store's are returned. An empty index has
        // MaxDoc 0, and Search needs at least 1.
        var docs = searcher.Search(new TermQuery(new Term(IndexFields.Store, storeKey)), Math.Max(1, searcher.IndexReader.MaxDoc));
        foreach (var sd in docs.ScoreDocs)
        {
            var doc = searcher.Doc(sd.Doc, fields);
            var id = doc.Get(IndexFields.Id);
            // A missing, unparsable or zero nid cannot be matched incrementally, so those ids go
            // to UnknownNidIds.
            if (uint.TryParse(doc.Get(IndexFields.Nid), out var nid) && nid != 0)
                state.ByNid[nid] = new StoreState.Entry(id, doc.GetField(IndexFields.Version)?.GetInt64Value() ?? 0);
            else
                state.UnknownNidIds.Add(id);
        }
        return state;
    });

    /// <summary>Each store in the index with its name and message count.</summary>
    public IReadOnlyList<StoreSummary> GetStoreSummaries() => WithSearcher(searcher =>
    {
        var result = new List<StoreSummary>();
        var terms = MultiFields.GetTerms(searcher.IndexReader, IndexFields.Store);
        if (terms is null) return result;
        var e = terms.GetEnumerator();
        while (e.MoveNext())
        {
            var key = e.Term.Utf8ToString();
            // Counted by a search, which leaves out deleted documents the term statistics still hold.
            var top = searcher.Search(new TermQuery(new Term(IndexFields.Store, key)), 1);
            if (top.TotalHits == 0) continue;
            // The name is taken from the store's first matching document.
            result.Add(new StoreSummary(key, searcher.Doc(top.ScoreDocs[0].Doc).Get(IndexFields.StoreName) ?? "", top.TotalHits));
        }
        return result;
    });

    /// <summary>One document by its id, with its body and attachment text; null when not indexed.</summary>
    public SearchHit? Get(string id) => WithSearcher(searcher =>
    {
        var top = searcher.Search(new TermQuery(new Term(IndexFields.Id, id)), 1);
        if (top.TotalHits == 0) return null;
        var doc = searcher.Doc(top.ScoreDocs[0].Doc);
        var hit = ToHit(doc, 0, null, null);
        hit.Body = doc.Get(IndexFields.Body);
        hit.AttachmentText = doc.Get(IndexFields.AttachmentBody) is { Length: > 0 } text ? text : null;
        return hit;
    });

    public SearchResponse Search(SearchRequest request)
    {
        var watch = Stopwatch.StartNew();
        var built = SearchQueryBuilder.Build(request, _analyzer);
        // Negative paging values count as 0.
        var skip = Math.Max(0, request.Skip);
        var take = Math.Max(0, request.Take);
        return WithSearcher(searcher =>
        {
            var hits = new List<(ScoreDoc Score, Document Doc)>();
            var firstOfCopy = new Dictionary<string, int>(StringComparer.Ordinal);
            var copies = new List<int>();
            var collapsed = 0;
            var wanted = skip + take;
            var fetched = 0;
            int total;
            // Copies are folded in order, so the page is computed over unique messages; more are
            // fetched until the page is full or every match has been seen.
            while (true)
            {
                // The first round asks for wanted, and each later round doubles. Example: wanted
                // 50 gives fetches of 50, then 100, then 200. Max(1, ...) covers skip and take
                // both 0.
                var n = Math.Max(1, Math.Max(wanted, fetched * 2));
                var top = built.Sort is null
                    ? searcher.Search(built.Query, n)
                    : searcher.Search(built.Query, null, n, built.Sort);
                total = top.TotalHits;
                // Each round reruns the search from the top, so only documents past the earlier
                // fetch are new.
                foreach (var sd in top.ScoreDocs.Skip(fetched))
                {
                    var doc = searcher.Doc(sd.Doc);
                    if (request.HideDuplicates)
                    {
                        var key = CopyKey(doc);
                        if (firstOfCopy.TryGetValue(key, out var first))
                        {
                            copies[first]++;
                            collapsed++;
                            continue;
                        }
                        // Records the index of the first copy, so copies[first] counts the later
                        // ones. copies stays parallel to hits.
                        firstOfCopy[key] = hits.Count;
                    }
                    hits.Add((sd, doc));
                    copies.Add(0);
                }
                fetched = top.ScoreDocs.Length;
                if (hits.Count >= wanted || fetched >= total) break;
            }

            var page = new List<SearchHit>();
            for (var i = skip; i < Math.Min(hits.Count, wanted); i++)
            {
                var hit = ToHit(hits[i].Doc, hits[i].Score.Score, built.HighlightQuery, request.OwnAddresses);
                hit.DuplicateCount = copies[i];
                page.Add(hit);
            }
            // total counts every match, copies included; collapsed counts only copies among the
            // fetched documents.
            return new SearchResponse(page, total, watch.Elapsed, built.Query.ToString(), collapsed);
        });
    }

    /// <summary>Copies of one message share its Message-ID; without one, its subject, sender and date.</summary>
    static string CopyKey(Document doc)
        => doc.Get(IndexFields.MessageId) is { Length: > 0 } id
            ? id
            : string.Join('\u001f', doc.Get(IndexFields.Subject), doc.Get(IndexFields.From), doc.Get(IndexFields.Date));

    SearchHit ToHit(Document doc, float score, Query? highlight, IReadOnlyCollection<string>? ownAddresses)
    {
        var subject = doc.Get(IndexFields.Subject) ?? "";
        var folder = doc.Get(IndexFields.FolderExact) ?? "";
        var fromAddress = doc.Get(IndexFields.From) ?? "";
        var attachments = doc.Get(IndexFields.Attachments) ?? "";
        long ticks = doc.GetField(IndexFields.Date)?.GetInt64Value() ?? 0;
        // A missing field reads as 0, which becomes a null date.
        long modified = doc.GetField(IndexFields.Modified)?.GetInt64Value() ?? 0;
        return new SearchHit
        {
            Id = doc.Get(IndexFields.Id),
            Nid = uint.TryParse(doc.Get(IndexFields.Nid), out var nid) ? nid : 0,
            EntryId = doc.Get(IndexFields.EntryId),
            StoreId = doc.Get(IndexFields.StoreId),
            InternetMessageId = doc.Get(IndexFields.MessageId),
            StoreKey = doc.Get(IndexFields.Store) ?? "",
            StoreName = doc.Get(IndexFields.StoreName) ?? "",
            Kind = doc.Get(IndexFields.Kind) ?? MessageKinds.Mail,
            MessageClass = doc.Get(IndexFields.MessageClass) ?? "",
            Date = ticks == 0 ? null : new DateTime(ticks, DateTimeKind.Utc).ToLocalTime(),
            Modified = modified == 0 ? null : new DateTime(modified, DateTimeKind.Utc).ToLocalTime(),
            Subject = subject,
            SubjectHighlighted = highlight is null ? null : Highlight(highlight, IndexFields.Subject, subject, new NullFragmenter()),
            FromName = doc.Get(IndexFields.FromName) ?? "",
            FromAddress = fromAddress,
            To = doc.Get(IndexFields.To) ?? "",
            Cc = doc.Get(IndexFields.Cc) ?? "",
            Bcc = doc.Get(IndexFields.Bcc) ?? "",
            FolderPath = folder,
            AttachmentNames = attachments.Split('\n', StringSplitOptions.RemoveEmptyEntries),
            HasAttachments = doc.Get(IndexFields.HasAttachments) == "1",
            ThreadKey = doc.Get(IndexFields.Thread) ?? "",
            Size = doc.GetField(IndexFields.Size)?.GetInt32Value() ?? 0,
            IsRead = doc.GetField(IndexFields.Read)?.GetInt32Value() != 0,
            Score = float.IsNaN(score) ? 0 : score,
            Snippet = highlight is null ? "" : Highlight(highlight, IndexFields.Body, doc.Get(IndexFields.Body) ?? "", null) ?? "",
            IsFromMe = ownAddresses is not null && ResultDisplay.IsSentByUser(folder, fromAddress, ownAddresses),
        };
    }

    /// <summary>The text with the query's words in this field between the highlight markers; null
    /// when none of them is in it. Without a fragmenter, the best excerpt of about
    /// <see cref="SnippetChars"/> characters.</summary>
    string? Highlight(Query query, string field, string text, IFragmenter? fragmenter)
    {
        // Empty text has nothing to mark, so it returns early.
        if (text.Length == 0) return null;
        var scorer = new QueryScorer(query, field);
        var highlighter = new Highlighter(new SimpleHTMLFormatter(SearchHit.HighlightStart, SearchHit.HighlightEnd), scorer)
        {
            TextFragmenter = fragmenter ?? new SimpleSpanFragmenter(scorer, SnippetChars),
            MaxDocCharsToAnalyze = int.MaxValue,
        };
        // Offsets that do not fit the text give null, the same as no match.
        try { return highlighter.GetBestFragment(_analyzer, field, text)?.Trim(); }
        catch (InvalidTokenOffsetsException) { return null; }
    }

    public void Dispose()
    {
        // The searchers hold readers from the writer, and the writer writes through the directory,
        // so they are disposed in that order.
        _searchers.Dispose();
        _writer.Dispose();
        _directory.Dispose();
    }
}
