using MailSeek.Core.Indexing;
using MailSeek.Core.Search;
using MailSeek.Core.Settings;
using MailSeek.Core.Sources;
using MailSeek.Core.Sources.Imap;
using MailSeek.Core.Stores;

namespace MailSeek.Tests.Imap;

public class ImapSourceTests(DovecotServer server) : IClassFixture<DovecotServer>
{
    MailAccountSetting Account() => new() { Host = "127.0.0.1", Port = server.Port, Security = "none", User = DovecotServer.User };

    [Fact]
    public void AHitIsPreviewedAndFlaggedOnTheServerAndReplyIsRefused()
    {
        TestEnv.NewHome();
        var file = server.Deliver("", DovecotServer.Message("Flag me", "the body on the server"));
        var source = new ImapSource(Account(), _ => DovecotServer.Password);
        using var index = new SearchIndex(TestEnv.TempDir("index"));
        Assert.True(source.Crawl(index, new CrawlOptions(), null, CancellationToken.None, "Test").Completed);
        var hit = index.Search(new SearchRequest { Query = "subject:flag" }).Hits.Single();

        Assert.Equal("the body on the server", source.TryPreview(hit)!.Body.Trim());
        Assert.Equal("Flagged on the server", source.ActAsync(hit, MailAction.Flag).Result.Message);
        Assert.EndsWith("F", Directory.GetFiles(Path.GetDirectoryName(file)!).Single(f => f.Contains(Path.GetFileName(file).Split(':')[0])));
        Assert.Equal("Flag cleared on the server", source.ActAsync(hit, MailAction.Flag).Result.Message);
        Assert.Equal("Flag cleared on the server", source.ActAsync(hit, MailAction.ClearFlag).Result.Message);
        var reply = source.ActAsync(hit, MailAction.Reply).Result;
        Assert.False(reply.Succeeded);
        Assert.StartsWith("Reply is not available for a mail account", reply.Message);
    }

    [Fact]
    public void TheWatcherCallsBackWhenMailArrives()
    {
        TestEnv.NewHome();
        var account = Account().Complete();
        MailCredentials.Save(account.Key, DovecotServer.Password);
        using var arrived = new ManualResetEventSlim();
        using var watcher = new ImapWatcher(account, arrived.Set);
        watcher.Start();
        SpinWait.SpinUntil(() => watcher.Watching, TimeSpan.FromSeconds(20));
        Assert.True(watcher.Watching);
        server.Deliver("", DovecotServer.Message("News", "arrived"));
        Assert.True(arrived.Wait(TimeSpan.FromSeconds(60)));
    }

    [Theory]
    [InlineData("", new uint[0])]
    [InlineData("1:3,5,9:10", new uint[] { 1, 2, 3, 5, 9, 10 })]
    [InlineData("7, x, 2:1", new uint[] { 1, 2, 7 })]
    public void UidSetsRoundTripAsRuns(string text, uint[] uids)
    {
        Assert.Equal(uids, UidSet.Decode(text));
        Assert.Equal(UidSet.Decode(text), UidSet.Decode(UidSet.Encode(uids.Reverse())));
    }
}
