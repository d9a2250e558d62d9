/*
 * Serves a mail index to Model Context Protocol clients by reading one JSON-RPC message per line
 * from a reader and writing each reply as one line to a writer. RunAsync feeds lines to
 * HandleAsync, which parses the message and treats it as a notification (no reply) or a request.
 * Requests are routed by method, and tools/call goes on to CallAsync, which reads arguments with
 * forgiving helpers and calls MailService. Tool outcomes come back as text content, while protocol
 * problems become JSON-RPC error objects. The injected service and streams are the only state, and
 * the code does not require initialize to come before other methods.
 */
using System.Text.Json;
using MailSeek.Core.Search;
using MailSeek.Core.Settings;

namespace MailSeek.Core.Api;

/// <summary>
/// A read-only Model Context Protocol server over stdio https://modelcontextprotocol.io.
/// It speaks newline-delimited JSON-RPC 2.0, the transport every stdio server uses. Any MCP
/// client - Claude Desktop, Claude Code, Cursor - finds AllMailFound through
/// "allmailfound-cli mcp", after which one question reaches the index:
///
///     "Who did I email about the budget last month?"
///
/// becomes search_mail{query:"budget date:last-month"}. The tools mirror what the user can do
/// in the app and nothing more, so the assistant can never switch a folder off.
/// </summary>
public sealed class McpServer
{
    public const string ProtocolVersion = "2025-06-18";
    /// <summary>
    /// The versions accepted during negotiation; ProtocolVersion, the first entry, is offered when
    /// the client asks for any version not listed here.
    /// </summary>
    static readonly string[] KnownVersions = { ProtocolVersion, "2025-03-26", "2024-11-05" };

    // The usage guide a client reads once, when the server connects, so the assistant knows
    // the query syntax without being told. Keep it short - it sits in context all session.
    public const string Instructions =
        "AllMailFound is a desktop search index of the user's Outlook mail on this PC. Use search_mail with " +
        "the same syntax the user types in the app: free text, \"exact phrase\", from:name to:name cc: " +
        "subject: body: folder: att:file inside:text has:attachment kind:appointment|contact|task|note " +
        "date:2024-03 after:2024-01-01 before:yesterday date:week thread:KEY is:sent is:received, -term to " +
        "exclude, OR between terms, * wildcards. Results carry an id; pass it to get_message for the full " +
        "text or to open_in_outlook to show it to the user. list_accounts names the mailboxes.";

    readonly MailService _service;
    readonly TextReader _input;
    readonly TextWriter _output;
    /// <summary>
    /// Optional sink for notifications and unexpected exceptions; when null, nothing is logged.
    /// </summary>
    readonly Action<string>? _log;

    public McpServer(MailService service, TextReader input, TextWriter output, Action<string>? log = null)
    {
        _service = service; _input = input; _output = output; _log = log;
    }

    /// <summary>One JSON-RPC message per line, until the client closes stdin.</summary>
    public async Task RunAsync(CancellationToken ct = default)
    {
        // Cancellation is checked between messages, and the token also goes to the read so that a
        // read waiting on a silent client can end.
        while (!ct.IsCancellationRequested)
        {
            var line = await _input.ReadLineAsync(ct).ConfigureAwait(false);
            // A null line means the reader reached end of stream, which ends the session normally.
            if (line is null) break;
            // Blank lines are skipped and get no error reply.
            if (string.IsNullOrWhiteSpace(line)) continue;
            var reply = await HandleAsync(line).ConfigureAwait(false);
            // HandleAsync returns null for notifications, so nothing is written for them.
            if (reply is null) continue;
            await _output.WriteAsync(reply).ConfigureAwait(false);
            await _output.WriteAsync('\n').ConfigureAwait(false);
            // Flushing after each message lets the client see the reply at once instead of when a
            // buffer fills.
            await _output.FlushAsync(ct).ConfigureAwait(false);
        }
    }

    /// <summary>One message in, at most one message out. Notifications get no reply.</summary>
    public async Task<string?> HandleAsync(string json)
    {
        JsonDocument doc;
        // The id cannot be read from unparseable text, so the error goes out with a null id.
        try { doc = JsonDocument.Parse(json); }
        catch (JsonException) { return Error(null, -32700, "Parse error"); }

        // The document is disposed when this block ends, so id and params are cloned to keep them
        // valid independently of it.
        using (doc)
        {
            var root = doc.RootElement;
            // A JSON array, string or number is rejected here with a null id. For example, a batch
            // like [{...},{...}] gets a single Invalid request error.
            if (root.ValueKind != JsonValueKind.Object) return Error(null, -32600, "Invalid request");

            // A message whose id is explicitly null counts as a notification just like one with no
            // id, so {"id":null,"method":"ping"} gets no reply.
            var isRequest = root.TryGetProperty("id", out var idEl) && idEl.ValueKind != JsonValueKind.Null;
            var id = isRequest ? (object?)idEl.Clone() : null;
            // A missing or non-string method becomes "", which a request then reports as Method
            // not found.
            var method = root.TryGetProperty("method", out var m) && m.ValueKind == JsonValueKind.String
                ? m.GetString() ?? "" : "";
            // Without params this is a default element whose ValueKind is Undefined, so Initialize
            // and CallAsync check for an object before reading it.
            var @params = root.TryGetProperty("params", out var p) ? p.Clone() : default;

            if (!isRequest)
            {
                // Notifications (initialized, cancelled) need no answer. Logged in case one asked.
                _log?.Invoke("notification " + method);
                return null;
            }

            try
            {
                object result = method switch
                {
                    "initialize" => Initialize(@params),
                    "ping" => new { },
                    "tools/list" => new { tools = Tools() },
                    "tools/call" => await CallAsync(@params).ConfigureAwait(false),
                    _ => throw new McpError(-32601, "Method not found: " + method),
                };
                // The cloned id is written back unchanged, so a client that sent "id":7 or
                // "id":"a1" gets the same value and type back.
                return JsonSerializer.Serialize(new { jsonrpc = "2.0", id, result }, MailService.Json);
            }
            catch (McpError e) { return Error(id, e.Code, e.Message); }
            catch (Exception e) { _log?.Invoke($"{method}: {e}"); return Error(id, -32603, e.Message); }
        }
    }

    object Initialize(JsonElement @params)
    {
        // Answer with the client's version when this server knows it, otherwise our own -
        // the spec's rule for a client ahead of the server.
        var asked = @params.ValueKind == JsonValueKind.Object
            && @params.TryGetProperty("protocolVersion", out var v) ? v.GetString() : null;
        // For example, a client asking for "2024-11-05" gets that version back, while one asking
        // for an unlisted version receives ProtocolVersion and decides for itself whether to
        // continue.
        var version = asked is not null && KnownVersions.Contains(asked) ? asked : ProtocolVersion;

        // The capabilities object declares only tools, and listChanged false tells the client the
        // tool list stays fixed for the session.
        return new
        {
            protocolVersion = version,
            capabilities = new { tools = new { listChanged = false } },
            serverInfo = new { name = "allmailfound", title = "AllMailFound", version = _service.Version },
            instructions = Instructions,
        };
    }

    /// <summary>
    /// These schemas are only advertised to clients; CallAsync reads the arguments leniently and
    /// itself applies only the cap of 100 on take.
    /// </summary>
    static object[] Tools() =>
        new object[]
        {
            new
            {
                // The property names in the schemas below must match the names CallAsync reads,
                // such as from_date and hide_duplicates. @enum escapes the C# keyword and is
                // written as enum.
                name = "search_mail",
                title = "Search mail",
                description =
                    "Search the user's Outlook mail index on this PC. Query syntax: free text, \"exact phrase\", " +
                    "from:, to:, cc:, subject:, body:, folder:, att:, inside:, has:attachment, " +
                    "kind:appointment|contact|task|note, date:2024-03, after:2024-01-01, before:yesterday, " +
                    "date:week, thread:KEY, is:sent, is:received, -term, OR, * wildcards. Returns ids for get_message and open_in_outlook.",
                inputSchema = new
                {
                    type = "object",
                    properties = new Dictionary<string, object>
                    {
                        ["query"] = new { type = "string", description = "The search, in AllMailFound syntax" },
                        ["take"] = new { type = "integer", minimum = 1, maximum = 100, description = "How many results (default 20)" },
                        ["skip"] = new { type = "integer", minimum = 0, description = "Results to skip, for paging" },
                        ["sort"] = new { type = "string", @enum = new[] { "newest", "oldest", "relevance" } },
                        ["from_date"] = new { type = "string", description = "yyyy-MM-dd, inclusive" },
                        ["to_date"] = new { type = "string", description = "yyyy-MM-dd, inclusive" },
                        ["account"] = new { type = "string", description = "Mailbox name (or part of it) or key from list_accounts" },
                        ["kinds"] = new { type = "array", items = new { type = "string", @enum = new[] { "mail", "appointment", "contact", "task", "note" } } },
                        ["direction"] = new { type = "string", @enum = new[] { "both", "sent", "received" } },
                        ["hide_duplicates"] = new { type = "boolean", description = "Collapse copies of the same message (default true)" },
                    },
                    required = new[] { "query" },
                },
            },
            new
            {
                name = "get_message",
                title = "Read a message",
                description = "The full text of one message (body and the text of indexed attachments) by the id a search returned.",
                inputSchema = new
                {
                    type = "object",
                    properties = new Dictionary<string, object>
                    {
                        ["id"] = new { type = "string" },
                        ["max_chars"] = new { type = "integer", minimum = 200, description = "Truncate the body to this many characters (default 20000)" },
                    },
                    required = new[] { "id" },
                },
            },
            new
            {
                name = "open_in_outlook",
                title = "Open in Outlook",
                description = "Shows the message in Outlook on the user's screen (starts Outlook if needed). Use only when the user asked to see it.",
                inputSchema = new
                {
                    type = "object",
                    properties = new Dictionary<string, object> { ["id"] = new { type = "string" } },
                    required = new[] { "id" },
                },
            },
            new
            {
                name = "list_accounts",
                title = "List mailboxes",
                description = "The mailboxes (Outlook data files) in the index with their item counts.",
                inputSchema = new { type = "object", properties = new Dictionary<string, object>() },
            },
        };

    /// <summary>
    /// A missing tool name, an unknown tool or a missing required argument throws McpError and
    /// becomes a JSON-RPC error. A tool that runs but fails, such as an id that finds no message,
    /// still returns a normal result with isError set so the assistant can read the reason.
    /// </summary>
    async Task<object> CallAsync(JsonElement @params)
    {
        if (@params.ValueKind != JsonValueKind.Object || !@params.TryGetProperty("name", out var n)
            || n.ValueKind != JsonValueKind.String)
            throw new McpError(-32602, "tools/call needs a tool name");
        var tool = n.GetString() ?? "";
        // Missing or non-object arguments become a default element, and the helpers then return
        // their fallbacks for every field.
        var args = @params.TryGetProperty("arguments", out var a) && a.ValueKind == JsonValueKind.Object
            ? a : default;

        switch (tool)
        {
            case "search_mail":
            {
                var query = Str(args, "query");
                if (string.IsNullOrWhiteSpace(query)) throw new McpError(-32602, "search_mail needs a query");
                // Take is capped at 100, so take 500 becomes 100, and take "50" passed as a string
                // falls back to 20 because Int only accepts JSON numbers.
                var result = _service.Search(new SearchQuery(
                    Query: query,
                    Take: Math.Min(Int(args, "take", 20), 100),
                    Skip: Int(args, "skip", 0),
                    Sort: Str(args, "sort"),
                    FromDate: Str(args, "from_date"),
                    ToDate: Str(args, "to_date"),
                    Account: Str(args, "account"),
                    Kinds: StrArray(args, "kinds"),
                    Direction: Str(args, "direction"),
                    HideDuplicates: Bool(args, "hide_duplicates", true)));
                // The search result is serialized to JSON and placed inside a text item, so the
                // client receives JSON as a string.
                return Text(JsonSerializer.Serialize(result, MailService.Json));
            }
            case "get_message":
            {
                var id = Str(args, "id");
                if (string.IsNullOrWhiteSpace(id)) throw new McpError(-32602, "get_message needs an id");
                // max_chars is passed on without clamping here, so the schema's minimum of 200 is
                // not enforced in this method.
                var message = _service.Get(id, Int(args, "max_chars", 20000));
                return message is null
                    ? Text("No message with id " + id + ".", isError: true)
                    : Text(JsonSerializer.Serialize(message, MailService.Json));
            }
            case "open_in_outlook":
            {
                var id = Str(args, "id");
                if (string.IsNullOrWhiteSpace(id)) throw new McpError(-32602, "open_in_outlook needs an id");
                // OpenAsync yields null on success and otherwise a failure message, which is
                // returned as error text.
                var failure = await _service.OpenAsync(id).ConfigureAwait(false);
                return failure is null ? Text("Opened in Outlook.") : Text(failure, isError: true);
            }
            case "list_accounts":
                return Text(JsonSerializer.Serialize(_service.Accounts(), MailService.Json));
            default:
                throw new McpError(-32602, "Unknown tool: " + tool);
        }
    }

    /// <summary>
    /// Builds a tool result with exactly one text content item; isError is always written, as false
    /// when not set.
    /// </summary>
    static object Text(string text, bool isError = false) =>
        new { content = new object[] { new { type = "text", text } }, isError };

    static string? Str(JsonElement args, string name) =>
        args.ValueKind == JsonValueKind.Object && args.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String
            ? v.GetString() : null;

    /// <summary>
    /// Values that are not 32-bit integers, such as 2.5 or 3e10, fail TryGetInt32 and give the
    /// fallback.
    /// </summary>
    static int Int(JsonElement args, string name, int fallback) =>
        args.ValueKind == JsonValueKind.Object && args.TryGetProperty(name, out var v)
        && v.ValueKind == JsonValueKind.Number && v.TryGetInt32(out var n) ? n : fallback;

    /// <summary>
    /// Only real JSON booleans count, so the string "true" gives the fallback.
    /// </summary>
    static bool Bool(JsonElement args, string name, bool fallback) =>
        args.ValueKind == JsonValueKind.Object && args.TryGetProperty(name, out var v)
        && (v.ValueKind == JsonValueKind.True || v.ValueKind == JsonValueKind.False)
            ? v.GetBoolean() : fallback;

    /// <summary>
    /// Returns null when the property is absent or not an array, which is distinct from an empty
    /// array, which gives an empty list. Entries that are not strings are dropped, so ["mail", 3,
    /// "task"] gives ["mail", "task"].
    /// </summary>
    static IReadOnlyList<string>? StrArray(JsonElement args, string name)
    {
        if (args.ValueKind != JsonValueKind.Object || !args.TryGetProperty(name, out var v) || v.ValueKind != JsonValueKind.Array)
            return null;
        return v.EnumerateArray().Where(e => e.ValueKind == JsonValueKind.String).Select(e => e.GetString() ?? "").ToArray();
    }

    static string Error(object? id, int code, string message) =>
        JsonSerializer.Serialize(new { jsonrpc = "2.0", id, error = new { code, message } }, MailService.Json);

    /// <summary>
    /// Exists only to carry a JSON-RPC error code from the dispatch code to the catch in
    /// HandleAsync, which turns it into an error reply.
    /// </summary>
    sealed class McpError(int code, string message) : Exception(message)
    {
        public int Code { get; } = code;
    }
}
