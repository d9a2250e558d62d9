using MailSeek.Core.Indexing;
using MailSeek.Core.Search;
using MailSeek.Core.Sources;

namespace MailSeek.Tests.Indexing;

public class MailFolderCrawlTests
{
    [Fact]
    public void FolderIsCrawledIncrementallyAndDeletedFilesLeaveTheIndex()
    {
        TestEnv.NewHome();
        var folder = MailFolder.Create();
        using var index = new SearchIndex(TestEnv.TempDir("index"));

        var first = MailFolder.Crawl(folder, index);
        Assert.True(first.Completed);
        Assert.Equal((7, 1), (first.Indexed, first.Errors));
        var all = index.Search(new SearchRequest { Query = "", HideDuplicates = false }).Hits;
        Assert.Equal(["Inbox", "Inbox", "Inbox", "Inbox", "Inbox\\Work", "Inbox\\Work", "Sent"], all.Select(h => h.FolderPath).Order());
        Assert.Contains(all, h => h.Subject == "Minutes of the board" && h.FolderPath == "Inbox");

        var second = MailFolder.Crawl(folder, index);
        Assert.Equal((0, 0, 7), (second.Indexed, second.Deleted, second.Scanned));

        File.Delete(Path.Combine(folder, "Inbox.sbd", "Work.mbox"));
        var third = MailFolder.Crawl(folder, index);
        Assert.Equal((0, 2), (third.Indexed, third.Deleted));
        Assert.Empty(index.Search(new SearchRequest { Query = "kickoff" }).Hits);
        Assert.Equal(5, Assert.Single(index.GetStoreSummaries()).Count);
    }

    [Fact]
    public void AFileThatCannotBeReadKeepsItsMessagesAndLeavesTheCrawlIncomplete()
    {
        TestEnv.NewHome();
        var folder = MailFolder.Create();
        using var index = new SearchIndex(TestEnv.TempDir("index"));
        MailFolder.Crawl(folder, index);

        // A link to nowhere stands in for a file that cannot be read when the crawl comes to it.
        var work = Path.Combine(folder, "Inbox.sbd", "Work.mbox");
        File.Move(work, work + ".away");
        File.CreateSymbolicLink(work, work + ".gone");
        var unread = MailFolder.Crawl(folder, index);
        Assert.Equal((false, 0, 1), (unread.Completed, unread.Deleted, unread.Errors));
        Assert.Single(index.Search(new SearchRequest { Query = "kickoff" }).Hits);
    }

    [Fact]
    public void MessagesWhoseKeysCollideAreBothIndexedAndPreviewed()
    {
        TestEnv.NewHome();
        var folder = TestEnv.TempDir("mail");
        // These two names hash to the same 32-bit key.
        Assert.Equal(MailboxFolderSource.NidOf("m763399.eml"), MailboxFolderSource.NidOf("m1109514.eml"));
        File.WriteAllText(Path.Combine(folder, "m763399.eml"), MailFolder.Eml("Alpha note", "zeppelin alpha", id: "a@x"));
        File.WriteAllText(Path.Combine(folder, "m1109514.eml"), MailFolder.Eml("Beta note", "zeppelin beta", id: "b@x"));
        using var index = new SearchIndex(TestEnv.TempDir("index"));
        var source = new MailboxFolderSource(folder);

        MailFolder.Crawl(folder, index);
        var second = MailFolder.Crawl(folder, index);
        Assert.Equal((0, 0), (second.Indexed, second.Deleted));
        var hits = index.Search(new SearchRequest { Query = "zeppelin" }).Hits;
        Assert.Equal(["zeppelin alpha", "zeppelin beta"], hits.Select(h => source.TryPreview(h)!.Body.Trim()).Order());
    }

    [Fact]
    public void AttachmentTextIsSearchableOnlyWhenItsIndexingIsOn()
    {
        TestEnv.NewHome();
        var folder = MailFolder.Create();
        foreach (var on in new[] { false, true })
        {
            using var index = new SearchIndex(TestEnv.TempDir("index"));
            MailFolder.Crawl(folder, index, attachmentText: on);
            int Count(string q) => index.Search(new SearchRequest { Query = q }).Hits.Count;
            Assert.Equal(on ? 1 : 0, Count("inside:forecast"));
            Assert.Equal(on ? 1 : 0, Count("att:revenue"));
            Assert.Equal(1, Count("att:report"));
        }
    }

    [Fact]
    public void AnEncryptedIndexHoldsNoWordInTheClearAndStillFindsIt()
    {
        TestEnv.NewHome();
        var folder = MailFolder.Create();
        var path = TestEnv.TempDir("index");
        using (var index = new SearchIndex(path, encrypt: true))
            MailFolder.Crawl(folder, index);
        Assert.True(File.Exists(Path.Combine(path, EncryptedDirectory.Marker)));
        foreach (var file in Directory.GetFiles(path))
            Assert.DoesNotContain("lighthouse", System.Text.Encoding.Latin1.GetString(File.ReadAllBytes(file)));

        // Opened without asking for encryption, the marker still says how to read it.
        using var again = new SearchIndex(path);
        Assert.Equal(2, again.Search(new SearchRequest { Query = "lighthouse" }).Hits.Count);
    }

    [Fact]
    public void PreviewOfAHitGivesItsBodyHtmlAndAttachmentText()
    {
        TestEnv.NewHome();
        var folder = MailFolder.Create();
        File.WriteAllText(Path.Combine(folder, "Sent", "html.eml"), "From: me@example.com\nSubject: Styled note\nMessage-ID: <h@x>\n"
            + "MIME-Version: 1.0\nContent-Type: text/html; charset=utf-8\n\n<p>Hello <b>styled</b> world</p>\n");
        using var index = new SearchIndex(TestEnv.TempDir("index"));
        var source = new MailboxFolderSource(folder);
        MailFolder.Crawl(folder, index);

        var budget = source.TryPreview(index.Search(new SearchRequest { Query = "\"quarterly budget\"" }).Hits.Single())!;
        Assert.Contains("quarterly budget", budget.Body);
        var att = Assert.Single(budget.Attachments);
        Assert.Equal(("report.txt", "Revenue forecast for the northern region"), (att.Name, att.Text));

        var styled = source.TryPreview(index.Search(new SearchRequest { Query = "styled" }).Hits.Single())!;
        Assert.Equal("Hello styled world", styled.Body.Trim());
        Assert.Contains("<b>styled</b>", styled.Html);

        var msg = source.TryPreview(index.Search(new SearchRequest { Query = "board" }).Hits.Single())!;
        Assert.Equal("The board approved the lighthouse budget.", msg.Body);
    }
}

public class SearchTests(CrawledIndex crawled) : IClassFixture<CrawledIndex>
{
    string[] Subjects(string query, SortMode sort = SortMode.Newest)
        => crawled.Search(query, sort).Hits.Select(h => h.Subject).ToArray();

    [Theory]
    [InlineData("lighthouse", "Minutes of the board|Project kickoff")]
    [InlineData("from:anna", "Budget meeting|Project kickoff")]
    [InlineData("from:\"bob jones\"", "Re: Budget meeting")]
    [InlineData("to:dana", "Travel receipts")]
    [InlineData("subject:budget", "Re: Budget meeting|Budget meeting")]
    [InlineData("folder:work", "Budget meeting|Project kickoff")]
    [InlineData("has:attachment", "Budget meeting")]
    [InlineData("kind:mail beach", "Holiday plans")]
    [InlineData("kind:contact", "")]
    [InlineData("is:sent", "Travel receipts")]
    [InlineData("is:received lighthouse", "Minutes of the board|Project kickoff")]
    [InlineData("date:2024-03", "Re: Budget meeting|Budget meeting")]
    [InlineData("after:2024-02-01 before:2024-03-05", "Budget meeting|Minutes of the board")]
    // A count of days too large for a date is no date, so the word stays as text to match.
    [InlineData("after:9999999d", "")]
    [InlineData("budget -numbers", "Budget meeting|Minutes of the board")]
    [InlineData("from:anna -kickoff", "Budget meeting")]
    [InlineData("beach OR receipts", "Travel receipts|Holiday plans")]
    public void QueriesFindTheirMessages(string query, string expected)
        => Assert.Equal(expected.Split('|', StringSplitOptions.RemoveEmptyEntries), Subjects(query));

    [Fact]
    public void ResultsSortAndPage()
    {
        Assert.Equal(["Holiday plans", "Travel receipts", "Project kickoff", "Minutes of the board", "Budget meeting", "Re: Budget meeting"],
            Subjects("", SortMode.Oldest));
        // Relevance puts the subject match first, though the body match is newer.
        Assert.Equal("Budget meeting", Subjects("subject:budget OR approved", SortMode.Relevance)[0]);
        var page = crawled.Search("", skip: 2, take: 2);
        Assert.Equal(["Minutes of the board", "Project kickoff"], page.Hits.Select(h => h.Subject));
        Assert.Equal(7, page.TotalHits);
    }

    [Fact]
    public void CopiesAreCollapsedOnlyWhenDuplicatesAreHidden()
    {
        var hidden = crawled.Search("\"quarterly budget\"");
        var hit = Assert.Single(hidden.Hits);
        Assert.Equal((1, 1), (hit.DuplicateCount, hidden.Collapsed));
        Assert.Equal(["Inbox", "Inbox\\Work"], crawled.Search("\"quarterly budget\"", hideDuplicates: false).Hits.Select(h => h.FolderPath).Order());
    }

    [Fact]
    public void MatchedWordsAreMarkedInSubjectAndSnippet()
    {
        var hit = crawled.Search("subject:kickoff lighthouse").Hits.Single();
        Assert.Equal($"Project {SearchHit.HighlightStart}kickoff{SearchHit.HighlightEnd}", hit.SubjectHighlighted);
        Assert.Contains($"the {SearchHit.HighlightStart}lighthouse{SearchHit.HighlightEnd} project", hit.Snippet);
        Assert.True(crawled.Search("is:sent").Hits.Single().IsFromMe);
    }

    [Fact]
    public void StoreStateListsEachMessageByNid()
    {
        Assert.True(crawled.First.Completed);
        var key = new MailboxFolderSource(crawled.Folder).Key;
        var state = crawled.Index.LoadStoreState(key);
        Assert.Equal(7, state.ByNid.Count);
        Assert.All(state.ByNid.Values, e => Assert.StartsWith(key + ":n", e.Id));
        Assert.Null(state.ByNid.GetValueOrDefault(12345u).Id);
        Assert.Equal(("Test mail", 7), (crawled.Index.GetStoreSummaries()[0].Name, crawled.Index.GetStoreSummaries()[0].Count));
    }
}
