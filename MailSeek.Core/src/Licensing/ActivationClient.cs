using System.Net.Http.Json;
using System.Text.Json;

namespace MailSeek.Licensing;

/// <summary>
/// The licence server's answer. <see cref="Error"/> is a short code ("seat_limit", "revoked",
/// "invalid_key", ...), or "unreachable" when no answer came.
/// </summary>
public sealed class ActivationReply
{
    public bool Ok { get; set; }
    public string? Error { get; set; }
    public string? Message { get; set; }
    public string? PortalUrl { get; set; }
    public int SeatsUsed { get; set; }
    public int Seats { get; set; }
}

/// <summary>
/// Talks to the licence server: JSON posted to <c>/api/activate</c>, <c>/api/takeover</c> and
/// <c>/api/validate</c> under its address. Never throws for the network: a server that cannot be
/// reached, times out or answers something that is not a reply gives the "unreachable" reply, which
/// callers treat as "try again later" rather than as a refusal.
/// </summary>
public sealed class ActivationClient
{
    static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    readonly HttpClient _http;
    readonly string _baseUrl;

    public ActivationClient(HttpClient http, string url)
    {
        _http = http;
        _baseUrl = url.Trim().TrimEnd('/');
    }

    /// <summary>Where customers manage their licences and seats.</summary>
    public string PortalUrl => _baseUrl + "/portal";

    public Task<ActivationReply> ActivateAsync(string key, string machineId, string machineName, string appVersion, CancellationToken ct) =>
        PostAsync("activate", new { key, machineId, machineName, appVersion }, ct);

    /// <summary>Like <see cref="ActivateAsync"/>, but the server frees the other machines' seats to make room.</summary>
    public Task<ActivationReply> TakeOverAsync(string key, string machineId, string machineName, string appVersion, CancellationToken ct) =>
        PostAsync("takeover", new { key, machineId, machineName, appVersion }, ct);

    public Task<ActivationReply> ValidateAsync(string key, string machineId, string appVersion, CancellationToken ct) =>
        PostAsync("validate", new { key, machineId, appVersion }, ct);

    async Task<ActivationReply> PostAsync(string action, object request, CancellationToken ct)
    {
        try
        {
            using var response = await _http.PostAsJsonAsync($"{_baseUrl}/api/{action}", request, Json, ct).ConfigureAwait(false);
            var reply = await response.Content.ReadFromJsonAsync<ActivationReply>(Json, ct).ConfigureAwait(false);
            // A refusal may come with any status; without an error code in it, a failed request
            // (a proxy's error page, a server fault) is no answer to the question.
            if (reply is not null && (response.IsSuccessStatusCode || reply.Error is not null)) return reply;
        }
        // The caller's own cancellation still cancels; a timeout, a network fault or an address that
        // is no address is the "unreachable" reply.
        catch (Exception ex) when (!ct.IsCancellationRequested && ex is HttpRequestException or TaskCanceledException or JsonException or NotSupportedException or InvalidOperationException)
        {
            Core.Diagnostics.Log.Info($"licence server {action}: {ex.Message}");
        }
        return new ActivationReply { Ok = false, Error = "unreachable" };
    }
}
