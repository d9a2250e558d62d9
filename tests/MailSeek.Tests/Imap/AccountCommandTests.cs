/*
 * Runs the `mseek` account and sync commands against a private dovecot server and checks what they
 * print, save and index. Each derived test class gets its own `DovecotServer` through
 * `IClassFixture`, and each test gets a fresh temporary `Home`, because xUnit builds a new class
 * instance for every test. `Add` feeds the password on stdin to `account add`, without encryption,
 * to the server's local port. `Indexed` then opens the index the program wrote to check which
 * subjects are in it.
 */
using MailSeek.Core.Indexing;
using MailSeek.Core.Search;

namespace MailSeek.Tests.Imap;

/// <summary>mseek account and mseek sync against a private dovecot, each class with its own.</summary>
public abstract class ImapCliTest : IClassFixture<DovecotServer>, IDisposable
{
    protected readonly DovecotServer Server;
    protected readonly string Home = TestEnv.TempDir("home");

    protected ImapCliTest(DovecotServer server) => Server = server;

    protected (int Code, string Out, string Err) Mseek(params string[] args) => TestEnv.Mseek(Home, null, args);

    /// <summary>
    /// Because `more` follows the optional password, a caller who passes extra arguments must also
    /// pass the password.
    /// </summary>
    protected (int Code, string Out, string Err) Add(string password = DovecotServer.Password, params string[] more)
        => TestEnv.Mseek(Home, password + "\n", ["account", "add", "--host", "127.0.0.1", "--port", Server.Port.ToString(),
            "--security", "none", "--user", DovecotServer.User, "--password-stdin", .. more]);

    protected string Settings => File.ReadAllText(Path.Combine(Home, ".local", "share", "MailSeek", "settings.json"));

    /// <summary>Subjects in the index the program wrote, sorted.</summary>
    protected string[] Indexed()
    {
        using var index = new SearchIndex(Path.Combine(Home, ".local", "share", "MailSeek", "index"));
        // An empty query with duplicates kept and `Take` at 100 lists every indexed message, up to
        // 100; sorting keeps the asserts independent of ranking.
        return index.Search(new SearchRequest { Query = "", HideDuplicates = false, Take = 100 }).Hits.Select(h => h.Subject).Order().ToArray();
    }

    public void Dispose() { }
}

public class AccountAddTests(DovecotServer server) : ImapCliTest(server)
{
    [Fact]
    public void AddConnectsAndSavesTheAccountAndItsPassword()
    {
        // An empty folder name delivers to INBOX, as the folder listings below show.
        Server.Deliver("", DovecotServer.Message("Hello", "first"));
        var add = Add();
        Assert.Equal(0, add.Code);
        Assert.Contains("1 folders, 1 messages", add.Out);
        Assert.Contains($"imap://tester@127.0.0.1:{Server.Port}", Settings);
        // The settings file records the account's URL but must not contain the password.
        Assert.DoesNotContain(DovecotServer.Password, Settings);
        Assert.Contains("tester at 127.0.0.1", Mseek("account", "list").Out);
        Assert.Equal(0, Mseek("account", "test").Code);
    }

    [Fact]
    public void AWrongPasswordSavesNothingAndAMissingHostShowsTheUsage()
    {
        // A failed login exits with 3 and saves no account. A missing `--host` exits with 1, with
        // the error on stderr and the usage on stdout.
        Assert.Equal(3, Add("wrong").Code);
        Assert.Contains("No mail accounts", Mseek("account", "list").Out);
        var noHost = TestEnv.Mseek(Home, "x\n", "account", "add", "--user", "u", "--password-stdin");
        Assert.Equal(1, noHost.Code);
        Assert.Contains("--host is required", noHost.Err);
        Assert.Contains("mseek account add --host", noHost.Out);
    }
}

public class AccountFoldersTests(DovecotServer server) : ImapCliTest(server)
{
    [Fact]
    public void FoldersAreListedNarrowedWidenedAndTheAccountRemoved()
    {
        Server.Deliver("", DovecotServer.Message("In the inbox", "a"));
        Server.Deliver("Work", DovecotServer.Message("At work", "b"));
        Assert.Equal(0, Add().Code);
        // A folder line reads as a marker, a message count and a name; "read" marks a folder that
        // sync reads.
        Assert.Matches(@"read\s+1\s+INBOX", Mseek("account", "folders", "tester").Out);

        Assert.Contains("Reading only: INBOX", Mseek("account", "folders", "tester", "--set", "INBOX").Out);
        var narrowed = Mseek("account", "folders", "tester").Out;
        Assert.Matches(@"read\s+1\s+INBOX", narrowed);
        // After `--set INBOX`, Work is still listed with its count but without the "read" marker.
        Assert.Matches(@"\n\s+1\s+Work", narrowed);
        Assert.Contains("Reading every folder", Mseek("account", "folders", "tester", "--all").Out);
        Assert.Matches(@"read\s+1\s+Work", Mseek("account", "folders", "tester").Out);

        Assert.Equal(0, Mseek("sync").Code);
        // With `--keep-messages` the account goes but both messages stay indexed, and `account
        // test` then exits with 1 because the account is gone.
        Assert.Contains("its messages stay", Mseek("account", "remove", "tester", "--keep-messages").Out);
        Assert.Equal(["At work", "In the inbox"], Indexed());
        Assert.Equal(1, Mseek("account", "test", "tester").Code);

        // Adding the account again and removing it without the flag also drops its messages from
        // the index.
        Assert.Equal(0, Add().Code);
        Assert.Contains("and its messages from the index", Mseek("account", "remove", "tester").Out);
        Assert.Empty(Indexed());
    }
}

public class SyncCommandTests(DovecotServer server) : ImapCliTest(server)
{
    [Fact]
    public void SyncReadsOnlyWhatChangedOnTheServer()
    {
        // `Deliver` returns the message's file path, which the test later deletes or renames to
        // change the mailbox behind the program's back.
        var hello = Server.Deliver("", DovecotServer.Message("Hello", "first"));
        var old = Server.Deliver("", DovecotServer.Message("Old news", "second"));
        Server.Deliver("Work", DovecotServer.Message("Work item", "third"));
        Assert.Equal(0, Add().Code);
        var first = Mseek("sync");
        Assert.Contains("tester at 127.0.0.1: UpToDate, 3 messages", first.Out);

        Server.Deliver("", DovecotServer.Message("Fresh", "fourth"));
        File.Delete(old);
        // The rename is expected to mark Hello as read, which the `IsRead` check below confirms
        // after the next sync.
        File.Move(hello, hello + "S");
        Mseek("sync");
        // After the second sync the deleted "Old news" is gone and "Fresh" is added; the other
        // messages are unchanged.
        Assert.Equal(["Fresh", "Hello", "Work item"], Indexed());
        using (var index = new SearchIndex(Path.Combine(Home, ".local", "share", "MailSeek", "index")))
            Assert.True(index.Search(new SearchRequest { Query = "subject:hello" }).Hits.Single().IsRead);

        // Narrowing the account to INBOX makes the next sync drop "Work item" from the index.
        Mseek("account", "folders", "tester", "--set", "INBOX");
        Assert.Contains("UpToDate, 2 messages", Mseek("sync").Out);
        Assert.Equal(["Fresh", "Hello"], Indexed());
    }

    [Fact]
    public void SyncIndexesMailFoldersAndOutlookDataFilesConfiguredAsStores()
    {
        var folder = Indexing.MailFolder.Create();
        var pst = Path.Combine(TestEnv.TempDir("pst"), "archive.pst");
        File.WriteAllText(pst, """{"root":{"folders":[{"name":"Inbox","messages":[{"properties":{"PidTagSubject":"From the data file","PidTagBody":"stand-in body"}}]}]}}""");
        // A store path that does not exist is reported as Missing with 0 messages and does not
        // fail the sync.
        var missing = Path.Combine(folder, "gone.pst");
        var dir = Path.Combine(Home, ".local", "share", "MailSeek");
        Directory.CreateDirectory(dir);
        File.WriteAllText(Path.Combine(dir, "settings.json"), $$"""
            {"Stores":[{"Path":"{{folder}}","Kind":"mailbox"},{"Path":"{{pst}}","Kind":"pst"},{"Path":"{{missing}}","Kind":"pst"}]}
            """);
        var sync = Mseek("sync");
        // The failure message carries stderr and stdout, to show why the sync failed.
        Assert.True(sync.Code == 0, sync.Err + sync.Out);
        Assert.Contains("archive: UpToDate, 1 messages", sync.Out);
        Assert.Contains($"{Path.GetFileName(folder)}: UpToDate, 7 messages", sync.Out);
        Assert.Contains("gone: Missing, 0 messages", sync.Out);
        Assert.Contains("From the data file", Indexed());
    }
}
