/*
 * Builds Outlook data files for tests as JSON and runs the program's crawl on them. Folder, Msg,
 * To and Att make anonymous objects whose property names become the JSON keys the store reader
 * expects. WriteAt nests the given folders under a single top folder. Sample is the fixed store
 * the Outlook tests share. Crawl and Subjects drive OutlookDataFileSource and read its results
 * back from the index.
 */
using System.Text.Json;
using MailSeek.Core.Indexing;
using MailSeek.Core.Search;
using MailSeek.Core.Sources;
using MailSeek.Core.Stores;
using MailSeek.Core.Text;

namespace MailSeek.Tests.Outlook;

/// <summary>Stand-in stores (README, "stubs/XstReader") written as JSON, and the crawl the program runs on them.</summary>
public static class XstStore
{
    /// <summary>A store whose root holds "Top of Outlook data file" with <paramref name="folders"/>.</summary>
    public static string Write(params object[] folders) => WriteAt(Path.Combine(TestEnv.TempDir("pst"), "archive.pst"), folders);

    /// <summary>
    /// The JSON shape is root, then one "Top of Outlook data file" folder, then the given folders.
    /// Any existing file is overwritten, which the re-crawl tests rely on.
    /// </summary>
    public static string WriteAt(string path, params object[] folders)
    {
        File.WriteAllText(path, JsonSerializer.Serialize(new { root = new { folders = new[] { new { name = "Top of Outlook data file", folders } } } }));
        return path;
    }

    /// <summary>
    /// Subfolders are passed as trailing arguments, so a folder tree nests naturally.
    /// </summary>
    public static object Folder(string name, object[] messages, params object[] folders) => new { name, messages, folders };

    /// <summary>
    /// Missing recipients or attachments become empty arrays, so both keys are always present in
    /// the JSON.
    /// </summary>
    public static object Msg(uint nid, Dictionary<string, object> properties, object[]? recipients = null, object[]? attachments = null)
        => new { nid, properties, recipients = recipients ?? [], attachments = attachments ?? [] };

    public static object To(string name, string address, string type = "To") => new { name, address, type };

    /// <summary>
    /// Content is stored as the uppercase hex of the text's UTF-8 bytes, and hidden marks the
    /// attachment as hidden.
    /// </summary>
    public static object Att(string fileName, string text, bool hidden = false)
        => new { fileName, content = Convert.ToHexString(System.Text.Encoding.UTF8.GetBytes(text)), hidden };

    public static string Hex(string text) => Convert.ToHexString(System.Text.Encoding.UTF8.GetBytes(text));

    /// <summary>
    /// Shared by the original message and its reply, so a thread search finds both.
    /// </summary>
    public const string Conversation = "00112233445566778899AABBCCDDEEFF";

    /// <summary>MS-OXRTFCP's example, "{\rtf1\ansi\ansicpg1252\pard hello world}\r\n" compressed.</summary>
    const string SpecRtf = "2D0000002B0000004C5A4675F1C5C7A703000A007263706731323542320AF32068656C090020627705B06C647D0A800FA0";

    /// <summary>
    /// Every message gets a subject, message class IPM.Note and one fixed modification time. Later
    /// pairs overwrite these, so re-crawling an unchanged sample sees the same version values.
    /// </summary>
    static Dictionary<string, object> P(string subject, params (string Name, object Value)[] more)
    {
        var p = new Dictionary<string, object> { ["PidTagSubject"] = subject, ["PidTagMessageClass"] = "IPM.Note", ["PidTagLastModificationTime"] = "2024-05-01T10:00:00Z" };
        foreach (var (name, value) in more) p[name] = value;
        return p;
    }

    /// <summary>Inbox: plain (recipients, attachments, a conversation id), HTML and compressed-RTF
    /// messages; Inbox\Projects: a reply in the same conversation; a "Sync Issues" and a "Junk Email"
    /// message. Without <paramref name="withHtml"/> the HTML message is gone.</summary>
    public static object[] Sample(bool withHtml = true) =>
    [
        Folder("Inbox", new[]
        {
            Msg(0x24, P("Lighthouse plans", ("PidTagBody", "The lighthouse keeper retires in June."), ("PidTagSentRepresentingName", "Alice"),
                    ("PidTagSenderSmtpAddress", "alice@example.org"), ("PidTagConversationId", Conversation)),
                [To("Bob", "bob@example.org"), To("Carol", "carol@example.org", "Cc"), new { name = "Ghost", address = "ghost@example.org", generatedFromMessageProperties = true }],
                [Att("notes.txt", "Forecast for the northern region"), Att("logo.png", "hiddenword", hidden: true), Att("data.bin", "binaryword")]),
            withHtml ? Msg(0x44, P("Harbour tour", ("PidTagHtml", Hex("<p>Boats in the <b>harbour</b></p>")), ("PidTagDisplayTo", "dana@example.net"))) : null,
            Msg(0x64, P("Old letter", ("PR_RTF_COMPRESSED", SpecRtf))),
        }.OfType<object>().ToArray(),
            Folder("Projects", [Msg(0x84, P("Re: Lighthouse plans", ("PidTagBody", "Agreed, send the forecast."),
                ("PidTagSenderSmtpAddress", "bob@example.org"), ("PidTagConversationId", Conversation)))])),
        Folder("Sync Issues", [Msg(0xA4, P("Conflict", ("PidTagBody", "skippedword")))]),
        Folder("Junk Email", [Msg(0xC4, P("Spam", ("PidTagBody", "skippedword")))]),
    ];

    /// <summary>
    /// Attachment content indexing is always on. indexJunk and chunkSize default to false and 400.
    /// </summary>
    public static CrawlResult Crawl(string path, SearchIndex index, bool indexJunk = false, int chunkSize = 400)
        => new OutlookDataFileSource(path, null).Crawl(index, new CrawlOptions
        {
            Attachments = AttachmentIndexOptions.From(new() { IndexAttachmentContent = true }),
            IndexJunk = indexJunk, ChunkSize = chunkSize,
        }, null, CancellationToken.None, "Archive");

    /// <summary>
    /// HideDuplicates is off so every matching message counts, and the subjects are sorted so tests
    /// can compare whole arrays.
    /// </summary>
    public static string[] Subjects(this SearchIndex index, string query)
        => index.Search(new SearchRequest { Query = query, HideDuplicates = false }).Hits.Select(h => h.Subject).Order().ToArray();
}
