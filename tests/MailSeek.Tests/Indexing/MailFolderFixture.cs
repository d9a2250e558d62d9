using MailSeek.Core.Indexing;
using MailSeek.Core.Search;
using MailSeek.Core.Sources;
using MailSeek.Core.Stores;
using MailSeek.Core.Text;
using MailSeek.Tests.Text;

namespace MailSeek.Tests.Indexing;

/// <summary>A Thunderbird-style mail folder: an mbox Inbox of three messages (one without a
/// Message-ID), an Inbox.sbd\Work mbox holding a copy of one of them, a Sent folder of .eml files,
/// a .msg at the top and one .msg that cannot be read.</summary>
public static class MailFolder
{
    public static string Eml(string subject, string body, string from = "Anna Berg <anna@example.com>",
        string to = "Bob Jones <bob@example.com>", string date = "Tue, 05 Mar 2024 10:00:00 +0000", string? id = null,
        string? attachment = null)
    {
        var head = $"From: {from}\nTo: {to}\nSubject: {subject}\nDate: {date}\n" + (id is null ? "" : $"Message-ID: <{id}>\n") + "MIME-Version: 1.0\n";
        if (attachment is null) return head + $"Content-Type: text/plain; charset=utf-8\n\n{body}\n";
        return head + "Content-Type: multipart/mixed; boundary=\"b1\"\n\n--b1\nContent-Type: text/plain; charset=utf-8\n\n"
            + body + "\n--b1\nContent-Type: text/plain; name=\"report.txt\"\nContent-Disposition: attachment; filename=\"report.txt\"\n\n"
            + attachment + "\n--b1--\n";
    }

    static string Mbox(params string[] messages)
        => string.Concat(messages.Select(m => "From - Tue Mar 05 10:00:00 2024\n" + m + "\n"));

    public static string Create()
    {
        var root = TestEnv.TempDir("mail");
        var budget = Eml("Budget meeting", "Please review the quarterly budget before we meet.", id: "budget@example.com",
            attachment: "Revenue forecast for the northern region");
        File.WriteAllText(Path.Combine(root, "Inbox"), Mbox(
            budget,
            Eml("Holiday plans", "Shall we go to the beach in July?", from: "Carl <carl@example.org>", date: "Sat, 01 Jul 2023 09:00:00 +0000"),
            Eml("Re: Budget meeting", "The numbers look fine to me.", from: "Bob Jones <bob@example.com>", to: "anna@example.com",
                date: "Wed, 06 Mar 2024 08:00:00 +0000", id: "re-budget@example.com")));
        Directory.CreateDirectory(Path.Combine(root, "Inbox.sbd"));
        File.WriteAllText(Path.Combine(root, "Inbox.sbd", "Work.mbox"), Mbox(
            Eml("Project kickoff", "Kickoff for the lighthouse project is on Monday.", date: "Mon, 15 Jan 2024 12:00:00 +0000", id: "kick@example.com"),
            budget));
        Directory.CreateDirectory(Path.Combine(root, "Sent"));
        File.WriteAllText(Path.Combine(root, "Sent", "reply.eml"), Eml("Travel receipts", "Receipts for the conference trip attached.",
            from: "Me <me@example.com>", to: "Dana <dana@example.net>", date: "Fri, 01 Dec 2023 16:00:00 +0000", id: "travel@example.com"));
        File.WriteAllBytes(Path.Combine(root, "notes.msg"), MsgBuilder.Build(new()
        {
            [0x0037] = "Minutes of the board", [0x0042] = "Erik", [0x5D01] = "erik@example.com",
            [0x1000] = "The board approved the lighthouse budget.", [0x0039] = new DateTime(2024, 2, 1, 9, 0, 0, DateTimeKind.Utc),
        }));
        File.WriteAllBytes(Path.Combine(root, "broken.msg"), "not a compound file at all"u8.ToArray());
        return root;
    }

    public static CrawlResult Crawl(string folder, SearchIndex index, bool attachmentText = false)
        => new MailboxFolderSource(folder).Crawl(index,
            new CrawlOptions { Attachments = attachmentText ? AttachmentIndexOptions.From(new() { IndexAttachmentContent = true }) : AttachmentIndexOptions.Off },
            null, CancellationToken.None, "Test mail");
}

/// <summary>The folder above crawled once into an index, with attachment text on.</summary>
public sealed class CrawledIndex : IDisposable
{
    public string Folder { get; } = MailFolder.Create();
    public SearchIndex Index { get; }
    public CrawlResult First { get; }

    public CrawledIndex()
    {
        TestEnv.NewHome();
        Index = new SearchIndex(TestEnv.TempDir("index"));
        First = MailFolder.Crawl(Folder, Index, attachmentText: true);
    }

    public SearchResponse Search(string query, SortMode sort = SortMode.Newest, bool hideDuplicates = true, int skip = 0, int take = 50)
        => Index.Search(new SearchRequest { Query = query, Sort = sort, HideDuplicates = hideDuplicates, Skip = skip, Take = take, OwnAddresses = ["me@example.com"] });

    public void Dispose() => Index.Dispose();
}
