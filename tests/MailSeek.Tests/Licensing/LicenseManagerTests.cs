/*
 * Tests how LicenseManager turns a signed key, a trial record, stored settings and an optional
 * licence server's answers into a licence state. A key pair is generated for the run, and a fixed
 * clock is injected through the constructor. Key issues signed licences with chosen update and
 * expiry dates. FakeTrial and Server replace the trial store and the HTTP handler, so each case
 * controls exactly what the manager reads. Manager passes a server URL and HttpClient only when a
 * handler is given, so a manager built without one judges the key alone. Tests that save settings
 * call TestEnv.NewHome first, so AppSettings.Load reads back what activation wrote.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using MailSeek.Core.Licensing;
using MailSeek.Core.Settings;
using MailSeek.Licensing;

namespace MailSeek.Tests.Licensing;

/// <summary>LicenseManager's rules, over a key pair the test makes and a clock it sets.</summary>
public class LicenseManagerTests
{
    /// <summary>
    /// Verifier is built from Signer's public key, so every token from Key() verifies and a token
    /// from any other generated signer does not.
    /// </summary>
    static readonly LicenseSigner Signer = LicenseSigner.Generate();
    static readonly LicenseVerifier Verifier = new(Signer.ExportPublicKey());
    /// <summary>
    /// BuildDate is passed to the manager as the build date that a key's updates-until date is
    /// compared with. Now is the fixed clock, and Today is its date part, against which expiry is
    /// measured.
    /// </summary>
    static readonly DateOnly BuildDate = new(2025, 6, 1);
    static readonly DateTime Now = new(2025, 7, 1, 12, 0, 0, DateTimeKind.Utc);
    static DateOnly Today => DateOnly.FromDateTime(Now);
    /// <summary>
    /// No request leaves the process: every manager with a server uses a Server handler, so the URL
    /// only names the server and forms the portal link checked in the refusal test.
    /// </summary>
    const string ServerUrl = "http://127.0.0.1:9/";

    /// <summary>
    /// With no arguments it issues a key with lifetime updates and no expiry. A null argument picks
    /// the default, so a test can vary one date and leave the other alone.
    /// </summary>
    static string Key(DateOnly? updatesUntil = null, DateOnly? expires = null) =>
        Signer.Issue(new License(LicenseCodec.NewId(), "Ann", "ann@example.org", LicenseEdition.Pro, 2,
            new DateOnly(2025, 1, 1), updatesUntil ?? LicenseDefaults.LifetimeUpdatesUntil, expires));

    /// <summary>
    /// Read reports the damaged flag through tampered and returns Start. Write sets Start only
    /// while it is null, so a later write never moves the first start.
    /// </summary>
    sealed class FakeTrial(DateTime? start = null, bool damaged = false) : ITrialStore
    {
        public DateTime? Start = start;
        public DateTime? Read(out bool tampered) { tampered = damaged; return Start; }
        public void Write(DateTime startedUtc) => Start ??= startedUtc;
    }

    /// <summary>A licence server that gives one answer; "unreachable" is a network fault.</summary>
    sealed class Server(string error, HttpStatusCode status = HttpStatusCode.OK, string? body = null) : HttpMessageHandler
    {
        /// <summary>
        /// Counted so the rate-limit test can tell whether a request went out.
        /// </summary>
        public int Calls;
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            Calls++;
            // Thrown instead of answering, so the manager sees a network failure rather than a
            // reply.
            if (error == "unreachable") throw new HttpRequestException("connection refused");
            // A given body is sent as is. Otherwise an empty error yields ok true, and any other
            // error yields ok false with that code and seatsUsed equal to seats.
            return Task.FromResult(new HttpResponseMessage(status)
            {
                Content = new StringContent(body ?? (error == "" ? "{\"ok\":true}" : $"{{\"ok\":false,\"error\":\"{error}\",\"seatsUsed\":2,\"seats\":2}}"),
                    Encoding.UTF8, "application/json"),
            });
        }
    }

    /// <summary>
    /// A null trial becomes a FakeTrial with no start, so reading Status starts a trial. The clock
    /// lambda returns the now argument, or Now when none is given.
    /// </summary>
    static LicenseManager Manager(AppSettings settings, ITrialStore? trial = null, DateTime? now = null, HttpMessageHandler? server = null) =>
        new(settings, Verifier, trial ?? new FakeTrial(), BuildDate, () => now ?? Now,
            server is null ? null : ServerUrl, server is null ? null : new HttpClient(server));

    [Fact]
    public void OfflineActivationStoresTheKeyEvenWrappedInSpaces()
    {
        TestEnv.NewHome();
        var key = Key();
        var settings = new AppSettings();

        // The token is split after its 20th character by a newline and padded with spaces. The
        // stored key must still equal the original token exactly.
        var outcome = Manager(settings).Activate("  " + key[..20] + "\n  " + key[20..] + " ");

        Assert.True(outcome.IsValid);
        Assert.Equal(key, AppSettings.Load().LicenseKey);
        // A new manager over freshly loaded settings shows the key reached the settings file, not
        // just the in-memory object.
        var status = Manager(AppSettings.Load()).Status;
        Assert.Equal(LicenseState.Licensed, status.State);
        Assert.True(status.CanSearch);
    }

    /// <summary>
    /// Offsets are in days. updatesEndAfterBuild -1 ends updates the day before BuildDate, giving
    /// UpdatesLapsed. expiresAfterToday -1 expired yesterday, giving LicenseExpired. Searching is
    /// allowed only in the Licensed cases.
    /// </summary>
    [Theory]
    [InlineData(null, -1, LicenseState.LicenseExpired)]
    [InlineData(null, 0, LicenseState.Licensed)]       // the expiry day itself still counts
    [InlineData(-1, null, LicenseState.UpdatesLapsed)] // updates ended the day before this build
    [InlineData(0, null, LicenseState.Licensed)]       // a build on the last day of updates is covered
    public void ExpiryAndUpdatesPeriod(int? updatesEndAfterBuild, int? expiresAfterToday, LicenseState expected)
    {
        var settings = new AppSettings
        {
            LicenseKey = Key(updatesEndAfterBuild is { } u ? BuildDate.AddDays(u) : null, expiresAfterToday is { } e ? Today.AddDays(e) : null),
        };
        var status = Manager(settings).Status;
        Assert.Equal(expected, status.State);
        Assert.Equal(expected == LicenseState.Licensed, status.CanSearch);
    }

    [Fact]
    public void KeysThatDoNotVerifyAreInvalidAndNeverStored()
    {
        TestEnv.NewHome();
        // The foreign key is well formed but signed by a different generated key. The tampered key
        // swaps the character at index 10 between 'A' and 'B', keeping its length. "garbage" does
        // not even parse.
        using var other = LicenseSigner.Generate();
        var foreign = other.Issue(new License("X", "Eve", "eve@example.org", LicenseEdition.Pro, 9, Today, LicenseDefaults.LifetimeUpdatesUntil, null));
        var key = Key();
        var tampered = key[..10] + (key[10] == 'A' ? 'B' : 'A') + key[11..];

        // Activation reports each problem and leaves LicenseKey null. Putting the token straight
        // into settings still gives LicenseInvalid, so a bad key is rejected on read as well as on
        // activation.
        foreach (var (token, problem) in new[] { (foreign, LicenseProblem.BadSignature), (tampered, LicenseProblem.BadSignature), ("garbage", LicenseProblem.Malformed) })
        {
            var settings = new AppSettings();
            Assert.Equal(problem, Manager(settings).Activate(token).Problem);
            Assert.Null(settings.LicenseKey);
            settings.LicenseKey = token;
            Assert.Equal(LicenseState.LicenseInvalid, Manager(settings).Status.State);
        }
    }

    /// <summary>
    /// Each server error code maps to one LicenseProblem. "cooldown" is exercised only through a
    /// take-over.
    /// </summary>
    [Theory]
    [InlineData("seat_limit", false, LicenseProblem.SeatLimit)]
    [InlineData("revoked", false, LicenseProblem.Revoked)]
    [InlineData("expired", false, LicenseProblem.LicenseExpired)]
    [InlineData("suspended", false, LicenseProblem.Suspended)]
    [InlineData("invalid_key", false, LicenseProblem.NotLicensed)]
    [InlineData("unreachable", false, LicenseProblem.ServerUnreachable)]
    [InlineData("cooldown", true, LicenseProblem.TakeOverCooldown)]
    [InlineData("suspended", true, LicenseProblem.Suspended)]
    public async Task EachRefusalFromTheServerIsReportedAndNothingIsStored(string error, bool takeover, LicenseProblem expected)
    {
        var settings = new AppSettings();
        var manager = Manager(settings, server: new Server(error));

        // TakeOverAsync and ActivateAsync share the same refusal handling; the takeover flag picks
        // which one runs.
        var outcome = takeover ? await manager.TakeOverAsync(Key()) : await manager.ActivateAsync(Key());

        Assert.Equal(expected, outcome.Problem);
        // Every refusal carries the portal link, which is the server URL followed by "portal".
        Assert.Equal("http://127.0.0.1:9/portal", outcome.PortalUrl);
        Assert.Null(settings.LicenseKey);
        Assert.False(settings.LicenseActivated);
    }

    [Fact]
    public async Task NoAnswerIsUnreachableNotARefusal()
    {
        // A closed loopback port, a server fault and a page that is not a reply all count as no answer.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        // Listening on port 0 takes a free port, and stopping at once leaves a loopback port that
        // refuses connections.
        listener.Start();
        var closed = $"http://127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}";
        listener.Stop();
        // The three clients cover a refused connection, an HTTP 500 with JSON, and an HTTP 200
        // carrying HTML. ValidateAsync must turn each into ok false with "unreachable", never a
        // refusal code.
        var clients = new[]
        {
            new ActivationClient(new HttpClient(), closed),
            new ActivationClient(new HttpClient(new Server("", HttpStatusCode.InternalServerError, "{\"ok\":false}")), ServerUrl),
            new ActivationClient(new HttpClient(new Server("", HttpStatusCode.OK, "<html>sign in</html>")), ServerUrl),
        };
        foreach (var client in clients)
        {
            var reply = await client.ValidateAsync(Key(), "id", "1.0", default);
            Assert.False(reply.Ok);
            Assert.Equal("unreachable", reply.Error);
        }
    }

    [Fact]
    public async Task ActivationWithTheServerHoldsASeat()
    {
        TestEnv.NewHome();
        var settings = new AppSettings();
        // Server("") answers ok, so activation sets LicenseActivated and stamps
        // LicenseValidatedUtc with the injected clock.
        var outcome = await Manager(settings, server: new Server("")).ActivateAsync(Key());

        Assert.True(outcome.IsValid);
        Assert.True(settings.LicenseActivated);
        Assert.Equal(Now, settings.LicenseValidatedUtc);
        Assert.Equal(LicenseState.Licensed, Manager(settings, server: new Server("")).Status.State);
    }

    /// <summary>
    /// Both activation and last validation are dated daysAgo before Now. A pending seat passes at 1
    /// day and fails at 31. A confirmed seat passes at 29 and goes stale at 31, so each limit lies
    /// between those day counts.
    /// </summary>
    [Theory]
    [InlineData(false, 1, false, LicenseState.Licensed)]      // pending, within the grace
    [InlineData(false, 31, false, LicenseState.NotActivated)] // pending past the grace
    [InlineData(false, 1, true, LicenseState.NotActivated)]   // signed out on this PC
    [InlineData(true, 29, false, LicenseState.Licensed)]
    [InlineData(true, 31, false, LicenseState.ActivationStale)] // not confirmed for too long
    public void PendingActivationAndItsGrace(bool activated, int daysAgo, bool signedOut, LicenseState expected)
    {
        var settings = new AppSettings
        {
            LicenseKey = Key(),
            LicenseActivated = activated,
            LicenseSignedOut = signedOut,
            LicenseActivatedUtc = Now.AddDays(-daysAgo),
            LicenseValidatedUtc = Now.AddDays(-daysAgo),
        };
        // With a server configured, the activation flags and their ages decide the state.
        Assert.Equal(expected, Manager(settings, server: new Server("")).Status.State);
        // Without a server the key alone decides.
        Assert.Equal(LicenseState.Licensed, Manager(settings).Status.State);
    }

    /// <summary>
    /// Revalidation signs out on "seat_limit" for a pending seat and on "revoked" or
    /// "not_activated" for a confirmed one. "unreachable" and an unlisted code leave both flags
    /// unchanged.
    /// </summary>
    [Theory]
    [InlineData(false, "seat_limit", true)]   // a pending activation refused
    [InlineData(false, "unreachable", false)]
    [InlineData(true, "revoked", true)]
    [InlineData(true, "not_activated", true)]
    [InlineData(true, "unreachable", false)]  // offline keeps the seat
    [InlineData(true, "busy", false)]         // only the listed codes take the seat away
    public async Task RevalidationSignsOutOnlyOnADefinitiveRefusal(bool activated, string error, bool signedOut)
    {
        TestEnv.NewHome();
        // The last validation was two days ago, so these calls are not held back by the rate limit
        // seen in the next test.
        var settings = new AppSettings { LicenseKey = Key(), LicenseActivated = activated, LicenseActivatedUtc = Now.AddDays(-1), LicenseValidatedUtc = Now.AddDays(-2) };

        await Manager(settings, server: new Server(error)).RevalidateAsync();

        Assert.Equal(signedOut, settings.LicenseSignedOut);
        // A sign-out also clears LicenseActivated; otherwise the flag keeps its starting value.
        Assert.Equal(!signedOut && activated, settings.LicenseActivated);
        Assert.Equal(signedOut ? LicenseState.NotActivated : LicenseState.Licensed, Manager(settings, server: new Server("")).Status.State);
    }

    [Fact]
    public async Task RevalidationIsRateLimitedUnlessForced()
    {
        TestEnv.NewHome();
        // The last validation was one hour before Now, which is inside the rate limit.
        var settings = new AppSettings { LicenseKey = Key(), LicenseActivated = true, LicenseValidatedUtc = Now.AddHours(-1) };
        var server = new Server("");

        // Without force no request is sent. With force one request goes out, and its ok answer
        // restamps LicenseValidatedUtc.
        await Manager(settings, server: server).RevalidateAsync();
        Assert.Equal(0, server.Calls);
        await Manager(settings, server: server).RevalidateAsync(force: true);
        Assert.Equal(1, server.Calls);
        Assert.Equal(Now, settings.LicenseValidatedUtc);
    }

    /// <summary>
    /// startedDaysAgo is measured back from Now, and a partial day counts as a whole one. 0.9 days
    /// gives 7 left, 6.5 gives 1, and 7.0 ends the trial. A start half a day ahead is tolerated,
    /// while two days ahead ends it. A damaged record with no date ends the trial.
    /// </summary>
    [Theory]
    [InlineData(null, false, LicenseState.Trial, 7)]     // first run starts the trial
    [InlineData(0.9, false, LicenseState.Trial, 7)]
    [InlineData(6.5, false, LicenseState.Trial, 1)]
    [InlineData(7.0, false, LicenseState.TrialExpired, 0)]
    [InlineData(-0.5, false, LicenseState.Trial, 7)]     // a small clock correction
    [InlineData(-2.0, false, LicenseState.TrialExpired, 0)] // the clock set back
    [InlineData(null, true, LicenseState.TrialExpired, 0)]  // a damaged record without a date
    [InlineData(2.0, true, LicenseState.Trial, 5)]       // a damaged record with one runs from it
    public void TrialRunsSevenDays(double? startedDaysAgo, bool damaged, LicenseState expected, int daysLeft)
    {
        // A null start means the store holds no record yet.
        var trial = new FakeTrial(startedDaysAgo is { } d ? Now.AddDays(-d) : null, damaged);

        var status = Manager(new AppSettings(), trial).Status;

        Assert.Equal(expected, status.State);
        Assert.Equal(daysLeft, status.DaysLeft);
        Assert.Equal(expected == LicenseState.Trial, status.CanSearch);
        // Only the first-run case writes a start, and it records the clock's Now.
        if (startedDaysAgo is null && !damaged) Assert.Equal(Now, trial.Start);
    }

    [Fact]
    public void AnAlteredTrialRecordEndsTheTrial()
    {
        // A real TrialStore over a temp file, so the file format and its tamper check are
        // exercised.
        var path = Path.Combine(TestEnv.TempDir("trial"), "trial");
        var store = new TrialStore(path);
        // The first Status writes the start, and one day later 6 days remain.
        Assert.Equal(LicenseState.Trial, Manager(new AppSettings(), store, Now).Status.State);
        // Written once: later runs count from the first.
        Assert.Equal(6, Manager(new AppSettings(), store, Now.AddDays(1)).Status.DaysLeft);
        // This later write is ignored: Read still returns the first start and no tampering.
        store.Write(Now.AddDays(3));
        Assert.Equal(Now, store.Read(out var tampered));
        Assert.False(tampered);

        // Moved two days later by hand.
        var record = File.ReadAllText(path).Split(' ');
        // The record is split on a space. Adding two days of ticks to the first field while
        // leaving the second as it was makes the store report tampering.
        File.WriteAllText(path, (long.Parse(record[0]) + TimeSpan.TicksPerDay * 2) + " " + record[1]);

        // The real store returns no date for a tampered record, so the trial ends by the same rule
        // as the damaged record without a date.
        var status = Manager(new AppSettings(), store, Now.AddDays(1)).Status;
        Assert.Equal(LicenseState.TrialExpired, status.State);
        Assert.Contains("damaged", status.Summary);
        Assert.Null(store.Read(out tampered));
        Assert.True(tampered);
    }
}
