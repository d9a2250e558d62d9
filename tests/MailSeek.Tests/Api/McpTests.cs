/*
 * Sets up one synced home shared by every test in the class and drives `mseek mcp` the way a
 * client would. `SyncedHome` builds a temporary home whose settings list a test mail folder and a
 * JSON store description saved as archive.pst, then runs `mseek sync` once. Each `Send` starts one
 * `mseek mcp` run, writes the request lines to its stdin and parses each stdout line as one reply.
 * The tests read the replies by position, so they rely on replies coming back in request order.
 */
using System.Text.Json;
using MailSeek.Tests.Indexing;

namespace MailSeek.Tests.Api;

/// <summary>A home whose settings list the test mail folder and a stand-in Outlook data file,
/// synced once by the program.</summary>
public sealed class SyncedHome
{
    public string Home { get; } = TestEnv.TempDir("home");

    public SyncedHome()
    {
        var folder = MailFolder.Create();
        var pst = Path.Combine(TestEnv.TempDir("pst"), "archive.pst");
        // The data file holds one dateless Inbox message whose body contains "budget", so budget
        // searches also find it; `list_accounts` later reports it as the account "archive" with
        // one message.
        File.WriteAllText(pst, """{"root":{"folders":[{"name":"Inbox","messages":[{"properties":{"PidTagSubject":"From the data file","PidTagBody":"stand-in budget"}}]}]}}""");
        var dir = Path.Combine(Home, ".local", "share", "MailSeek");
        Directory.CreateDirectory(dir);
        // In this `$$` raw string only doubled braces interpolate, so the single braces stay
        // literal JSON. `IndexAttachmentContent` is on, and `get_message`'s `attachmentText` is
        // checked below.
        File.WriteAllText(Path.Combine(dir, "settings.json"), $$"""
            {"IndexAttachmentContent":true,"OwnAddresses":["me@example.com"],
             "Stores":[{"Path":"{{folder}}","Kind":"mailbox"},{"Path":"{{pst}}","Kind":"pst"}]}
            """);
        // Every test searches this index, so the fixture fails at once if the sync does not exit
        // with 0.
        Assert.Equal(0, TestEnv.Mseek(Home, null, "sync").Code);
    }
}

public class McpTests(SyncedHome synced) : IClassFixture<SyncedHome>
{
    /// <summary>Sends the lines to mseek mcp; every line of its stdout is one JSON reply.</summary>
    List<JsonElement> Send(params string[] lines)
    {
        // All lines go to a single `mcp` run, joined by newlines and ended with one so that the
        // last request is terminated too.
        var run = TestEnv.Mseek(synced.Home, string.Join('\n', lines) + "\n", "mcp");
        Assert.Equal(0, run.Code);
        // `RemoveEmptyEntries` drops the empty piece after the final newline; a line that is not
        // JSON makes `JsonDocument.Parse` throw and fails the test.
        return run.Out.Split('\n', StringSplitOptions.RemoveEmptyEntries).Select(l => JsonDocument.Parse(l).RootElement).ToList();
    }

    /// <summary>
    /// With `$$$` only triple braces interpolate, so the JSON's own single and double braces stay
    /// literal. `arguments` goes in as raw JSON text: `Call(4, "list_accounts", "{}")` ends in
    /// `"arguments":{}}}`.
    /// </summary>
    static string Call(int id, string tool, string arguments)
        => $$$"""{"jsonrpc":"2.0","id":{{{id}}},"method":"tools/call","params":{"name":"{{{tool}}}","arguments":{{{arguments}}}}}""";

    /// <summary>The JSON a tool answered with, and whether it is an error.</summary>
    static (JsonElement Json, bool IsError, string Text) Result(JsonElement reply)
    {
        var result = reply.GetProperty("result");
        var text = result.GetProperty("content")[0].GetProperty("text").GetString()!;
        var isError = result.GetProperty("isError").GetBoolean();
        // On a tool error `Json` is the default element, so callers must test `IsError` before
        // reading it; `Text` then holds the error message.
        return (isError ? default : JsonDocument.Parse(text).RootElement, isError, text);
    }

    static string[] Subjects(JsonElement reply)
        => Result(reply).Json.GetProperty("hits").EnumerateArray().Select(h => h.GetProperty("subject").GetString()!).ToArray();

    [Fact]
    public void ProtocolMessagesAreAnswered()
    {
        // Six lines draw five replies: the notification gets none. The second `initialize` asks
        // for an unknown version, is answered with "2025-06-18" and gets its string id echoed.
        // "not json" gets -32700 with a null id, and `resources/list` gets -32601.
        var replies = Send(
            """{"jsonrpc":"2.0","id":1,"method":"initialize","params":{"protocolVersion":"2025-03-26"}}""",
            """{"jsonrpc":"2.0","method":"notifications/initialized"}""",
            """{"jsonrpc":"2.0","id":"two","method":"initialize","params":{"protocolVersion":"2031-01-01"}}""",
            """{"jsonrpc":"2.0","id":3,"method":"tools/list"}""",
            "not json",
            """{"jsonrpc":"2.0","id":4,"method":"resources/list"}""");
        Assert.Equal(5, replies.Count);
        Assert.Equal("2025-03-26", replies[0].GetProperty("result").GetProperty("protocolVersion").GetString());
        Assert.Equal(("two", "2025-06-18"), (replies[1].GetProperty("id").GetString(), replies[1].GetProperty("result").GetProperty("protocolVersion").GetString()));
        Assert.Equal(["search_mail", "get_message", "open_in_outlook", "list_accounts"],
            replies[2].GetProperty("result").GetProperty("tools").EnumerateArray().Select(t => t.GetProperty("name").GetString()));
        Assert.Equal((JsonValueKind.Null, -32700), (replies[3].GetProperty("id").ValueKind, replies[3].GetProperty("error").GetProperty("code").GetInt32()));
        Assert.Equal(-32601, replies[4].GetProperty("error").GetProperty("code").GetInt32());
    }

    [Fact]
    public void SearchMailHonoursItsArguments()
    {
        // One run asks ten searches, one per argument. "ARCH" must give the same hits as
        // "archive", an unknown account gives a note instead of an error, and a call without a
        // query (r[9]) fails as a JSON-RPC error with -32602, not as a tool result.
        var r = Send(
            Call(1, "search_mail", """{"query":"from:anna"}"""),
            Call(2, "search_mail", """{"query":"budget","from_date":"2024-03-05","to_date":"2024-03-05"}"""),
            Call(3, "search_mail", """{"query":"budget","account":"archive"}"""),
            Call(4, "search_mail", """{"query":"budget","account":"ARCH"}"""),
            Call(5, "search_mail", """{"query":"budget","account":"nosuch"}"""),
            Call(6, "search_mail", """{"query":"budget","kinds":["contact"]}"""),
            Call(7, "search_mail", """{"query":"receipts OR budget","direction":"sent"}"""),
            Call(8, "search_mail", """{"query":"budget","sort":"oldest","take":2,"skip":1}"""),
            Call(9, "search_mail", """{"query":"\"quarterly budget\"","hide_duplicates":false}"""),
            Call(10, "search_mail", """{"take":3}"""));
        Assert.Equal(["Budget meeting", "Project kickoff"], Subjects(r[0]));
        Assert.Equal(["Budget meeting"], Subjects(r[1]));
        Assert.Equal(["From the data file"], Subjects(r[2]));
        Assert.Equal(Subjects(r[2]), Subjects(r[3]));
        Assert.StartsWith("No account matches 'nosuch'", Result(r[4]).Json.GetProperty("note").GetString());
        Assert.Empty(Subjects(r[5]));
        Assert.Equal(["Travel receipts"], Subjects(r[6]));
        // The data file's message has no date, so it is the oldest.
        Assert.Equal(["Minutes of the board", "Budget meeting"], Subjects(r[7]));
        Assert.Equal(1, Result(r[7]).Json.GetProperty("skip").GetInt32());
        // With duplicates kept, the quoted phrase matches two messages with the same subject.
        Assert.Equal(["Budget meeting", "Budget meeting"], Subjects(r[8]));
        Assert.Equal(-32602, r[9].GetProperty("error").GetProperty("code").GetInt32());
    }

    [Fact]
    public void MessagesAreReadListedAndOpenedByTheirIds()
    {
        // The ids come from one run and are used in a second one, so message ids must stay the
        // same across separate `mcp` processes.
        var search = Send(Call(1, "search_mail", """{"query":"subject:budget -numbers"}"""), Call(2, "search_mail", """{"query":"subject:data"}"""));
        var id = Result(search[0]).Json.GetProperty("hits")[0].GetProperty("id").GetString();
        var pstId = Result(search[1]).Json.GetProperty("hits")[0].GetProperty("id").GetString();
        var r = Send(
            Call(1, "get_message", $$"""{"id":"{{id}}"}"""),
            Call(2, "get_message", $$"""{"id":"{{id}}","max_chars":30}"""),
            Call(3, "get_message", """{"id":"nope"}"""),
            Call(4, "list_accounts", "{}"),
            Call(5, "open_in_outlook", $$"""{"id":"{{pstId}}"}"""));
        var full = Result(r[0]).Json;
        Assert.Equal("Please review the quarterly budget before we meet.", full.GetProperty("body").GetString()!.Trim());
        Assert.Contains("Revenue forecast for the northern region", full.GetProperty("attachmentText").GetString());
        var cut = Result(r[1]).Json;
        // `max_chars` of 30 cuts the body to exactly 30 characters and sets `truncated`.
        Assert.Equal((30, true), (cut.GetProperty("body").GetString()!.Length, cut.GetProperty("truncated").GetBoolean()));
        Assert.True(Result(r[2]).IsError);
        var accounts = Result(r[3]).Json.EnumerateArray().Select(a => (a.GetProperty("name").GetString()!, a.GetProperty("messages").GetInt32())).ToList();
        Assert.Equal(2, accounts.Count);
        Assert.Contains(("archive", 1), accounts);
        // The mail folder's account has no fixed name here, only the "mail-" prefix and its seven
        // messages.
        Assert.Contains(accounts, a => a.Item2 == 7 && a.Item1.StartsWith("mail-"));
        var open = Result(r[4]);
        // `open_in_outlook` answers as a tool error carrying exactly this text.
        Assert.Equal((true, "Outlook is not available from here."), (open.IsError, open.Text));
    }
}
