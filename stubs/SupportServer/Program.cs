// Stand-in for the support service that MailSeek.Core.Support.SupportClient talks to, which cannot
// be had here (README.md, Stand-ins). It keeps the tickets it is sent in memory, gives each an id,
// the status "open" and a URL that carries a random access token, and shows a ticket only to a
// request that brings that token. Start it with --urls http://127.0.0.1:PORT.
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text.Json;

var app = WebApplication.CreateSlimBuilder(args).Build();
var tickets = new ConcurrentDictionary<long, Ticket>();
long lastId = 0;

app.MapPost("/api/tickets", async (HttpRequest http) =>
{
    // Read by hand rather than bound, so that every unusable body (none, not JSON, JSON null, no
    // message) gets the same 400 instead of 415 for some of them.
    TicketRequest? request;
    try { request = await http.ReadFromJsonAsync<TicketRequest>(); }
    catch (Exception e) when (e is JsonException or InvalidOperationException) { request = null; }
    if (string.IsNullOrWhiteSpace(request?.Message)) return Results.BadRequest();

    long id = Interlocked.Increment(ref lastId);
    string token = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(16));
    // The URL is the check call itself, so it opens the ticket. SupportClient.TokenOf takes the
    // value after the first "t=" in it, so nothing before "?t=" may hold those two characters.
    string url = $"{http.Scheme}://{http.Host}/api/tickets/{id}?t={token}";
    var view = new TicketView(id, "open", 1, 0, DateTime.UtcNow, url);
    tickets[id] = new Ticket(request, token, view);
    return Results.Created(url, view);
});

// A wrong or missing token is answered like an unknown id, so it does not tell which ids exist.
app.MapGet("/api/tickets/{id:long}", (long id, string? t) =>
    tickets.TryGetValue(id, out var ticket) && t == ticket.Token ? Results.Ok(ticket.View) : Results.NotFound());

app.Run();

/// <summary>What SupportClient sends; properties are read case-insensitively (web defaults).</summary>
record TicketRequest(
    string? Subject, string? Message, string? Category, string? Email, string? Name,
    string? Key, string? MachineId, string? AppVersion, string? Os, string? Log);

/// <summary>What SupportClient reads back, written camelCase.</summary>
record TicketView(long Id, string Status, int Messages, int SupportMessages, DateTime UpdatedUtc, string Url);

record Ticket(TicketRequest Request, string Token, TicketView View);
