// Stand-in for the MailSeek licence server, which is not part of this project. It speaks the
// protocol ActivationClient uses (JSON posted to /api/activate, /api/takeover and /api/validate),
// but it holds no licences: no private key exists that could issue one this build accepts. So it
// checks each request and then refuses the key, as the real server refuses a key it does not know.
//
//     dotnet run --project stubs/LicenseServer -- --urls http://127.0.0.1:5077

namespace MailSeek.LicenseServer;

public static class StandIn
{
    public static void Main(string[] args) => Build(args).Run();

    /// <summary>The server, not yet started; tests start it on a loopback port of their own.</summary>
    public static WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateSlimBuilder(args);
        builder.Logging.ClearProviders();
        var app = builder.Build();
        foreach (var action in new[] { "activate", "takeover", "validate" })
            app.MapPost("/api/" + action, (HttpRequest request) => Answer(action, request));
        return app;
    }

    record Request(string? Key, string? MachineId);

    static async Task<IResult> Answer(string action, HttpRequest httpRequest)
    {
        Request? request;
        try { request = await httpRequest.ReadFromJsonAsync<Request>(); }
        catch (Exception ex) when (ex is System.Text.Json.JsonException or InvalidOperationException) { request = null; }

        if (request is null || string.IsNullOrWhiteSpace(request.Key) || string.IsNullOrWhiteSpace(request.MachineId))
            return Results.BadRequest(new { ok = false, error = "bad_request", message = "A key and a machine id are required." });

        // It has issued no key, so whatever the action, the key is not one it knows.
        return Results.Json(new { ok = false, error = "invalid_key", message = $"This licence server does not know the key ({action} refused)." });
    }
}
