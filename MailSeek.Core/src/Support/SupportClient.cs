using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace MailSeek.Core.Support;

public sealed record TicketRequest(
    string Subject, string Message, string Category, string Email, string Name,
    string Key, string MachineId, string AppVersion, string Os, string Log);

public sealed class TicketView
{
    [JsonPropertyName("id")] public long Id { get; set; }
    [JsonPropertyName("status")] public string Status { get; set; } = "";
    [JsonPropertyName("messages")] public int Messages { get; set; }
    [JsonPropertyName("supportMessages")] public int SupportMessages { get; set; }
    [JsonPropertyName("updatedUtc")] public DateTime UpdatedUtc { get; set; }
    [JsonPropertyName("url")] public string Url { get; set; } = "";
}

/// <summary>What the app calls for support. Best-effort by design: any failure yields null
/// instead of an exception.</summary>
public sealed class SupportClient
{
    /// <summary>
    /// Web defaults give camelCase property names and case-insensitive reading for properties
    /// without a JsonPropertyName.
    /// </summary>
    static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    readonly HttpClient _http;
    readonly string _baseUrl;

    public SupportClient(HttpClient http, string baseUrl)
    {
        _http = http;
        // The trailing slash is trimmed so the "/api/tickets" paths below never contain "//".
        _baseUrl = baseUrl.TrimEnd('/');
    }

    public async Task<TicketView?> CreateAsync(TicketRequest request, CancellationToken ct)
    {
        try
        {
            using var response = await _http.PostAsJsonAsync($"{_baseUrl}/api/tickets", request, Json, ct).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode) return null;
            // A successful response with a JSON null body also yields null.
            return await response.Content.ReadFromJsonAsync<TicketView>(Json, ct).ConfigureAwait(false);
        }
        catch { return null; }
    }

    public async Task<TicketView?> CheckAsync(long id, string token, CancellationToken ct)
    {
        try
        {
            // The token is escaped so that characters such as '&' or '=' do not split the query
            // string.
            using var response = await _http.GetAsync($"{_baseUrl}/api/tickets/{id}?t={Uri.EscapeDataString(token)}", ct).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode) return null;
            return await response.Content.ReadFromJsonAsync<TicketView>(Json, ct).ConfigureAwait(false);
        }
        catch { return null; } // offline or failed request: no status.
    }

    public static string? TokenOf(string url)
    {
        // This matches the first "t=" anywhere in the URL, including one inside a longer parameter
        // name such as "at=". The value is returned unescaped, as CheckAsync escapes it again.
        int i = url.IndexOf("t=", StringComparison.Ordinal);
        return i < 0 ? null : Uri.UnescapeDataString(url[(i + 2)..].Split('&')[0]);
    }
}
