using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using MailSeek.Core.Support;

namespace MailSeek.Tests.Support;

/// <summary>SupportClient against stubs/SupportServer, run from the test output on a free loopback port.</summary>
public sealed class SupportClientTests(SupportClientTests.Server server) : IClassFixture<SupportClientTests.Server>
{
    static readonly TicketRequest Request = new("Search is slow", "It takes a minute.", "bug",
        "me@example.com", "Me", "", "machine-1", "1.0", "Linux", "log lines");
    /// <summary>
    /// One client is shared by all tests, and the 10 s timeout bounds a hung request.
    /// </summary>
    static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(10) };

    // The trailing slash is part of the test: the client must not ask for "//api/tickets".
    readonly SupportClient _client = new(Http, $"http://127.0.0.1:{server.Port}/");

    [Fact]
    public async Task CreateReturnsTheNewTicket()
    {
        var view = await _client.CreateAsync(Request, default);
        Assert.NotNull(view);
        Assert.True(view.Id > 0);
        // A new ticket is open, holds one message (the request's own), and has no support replies.
        Assert.Equal(("open", 1, 0), (view.Status, view.Messages, view.SupportMessages));
        Assert.StartsWith($"http://127.0.0.1:{server.Port}/", view.Url);
    }

    [Fact]
    public async Task CheckWithTheTokenFromTheUrlReturnsTheTicket()
    {
        var view = (await _client.CreateAsync(Request, default))!;
        // The token is the t parameter of the ticket URL.
        var token = SupportClient.TokenOf(view.Url);
        Assert.NotNull(token);
        var seen = await _client.CheckAsync(view.Id, token, default);
        Assert.Equal((view.Id, view.Url, view.UpdatedUtc), (seen?.Id, seen?.Url, seen?.UpdatedUtc));
    }

    [Fact]
    public async Task CheckWithAWrongTokenGivesNull()
    {
        var view = (await _client.CreateAsync(Request, default))!;
        // A different token gives null, not an exception.
        Assert.Null(await _client.CheckAsync(view.Id, "0" + SupportClient.TokenOf(view.Url), default));
    }

    [Fact]
    public async Task AnUnreachableServerGivesNull()
    {
        // Nothing listens on a fresh free port, so both calls fail to connect and return null.
        var client = new SupportClient(Http, $"http://127.0.0.1:{Server.FreePort()}");
        Assert.Null(await client.CreateAsync(Request, default));
        Assert.Null(await client.CheckAsync(1, "token", default));
    }

    [Theory]
    [InlineData("http://h/api/tickets/1?t=abc&lang=en", "abc")]
    [InlineData("http://h/api/tickets/1?t=a%2Bb%3D", "a+b=")]
    [InlineData("http://h/api/tickets/1", null)]
    public void TokenOfTakesTheTokenParameter(string url, string? token) =>
        Assert.Equal(token, SupportClient.TokenOf(url));

    /// <summary>The stand-in as a process, for the tests of this class; stopped after them.</summary>
    public sealed class Server : IDisposable
    {
        public int Port { get; } = FreePort();
        readonly Process _process;

        public Server()
        {
            // The server runs from the test output through dotnet, logging only warnings.
            var psi = new ProcessStartInfo("dotnet") { UseShellExecute = false };
            foreach (var a in new[] { Path.Combine(AppContext.BaseDirectory, "SupportServer.dll"),
                "--urls", $"http://127.0.0.1:{Port}", "--Logging:LogLevel:Default", "Warning" })
                psi.ArgumentList.Add(a);
            _process = Process.Start(psi)!;
            // If startup fails, the process is killed here. A constructor that throws leaves no
            // object for anyone to dispose.
            try
            {
                // Polls every 100 ms. The exception filter lets the connect error escape once 30 s
                // have passed or the process has exited.
                for (var until = DateTime.UtcNow.AddSeconds(30); ; Thread.Sleep(100))
                {
                    try { using var c = new TcpClient(); c.Connect(IPAddress.Loopback, Port); return; }
                    catch (SocketException) when (DateTime.UtcNow < until && !_process.HasExited) { }
                }
            }
            catch { Dispose(); throw; }
        }

        /// <summary>A loopback port that nothing listens on once this returns.</summary>
        public static int FreePort()
        {
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            // The listener is stopped after its port is read, so the port is free again for the
            // caller.
            try { return ((IPEndPoint)l.LocalEndpoint).Port; } finally { l.Stop(); }
        }

        public void Dispose()
        {
            // Kill(true) ends the whole process tree, and the wait makes sure it is gone before
            // the handle is released.
            _process.Kill(true);
            _process.WaitForExit();
            _process.Dispose();
        }
    }
}
