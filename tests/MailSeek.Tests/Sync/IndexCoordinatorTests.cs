using MailSeek.Core.Indexing;
using MailSeek.Core.Settings;
using MailSeek.Core.Stores;
using MailSeek.Core.Sync;
using StoreState = MailSeek.Core.Sync.StoreState;
using MailSeek.Tests.Indexing;

namespace MailSeek.Tests.Sync;

public class IndexCoordinatorTests
{
    [Fact]
    public async Task StoresAreCrawledSkippedWhenUnchangedDisabledAndRebuilt()
    {
        TestEnv.NewHome();
        var folder = MailFolder.Create();
        var settings = new AppSettings { Stores = [new StoreSetting { Path = folder, Kind = "mailbox" }] };
        var key = StoreKey.For(folder);
        using var index = new SearchIndex(TestEnv.TempDir("index"));
        using var coordinator = new IndexCoordinator(index, settings, SyncState.Load());
        var cooldown = IndexCoordinator.RescanCooldown;
        IndexCoordinator.RescanCooldown = TimeSpan.Zero;
        try
        {
            await coordinator.SyncAsync(false, CancellationToken.None);
            var first = coordinator.GetStore(key)!;
            Assert.Equal((StoreState.UpToDate, 7), (first.State, first.DocCount));
            var crawledAt = first.LastCrawl;

            // Unchanged: reported up to date from its stamp, without a crawl.
            await coordinator.SyncAsync(false, CancellationToken.None);
            Assert.Equal((StoreState.UpToDate, crawledAt), (coordinator.GetStore(key)!.State, coordinator.GetStore(key)!.LastCrawl));

            await coordinator.RebuildAsync(CancellationToken.None);
            Assert.True(coordinator.GetStore(key)!.LastCrawl > crawledAt);
            Assert.Equal(7, Assert.Single(index.GetStoreSummaries()).Count);

            coordinator.SetStoreEnabled(key, false);
            Assert.Equal(StoreState.Disabled, coordinator.GetStore(key)!.State);
            Assert.Empty(index.GetStoreSummaries());
            Assert.False(AppSettings.Load().Stores.Single().Enabled);
        }
        finally { IndexCoordinator.RescanCooldown = cooldown; }
    }

    [Fact]
    public async Task ARequestDuringASingleStorePassHasEveryStoreLookedAt()
    {
        TestEnv.NewHome();
        var (watched, other) = (MailFolder.Create(), MailFolder.Create());
        var settings = new AppSettings { Stores = [new StoreSetting { Path = watched, Kind = "mailbox" }, new StoreSetting { Path = other, Kind = "mailbox" }] };
        using var index = new SearchIndex(TestEnv.TempDir("index"));
        using var coordinator = new IndexCoordinator(index, settings, SyncState.Load());
        var cooldown = IndexCoordinator.RescanCooldown;
        IndexCoordinator.RescanCooldown = TimeSpan.Zero;
        try
        {
            await coordinator.SyncAsync(false, CancellationToken.None);
            File.WriteAllText(Path.Combine(other, "Sent", "new.eml"), MailFolder.Eml("Walrus", "New mail.", id: "walrus@example.com"));
            // A request for every store arrives while the watcher's pass of one store holds the gate.
            var asked = false;
            coordinator.StoreChanged += st => { if (!asked) { asked = true; _ = coordinator.SyncAsync(false, CancellationToken.None); } };
            await coordinator.SyncAsync(false, CancellationToken.None, StoreKey.For(watched));
            Assert.True(asked);
            Assert.Equal(8, coordinator.GetStoreByPath(other)!.DocCount);
        }
        finally { IndexCoordinator.RescanCooldown = cooldown; }
    }

    [Fact]
    public void AManualStoreIsCrawledWhenAdded()
    {
        TestEnv.NewHome();
        var folder = MailFolder.Create();
        using var index = new SearchIndex(TestEnv.TempDir("index"));
        using var coordinator = new IndexCoordinator(index, new AppSettings(), SyncState.Load());
        coordinator.AddManualStore(folder);
        Assert.True(SpinWait.SpinUntil(() => coordinator.GetStoreByPath(folder) is { State: StoreState.UpToDate, DocCount: 7 }, TimeSpan.FromSeconds(60)));
        var saved = AppSettings.Load().Stores.Single();
        Assert.Equal((folder, "mailbox", true), (saved.Path, saved.Kind, saved.Manual));
    }
}
