/*
 * Crawls sample stores built by XstStore into a SearchIndex, then checks what searches and
 * previews return. CrawledStore crawls the sample once, and xUnit shares it across XstCrawlTests
 * through IClassFixture. XstCrawlRuleTests build their own stores and indexes to test re-crawls,
 * version tracking, folder skipping, chunked folders and files that are not stores.
 */
using MailSeek.Core.Indexing;
using MailSeek.Core.Search;
using MailSeek.Core.Sources;
using static MailSeek.Tests.Outlook.XstStore;

namespace MailSeek.Tests.Outlook;

/// <summary>The sample store crawled once into an index.</summary>
public sealed class CrawledStore : IDisposable
{
    public string Path { get; } = Write(Sample());
    public SearchIndex Index { get; }
    public Core.Stores.CrawlResult First { get; }

    /// <summary>
    /// First keeps the result of the single crawl, so every case can check its counts.
    /// </summary>
    public CrawledStore()
    {
        TestEnv.NewHome();
        Index = new SearchIndex(TestEnv.TempDir("index"));
        First = Crawl(Path, Index);
    }

    /// <summary>
    /// The index is disposed once, after all tests that share the fixture.
    /// </summary>
    public void Dispose() => Index.Dispose();
}

/// <summary>
/// One CrawledStore instance serves every case here, so these tests must not change its index.
/// </summary>
public class XstCrawlTests(CrawledStore crawled) : IClassFixture<CrawledStore>
{
    /// <summary>
    /// Expected subjects are joined with '|', and an empty string means no hit. A conversation id
    /// query finds the message and its reply. folder:projects finds only the reply in the
    /// subfolder.
    /// </summary>
    [Theory]
    [InlineData("keeper", "Lighthouse plans")]
    [InlineData("harbour", "Harbour tour")]
    [InlineData("\"hello world\"", "Old letter")]
    [InlineData("from:alice", "Lighthouse plans")]
    [InlineData("to:bob cc:carol", "Lighthouse plans")]
    [InlineData("to:dana", "Harbour tour")]
    [InlineData("att:notes", "Lighthouse plans")]
    [InlineData("inside:northern", "Lighthouse plans")]
    [InlineData("thread:" + Conversation, "Lighthouse plans|Re: Lighthouse plans")]
    [InlineData("folder:projects", "Re: Lighthouse plans")]
    // Generated recipient rows, hidden parts, unreadable attachment types and the folders
    // skipped by name add nothing.
    [InlineData("ghost", "")]
    [InlineData("hiddenword OR binaryword OR att:logo", "")]
    [InlineData("skippedword", "")]
    public void CrawledStoreIsSearchable(string query, string expected)
    {
        // The sample holds six messages. The Sync Issues and Junk Email messages are skipped
        // without indexJunk, leaving 4 indexed.
        Assert.Equal((true, 4, 0), (crawled.First.Completed, crawled.First.Indexed, crawled.First.Errors));
        // Subjects returns sorted subjects, so multi-hit expectations are listed in that order.
        Assert.Equal(expected.Split('|', StringSplitOptions.RemoveEmptyEntries), crawled.Index.Subjects(query));
    }

    [Fact]
    public void PreviewOfAHitGivesItsBodyAndAttachmentsText()
    {
        var source = new OutlookDataFileSource(crawled.Path, null);
        // Single() makes the test fail unless the query matches exactly one message.
        SearchHit Hit(string q) => crawled.Index.Search(new SearchRequest { Query = q }).Hits.Single();

        var plain = source.TryPreview(Hit("keeper"));
        Assert.Equal("The lighthouse keeper retires in June.", plain.Body);
        // The hidden logo.png is not listed at all. data.bin appears with empty text and a note
        // explaining why.
        Assert.Equal([("notes.txt", "Forecast for the northern region", null), ("data.bin", "", "preview not available for this file type")],
            plain.Attachments.Select(a => (a.Name, a.Text, a.Note)));
        Assert.Contains("<b>harbour</b>", source.TryPreview(Hit("harbour")).Html);
        // A message in a subfolder is found by its whole folder path.
        Assert.Equal("Agreed, send the forecast.", source.TryPreview(Hit("agreed")).Body);
        // A hit whose folder path does not contain its nid yields null, so preview looks a message
        // up by folder path and nid together.
        Assert.Null(source.TryPreview(new SearchHit { FolderPath = "Inbox", Nid = 0x84 }));
    }
}

public class XstCrawlRuleTests
{
    [Fact]
    public void ASecondCrawlSkipsUnchangedMessagesAndARemovedOneLeaves()
    {
        TestEnv.NewHome();
        var path = Write(Sample());
        using var index = new SearchIndex(TestEnv.TempDir("index"));
        Crawl(path, index);
        var second = Crawl(path, index);
        // The second crawl scans all 4 messages but re-indexes and deletes none, because their
        // version values are unchanged.
        Assert.Equal((0, 0, 4), (second.Indexed, second.Deleted, second.Scanned));

        WriteAt(path, Sample(withHtml: false));
        // The HTML message is gone from the rewritten file, so this crawl removes one entry and
        // adds none.
        var third = Crawl(path, index);
        Assert.Equal((0, 1), (third.Indexed, third.Deleted));
        Assert.Empty(index.Subjects("harbour"));
    }

    /// <summary>
    /// The named property serves as the message version. With PR_LTP_ROW_VER the three crawls see
    /// 7, 7 and 8, giving 1, 0 and 1 indexed. With no version property every crawl re-indexes,
    /// giving 1, 1 and 1.
    /// </summary>
    [Theory]
    [InlineData("PidTagLastModificationTime", "2024-05-01T10:00:00Z", "2024-05-01T10:05:00Z")]
    [InlineData("PR_LTP_ROW_VER", 7, 8)]
    [InlineData("PidTagCreationTime", "2024-05-01T10:00:00Z", "2024-05-01T10:05:00Z")]
    [InlineData(null, null, null)]
    public void AMessageIsReindexedWhenItsVersionChangesOrIsUnknown(string? version, object? v1, object? v2)
    {
        TestEnv.NewHome();
        var path = System.IO.Path.Combine(TestEnv.TempDir("pst"), "a.pst");
        using var index = new SearchIndex(TestEnv.TempDir("index"));
        int Indexed(object? v)
        {
            var props = new Dictionary<string, object> { ["PidTagSubject"] = "Note" };
            if (version is not null) props[version] = v!;
            // WriteAt rewrites the same path each time, so the crawls see one store file whose
            // content changes.
            return Crawl(WriteAt(path, Folder("Inbox", [Msg(0x24, props)])), index).Indexed;
        }
        Assert.Equal((1, version is null ? 1 : 0, 1), (Indexed(v1), Indexed(v1), Indexed(v2)));
    }

    [Theory]
    [InlineData(false, "")]
    [InlineData(true, "Spam")]
    public void NamedFoldersAreSkippedAndJunkUnlessAskedFor(bool indexJunk, string expected)
    {
        TestEnv.NewHome();
        // "Sync Issues (1)" is skipped by name even with its numeric suffix. Junk Email is indexed
        // only when indexJunk is set.
        var path = Write(Folder("Inbox", []), Folder("Sync Issues (1)", [Msg(0x24, new() { ["PidTagSubject"] = "Conflict", ["PidTagBody"] = "skippedword" })]),
            Folder("Junk Email", [Msg(0x44, new() { ["PidTagSubject"] = "Spam", ["PidTagBody"] = "skippedword" })]));
        using var index = new SearchIndex(TestEnv.TempDir("index"));
        Crawl(path, index, indexJunk);
        Assert.Equal(expected.Split('|', StringSplitOptions.RemoveEmptyEntries), index.Subjects("skippedword"));
    }

    [Fact]
    public void AFolderSplitIntoChunksIsReadWhole()
    {
        TestEnv.NewHome();
        // (i << 5) | 4 gives nids 0x24, 0x44, 0x64, 0x84 and 0xA4 for i from 1 to 5.
        var path = Write(Folder("Inbox", Enumerable.Range(1, 5).Select(i => Msg((uint)i << 5 | 4, new() { ["PidTagSubject"] = "m" + i })).ToArray()));
        using var index = new SearchIndex(TestEnv.TempDir("index"));
        // A chunk size of 2 cannot hold five messages in one chunk, yet all five must still be
        // scanned and indexed.
        var result = Crawl(path, index, chunkSize: 2);
        Assert.Equal((5, 5), (result.Scanned, result.Indexed));
        // An empty query matches every message.
        Assert.Equal(["m1", "m2", "m3", "m4", "m5"], index.Subjects(""));
    }

    [Fact]
    public void AFileThatIsNoStoreFailsTheCrawlAndLeavesTheIndexAlone()
    {
        TestEnv.NewHome();
        var path = Write(Sample());
        using var index = new SearchIndex(TestEnv.TempDir("index"));
        Crawl(path, index);
        // The file is overwritten with text that is not a store. The failed crawl reports an error
        // and keeps the 4 entries indexed earlier.
        File.WriteAllText(path, "!BDN and then a real data file");
        var failed = Crawl(path, index);
        Assert.False(failed.Completed);
        Assert.Contains("not real .pst/.ost files", failed.Error);
        Assert.Equal(4, index.Subjects("").Length);
    }
}
