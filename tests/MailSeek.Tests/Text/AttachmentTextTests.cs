using System.Buffers.Binary;
using System.IO.Compression;
using System.Text;
using MailSeek.Core.Text;

namespace MailSeek.Tests.Text;

public class AttachmentTextTests
{
    [Theory]
    [InlineData("notes.txt", "plain words café")]
    [InlineData("page.html", "hyper text")]
    [InlineData("letter.rtf", "rich text")]
    [InlineData("mail.eml", "mail body")]
    [InlineData("fwd.msg", "msg body")]
    [InlineData("report.docx", "word text")]
    [InlineData("budget.xlsx", "Budget\ncell text\n3.5")]
    [InlineData("deck.pptx", "slide text")]
    [InlineData("old.doc", "doc text here <https://example.com/d>")]
    [InlineData("old.xls", "Budget\nsheet words")]
    [InlineData("old.ppt", "ppt words")]
    [InlineData("bundle.zip", "notes.txt\nplain words café\ndeck.pptx\nslide text")]
    public void Extract_reads_each_supported_type(string name, string expected)
    {
        Assert.True(AttachmentText.IsSupported(name));
        Assert.Contains(expected, AttachmentText.Extract(name, Sample(name), 10_000));
    }

    [Fact]
    public void Extract_keeps_to_its_limit_and_turns_unreadable_files_into_nothing()
    {
        Assert.Equal("plain word", AttachmentText.Extract("notes.txt", Sample("notes.txt"), 10));
        Assert.False(AttachmentText.IsSupported("photo.png"));
        Assert.Equal("", AttachmentText.Extract("photo.png", Sample("notes.txt"), 100));
        var junk = Enumerable.Range(0, 600).Select(i => (byte)(i * 7)).ToArray();
        foreach (var name in new[] { "x.txt", "x.docx", "x.doc", "x.msg", "x.zip", "x.rtf" })
            Assert.Equal("", AttachmentText.Extract(name, junk, 100));
        // A damaged entry costs only itself: the archive's other entries still count.
        var zip = Zip(("bad.docx", junk), ("good.txt", "fine"u8.ToArray()));
        Assert.Equal("bad.docx\ngood.txt\nfine", AttachmentText.Extract("a.zip", zip, 100));
    }

    internal static byte[] Sample(string name) => Path.GetExtension(name) switch
    {
        ".txt" => Encoding.UTF8.GetBytes("plain words café"),
        ".html" => "<html><body><p>hyper text</p></body></html>"u8.ToArray(),
        ".rtf" => "{\\rtf1\\ansi{\\fonttbl{\\f0 Arial;}}rich text\\par}"u8.ToArray(),
        ".eml" => "Subject: hi\r\nFrom: a@example.com\r\n\r\nmail body\r\n"u8.ToArray(),
        ".msg" => MsgBuilder.Build(new() { [0x0037] = "subject", [0x1000] = "msg body" }),
        ".docx" => Zip(("word/document.xml", Xml("<document><body><p><r><t>word text</t></r></p></body></document>"))),
        ".xlsx" => Zip(("xl/workbook.xml", Xml("<workbook><sheets><sheet name=\"Budget\"/><sheet name=\"Sheet2\"/></sheets></workbook>")),
            ("xl/sharedStrings.xml", Xml("<sst><si><t>cell text</t></si></sst>")),
            ("xl/worksheets/sheet1.xml", Xml("<worksheet><sheetData><row><c t=\"s\"><v>0</v></c><c><v>3.5</v></c></row></sheetData></worksheet>"))),
        ".pptx" => Zip(("ppt/slides/slide1.xml", Xml("<sld><txBody><p><r><t>slide text</t></r></p></txBody></sld>"))),
        ".doc" => WordDocument("doc text \u0013 HYPERLINK \"https://example.com/d\" \u0014here\u0015"),
        ".xls" => Workbook("Budget", "sheet words"),
        ".ppt" => PowerPoint("ppt words"),
        ".zip" => Zip(("notes.txt", Sample("notes.txt")), ("deck.pptx", Sample("deck.pptx"))),
        _ => [],
    };

    private static byte[] Xml(string s) => Encoding.UTF8.GetBytes(s);

    internal static byte[] Zip(params (string Name, byte[] Data)[] entries)
    {
        using var ms = new MemoryStream();
        using (var zip = new ZipArchive(ms, ZipArchiveMode.Create, leaveOpen: true))
            foreach (var (name, data) in entries)
                using (var s = zip.CreateEntry(name).Open()) s.Write(data);
        return ms.ToArray();
    }

    /// <summary>A .doc whose piece table (in 0Table) maps all of <paramref name="text"/> to one
    /// 8-bit piece at offset 512 of the WordDocument stream.</summary>
    private static byte[] WordDocument(string text)
    {
        var word = new byte[512 + text.Length];
        BinaryPrimitives.WriteUInt16LittleEndian(word, 0xA5EC);
        // No shorts, no longs, then 34 fc/lcb pairs from offset 38; pair 33 locates the Clx.
        BinaryPrimitives.WriteUInt16LittleEndian(word.AsSpan(36), 34);
        BinaryPrimitives.WriteUInt32LittleEndian(word.AsSpan(38 + 33 * 8 + 4), 21);
        Encoding.Latin1.GetBytes(text).CopyTo(word, 512);
        var table = new byte[21];
        table[0] = 0x02;                                                  // Pcdt
        BinaryPrimitives.WriteUInt32LittleEndian(table.AsSpan(1), 16);    // two CPs and one PCD
        BinaryPrimitives.WriteUInt32LittleEndian(table.AsSpan(9), (uint)text.Length);
        BinaryPrimitives.WriteUInt32LittleEndian(table.AsSpan(15), 0x4000_0000 | 512 * 2); // 8-bit at 512
        return MsgBuilder.Compound(("WordDocument", word), ("0Table", table));
    }

    private static byte[] Workbook(string sheet, string text)
    {
        var wb = new MemoryStream();
        void Record(ushort type, byte[] body)
        {
            wb.Write(BitConverter.GetBytes(type));
            wb.Write(BitConverter.GetBytes((ushort)body.Length));
            wb.Write(body);
        }
        Record(0x0085, [0, 0, 0, 0, 0, 0, (byte)sheet.Length, 0, .. Encoding.Latin1.GetBytes(sheet)]);
        Record(0x00FC, [1, 0, 0, 0, 1, 0, 0, 0, (byte)text.Length, 0, 0, .. Encoding.Latin1.GetBytes(text)]);
        Record(0x000A, []);
        return MsgBuilder.Compound(("Workbook", wb.ToArray()));
    }

    /// <summary>A slide container holding one UTF-16 text atom, with no Current User stream,
    /// so the reader walks the records.</summary>
    private static byte[] PowerPoint(string text)
    {
        var chars = Encoding.Unicode.GetBytes(text);
        var doc = new byte[16 + chars.Length];
        BinaryPrimitives.WriteUInt16LittleEndian(doc, 0x000F);
        BinaryPrimitives.WriteUInt16LittleEndian(doc.AsSpan(2), 0x03EE);
        BinaryPrimitives.WriteUInt32LittleEndian(doc.AsSpan(4), (uint)(8 + chars.Length));
        BinaryPrimitives.WriteUInt16LittleEndian(doc.AsSpan(10), 0x0FA0);
        BinaryPrimitives.WriteUInt32LittleEndian(doc.AsSpan(12), (uint)chars.Length);
        chars.CopyTo(doc, 16);
        return MsgBuilder.Compound(("PowerPoint Document", doc));
    }
}
