/*
 * Tests that settings survive a save and load through settings.json in a per-test home, and that
 * machine policy values override the file. It also checks performance profiles against real memory
 * readings and three helpers: mail provider suggestion, body text choice and search handoff
 * parsing.
 */
using MailSeek.Core.Api;
using MailSeek.Core.Diagnostics;
using MailSeek.Core.Settings;
using MailSeek.Core.Stores;
using MailSeek.Core.Text;

namespace MailSeek.Tests.Settings;

public class SettingsTests
{
    [Fact]
    public void SettingsRoundTripThroughTheSettingsFile()
    {
        var home = TestEnv.NewHome();
        var settings = AppSettings.Load();
        settings.IndexPath = "/tmp/elsewhere";
        settings.ExcludedFolders = ["Archive"];
        settings.Stores.Add(new StoreSetting { Path = "/mail/a.mbox", Kind = "mailbox", Manual = true });
        // Complete fills in the defaults, so the account key read back includes user, host and
        // port 993.
        settings.Accounts.Add(new MailAccountSetting { Host = "imap.example.com", User = "me" }.Complete());
        settings.LicenseValidatedUtc = new DateTime(2026, 1, 2, 3, 4, 5, DateTimeKind.Utc);
        settings.Save();

        Assert.StartsWith(home, AppPaths.DataDir);
        Assert.True(File.Exists(Path.Combine(AppPaths.DataDir, "settings.json")));
        var loaded = AppSettings.Load();
        Assert.Equal("/tmp/elsewhere", loaded.EffectiveIndexPath);
        Assert.Equal(["Archive"], loaded.ExcludedFolders);
        Assert.Equal("/mail/a.mbox", Assert.Single(loaded.Stores).Path);
        // Enabled was never set, yet it loads as true.
        Assert.True(loaded.Stores[0].Enabled);
        Assert.Equal("imap://me@imap.example.com:993", Assert.Single(loaded.Accounts).Key);
        Assert.Equal(settings.LicenseValidatedUtc, loaded.LicenseValidatedUtc);
    }

    [Fact]
    public void WithoutAnIndexPathTheIndexLivesInTheDataFolder()
    {
        TestEnv.NewHome();
        Assert.Equal(Path.Combine(AppPaths.DataDir, "index"), AppSettings.Load().EffectiveIndexPath);
    }

    [Fact]
    public void AnUnreadableSettingsFileGivesDefaults()
    {
        TestEnv.NewHome();
        Directory.CreateDirectory(AppPaths.DataDir);
        // A file that is not valid JSON loads as defaults instead of throwing.
        File.WriteAllText(Path.Combine(AppPaths.DataDir, "settings.json"), "{ not json");
        var loaded = AppSettings.Load();
        Assert.Empty(loaded.Stores);
        Assert.Equal(PerformanceProfiles.Automatic, loaded.PerformanceProfile);
    }

    [Fact]
    public void PolicyValuesOverrideTheFileAndUnknownOrMistypedOnesAreIgnored()
    {
        TestEnv.NewHome();
        var settings = AppSettings.Load();
        settings.IndexPath = "/from/file";
        settings.EncryptIndex = true;
        settings.Save();

        // Policy names match case-insensitively, so "indexpath" applies. "maybe" is no boolean and
        // is dropped, so the file's true stays. The integer 1 counts as true. The folder list
        // splits on ';' and '|' with blanks trimmed away. An unknown name is ignored.
        var loaded = MachineSettings.Apply(AppSettings.Load(),
            [("indexpath", "/from/policy"), ("EncryptIndex", "maybe"), ("IndexAttachmentContent", 1),
             ("ExcludedFolders", "Junk; Spam|"), ("NoSuchSetting", "x")]);
        Assert.Equal("/from/policy", loaded.IndexPath);
        Assert.True(loaded.EncryptIndex);
        Assert.True(loaded.IndexAttachmentContent);
        Assert.Equal(["Junk", "Spam"], loaded.ExcludedFolders);
    }

    [Theory]
    [InlineData("auto")]
    [InlineData("min")]
    [InlineData("max")]
    [InlineData("custom")]
    public void EachProfileResolvesOnTheRealMemoryReadings(string name)
    {
        var memory = SystemMemory.Query();
        Assert.True(memory.TotalBytes > 0 && memory.AvailableBytes > 0 && memory.AvailableBytes <= memory.TotalBytes);
        // Custom keeps the 3 threads but caps the 2000 MB block cache at 1024. Every profile keeps
        // threads between 1 and 64 and at least 768 MB free.
        var settings = new AppSettings { PerformanceProfile = name, Threads = 3, BlockCacheMB = 2000 };
        var profile = settings.Performance;
        Assert.Equal(name, profile.Name);
        Assert.InRange(profile.Threads, 1, 64);
        Assert.True(profile.MinFreeBytes >= 768L * 1024 * 1024);
        if (name == "custom")
        {
            Assert.Equal(3, profile.Threads);
            Assert.Equal(1024, profile.BlockCacheMB);
        }
    }

    [Fact]
    public void TheCrawlsMemoryGuardSeesTheRealFreeMemory()
    {
        // No machine that runs this is down to its last byte: a one-byte floor is never pressed.
        var guard = new MemoryGuard(1);
        // Two checks in a row both read Normal, so a repeated check does not change the verdict.
        Assert.Equal(MemoryPressure.Normal, guard.Check());
        Assert.Equal(MemoryPressure.Normal, guard.Check());
    }

    /// <summary>
    /// Three halves of a gigabyte, 1610612736 bytes, print as "1.5 GB", while 100 stays in bytes.
    /// </summary>
    [Theory]
    [InlineData(512L * 1024 * 1024, "512 MB")]
    [InlineData(3L * 1024 * 1024 * 1024 / 2, "1.5 GB")]
    [InlineData(100, "100 bytes")]
    public void MemoryIsFormattedInTheLargestWholeUnit(long bytes, string expected)
        => Assert.Equal(expected, MemoryStatus.Format(bytes));
}

public class LibraryHelperTests
{
    [Fact]
    public void ProviderIsSuggestedByTheAddressDomain()
    {
        // The address is trimmed, and the domain matches regardless of case while the user part
        // keeps it. An unknown domain gets an empty host and name, with port 993 and TLS.
        var gmail = MailProvider.Suggest(" Someone@GMAIL.com ");
        Assert.Equal(("imap.gmail.com", 993, "tls", "Someone@GMAIL.com"), (gmail.Host, gmail.Port, gmail.Security, gmail.User));
        Assert.Contains("Gmail", gmail.DisplayName);
        var unknown = MailProvider.Suggest("me@example.org");
        Assert.Equal(("", 993, "tls", ""), (unknown.Host, unknown.Port, unknown.Security, unknown.DisplayName));
    }

    [Fact]
    public void BodyTextPrefersPlainUnlessItIsEmptyOrMuchShorter()
    {
        // Blank plain text falls back to the HTML text. A 200-character HTML text does not
        // displace "short", but a 300-character one does, so the threshold lies between those
        // lengths.
        Assert.Equal("plain", BodyText.Choose("plain", null));
        Assert.Equal("html", BodyText.Choose("  ", () => "html"));
        Assert.Equal("short", BodyText.Choose("short", () => new string('x', 200)));
        Assert.Equal(new string('x', 300), BodyText.Choose("short", () => new string('x', 300)));
    }

    [Fact]
    public void HandoffMessagesAndArgumentsCarryTheCommandAndQuery()
    {
        // The command is trimmed and lowercased. Tabs and newlines in the query collapse to single
        // spaces. A command that is not recognised fails the parse.
        Assert.True(SearchHandoffProtocol.TryParse(" QUICK \tfrom:anna\nbudget", out var command, out var query));
        Assert.Equal(("quick", "from:anna budget"), (command, query));
        Assert.True(SearchHandoffProtocol.TryParse("search", out _, out var empty));
        Assert.Equal("", empty);
        Assert.False(SearchHandoffProtocol.TryParse("open\tx", out _, out _));

        // Option names match case-insensitively, and the first option found wins. An option
        // followed by another option gets an empty query, and no option gives null. A
        // 1500-character query is cut to 1000.
        Assert.Equal(("search", "report"), SearchHandoffProtocol.FromArgs(["app", "--SEARCH", "report", "--quick", "x"]));
        Assert.Equal(("quick", ""), SearchHandoffProtocol.FromArgs(["--quick", "--minimized"]));
        Assert.Null(SearchHandoffProtocol.FromArgs(["--minimized"]));
        Assert.Equal(1000, SearchHandoffProtocol.FromArgs(["--search", new string('q', 1500)])!.Value.Query.Length);
    }
}
