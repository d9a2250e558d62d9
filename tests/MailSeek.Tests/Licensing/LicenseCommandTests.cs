using System.Reflection;
using System.Text.RegularExpressions;
using MailSeek.Core.Settings;
using MailSeek.LicenseServer;
using MailSeek.Licensing;
using Microsoft.AspNetCore.Builder;

namespace MailSeek.Tests.Licensing;

/// <summary><c>mseek license</c> as customers and the vendor run it, on this build's own public key.</summary>
public class LicenseCommandTests
{
    /// <summary>A key made by a signer of the test's own: well formed, but not valid for this build.</summary>
    static string ForeignKey()
    {
        using var signer = LicenseSigner.Generate();
        return signer.Issue(new License(LicenseCodec.NewId(), "Ann", "ann@example.org", LicenseEdition.Pro, 2,
            new DateOnly(2025, 1, 1), LicenseDefaults.LifetimeUpdatesUntil, null));
    }

    /// <summary>The stand-in licence server, hosted here on a free loopback port.</summary>
    static async Task<WebApplication> StartServer()
    {
        var app = StandIn.Build(["--urls", "http://127.0.0.1:0"]);
        await app.StartAsync();
        return app;
    }

    [Fact]
    public void FreshInstallationIsOnItsSevenDayTrial()
    {
        var home = TestEnv.NewHome();
        var bare = TestEnv.Mseek(home, null, "license");
        var status = TestEnv.Mseek(home, null, "license", "status");

        Assert.Equal(0, status.Code);
        Assert.Contains("State:      Trial", status.Out);
        Assert.Contains("Trial: 7 days left", status.Out);
        Assert.Contains("Can search: True", status.Out);
        Assert.Contains("Server:     none", status.Out);
        var id = Regex.Match(status.Out, "Machine id: (\\S+)").Groups[1].Value;
        Assert.Matches("^[0-9A-F]{4}(-[0-9A-F]{4}){4}$", id);
        Assert.Contains("Machine id: " + id, bare.Out);
        // The date the build wrote into the program, not a stand-in for a missing one.
        var stamped = typeof(MailSeek.Cli.Program).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>().Single(a => a.Key == "BuildDate").Value;
        Assert.Contains("Build date: " + stamped, status.Out);
    }

    [Fact]
    public void McpServesNothingOnceTheTrialHasEnded()
    {
        var home = TestEnv.NewHome();
        var data = Path.Combine(home, ".local", "share");
        Directory.CreateDirectory(data);
        File.WriteAllText(Path.Combine(data, ".mailseek-trial"), "123 bad");

        var mcp = TestEnv.Mseek(home, """{"jsonrpc":"2.0","id":1,"method":"tools/list"}""" + "\n", "mcp");
        Assert.Equal(3, mcp.Code);
        Assert.Equal("", mcp.Out);
        Assert.Contains("TrialExpired", mcp.Err);
    }

    [Fact]
    public void KeygenWritesAKeyOnceAndIssueSignsWithIt()
    {
        var home = TestEnv.NewHome();
        var keyFile = Path.Combine(TestEnv.TempDir("keys"), "private.key");

        var keygen = TestEnv.Mseek(home, null, "license", "keygen", "--out", keyFile);
        Assert.Equal(0, keygen.Code);
        Assert.Contains("PRIVATE KEY", File.ReadAllText(keyFile));
        var publicKey = keygen.Out.Trim().Split('\n')[^1].Trim();
        Assert.Equal(3, TestEnv.Mseek(home, null, "license", "keygen", "--out", keyFile).Code);

        var issue = TestEnv.Mseek(home, null, "license", "issue", "--key", keyFile, "--name", "Ann", "--email", "ann@example.org", "--updates-until", "2030-01-31");
        Assert.Equal(0, issue.Code);
        Assert.Contains("WARNING", issue.Out);
        var token = issue.Out.Split('\n').Select(l => l.Trim()).Single(l => l.Contains('.') && !l.Contains(' '));
        // The printed public key is the private key's other half.
        using var verifier = new LicenseVerifier(publicKey);
        var check = verifier.Check(token, new DateOnly(2026, 1, 1), new DateOnly(2030, 1, 31));
        Assert.True(check.IsValid);
        Assert.Equal("ann@example.org", check.License!.Email);

        Assert.Equal(1, TestEnv.Mseek(home, null, "license", "issue", "--key", keyFile, "--name", "Ann").Code);
    }

    [Fact]
    public void InspectDecodesAKeyButFindsItNotValidForThisBuild()
    {
        var home = TestEnv.NewHome();
        var token = ForeignKey();

        // Split as a mail program might wrap it: the parts are joined again.
        var inspect = TestEnv.Mseek(home, null, "license", "inspect", token[..30], token[30..]);
        Assert.Equal(3, inspect.Code);
        Assert.Contains("Name:          Ann", inspect.Out);
        Assert.Contains("Updates: for life", inspect.Out);
        Assert.Contains("Check:         BadSignature", inspect.Out);

        var garbled = TestEnv.Mseek(home, null, "license", "inspect", "not-a-key!");
        Assert.Equal(3, garbled.Code);
        Assert.Contains("Not a", garbled.Out);
    }

    [Fact]
    public async Task ActivateRejectsSuchKeysAndDeactivateClearsTheKey()
    {
        var home = TestEnv.NewHome();
        await using var server = await StartServer();
        var token = ForeignKey();

        Assert.Equal(3, TestEnv.Mseek(home, null, "license", "activate", token).Code);
        var online = TestEnv.Mseek(home, null, "license", "activate", token, "--server", server.Urls.First());
        Assert.Equal(3, online.Code);
        Assert.Contains("Rejected", online.Out);
        Assert.Null(AppSettings.Load().LicenseKey);

        new AppSettings { LicenseKey = token, LicenseActivated = true }.Save();
        Assert.Equal(0, TestEnv.Mseek(home, null, "license", "deactivate").Code);
        Assert.Null(AppSettings.Load().LicenseKey);
        Assert.Contains("Trial", TestEnv.Mseek(home, null, "license").Out);
    }

    [Fact]
    public async Task ValidateNeedsAServerAndTheStandInSignsTheKeyOut()
    {
        var home = TestEnv.NewHome();
        await using var server = await StartServer();
        new AppSettings { LicenseKey = ForeignKey(), LicenseActivated = true, LicenseValidatedUtc = DateTime.UtcNow }.Save();

        var offline = TestEnv.Mseek(home, null, "license", "validate");
        Assert.Equal(3, offline.Code);
        Assert.Contains("No licence server", offline.Out);

        Assert.Equal(3, TestEnv.Mseek(home, null, "license", "validate", "--server", server.Urls.First()).Code);
        var after = AppSettings.Load();
        Assert.False(after.LicenseActivated);
        Assert.True(after.LicenseSignedOut);
    }

    [Fact]
    public async Task TakeoverIsRejected()
    {
        var home = TestEnv.NewHome();
        await using var server = await StartServer();

        var takeover = TestEnv.Mseek(home, null, "license", "takeover", ForeignKey(), "--server", server.Urls.First());
        Assert.Equal(3, takeover.Code);
        Assert.Contains("Rejected", takeover.Out);
        Assert.Null(AppSettings.Load().LicenseKey);
    }
}
