using System.Text;
using MailSeek.Core.Sources.Msg;

namespace MailSeek.Tests.Text;

public class MsgFileTests
{
    [Fact]
    public void Parse_reads_headers_recipients_body_attachments_and_read_flag()
    {
        var sent = new DateTime(2024, 3, 5, 10, 0, 0, DateTimeKind.Utc);
        var data = MsgBuilder.Build(
            new()
            {
                [0x0037] = "Quarterly numbers", [0x0042] = "Ann Sender", [0x5D01] = "ann@example.com",
                [0x1000] = "Plain body text", [0x0039] = sent, [0x0E07] = 0, [0x001A] = "IPM.Note",
            },
            recipients:
            [
                new() { [0x3001] = "Tom", [0x39FE] = "tom@example.com", [0x0C15] = 1 },
                new() { [0x3001] = "cc@example.com", [0x0C15] = 2 },
                new() { [0x3001] = "Bea", [0x39FE] = "bea@example.com", [0x0C15] = 3 },
            ],
            attachments:
            [
                new() { [0x3707] = "report.txt", [0x3701] = "attached words"u8.ToArray() },
                new() { [0x3707] = "logo.png", [0x3701] = new byte[] { 1, 2, 3 }, [0x7FFE] = true },
                new() { [0x3001] = "Forwarded", [0x3701] = new Dictionary<ushort, object> { [0x0037] = "inner" } },
            ]);

        var m = MsgFile.Parse(data);

        Assert.Equal("Quarterly numbers", m.Subject);
        Assert.Equal(("Ann Sender", "ann@example.com"), (m.FromName, m.FromAddress));
        Assert.Equal("Plain body text", m.Body);
        Assert.Equal(sent, m.Date?.ToUniversalTime());
        Assert.False(m.IsRead);
        Assert.Equal(new[] { "tom@example.com" }, m.To.Select(r => r.Address));
        // A name that is an address becomes the address, and the name is then dropped.
        Assert.Equal(new[] { new MsgRecipient("", "cc@example.com", 2) }, m.Cc);
        Assert.Equal(new[] { "Bea" }, m.Bcc.Select(r => r.Name));
        Assert.Equal(3, m.Attachments.Count);
        Assert.Equal(("report.txt", 14L, false), (m.Attachments[0].Name, m.Attachments[0].Size, m.Attachments[0].Hidden));
        Assert.True(m.Attachments[1].Hidden);
        // An embedded message is known by its storage even without the attach method.
        Assert.Equal(("Forwarded.msg", true, null), (m.Attachments[2].Name, m.Attachments[2].IsEmbeddedMessage, m.Attachments[2].Data));
    }

    /// <summary>MS-OXRTFCP's own example: "{\rtf1\ansi\ansicpg1252\pard hello world}\r\n" compressed.</summary>
    private static readonly byte[] SpecSample = Convert.FromHexString(
        "2D0000002B0000004C5A4675F1C5C7A703000A0072637067313235423" +
        "20AF32068656C0900206277" + "05B06C647D0A800FA0");

    public static TheoryData<string, byte[]> RtfBodies()
    {
        var mela = "{\\rtf1\\ansi uncompressed \\'e9t\\'e9}"u8.ToArray();
        var header = new byte[16];
        BitConverter.TryWriteBytes(header.AsSpan(0), mela.Length + 12);
        BitConverter.TryWriteBytes(header.AsSpan(4), mela.Length);
        "MELA"u8.CopyTo(header.AsSpan(8));
        var badCrc = (byte[])SpecSample.Clone();
        badCrc[12] ^= 0xFF;
        return new()
        {
            { "uncompressed été", [.. header, .. mela] },
            { "hello world", SpecSample },
            // A compressed body failing its CRC is refused, and the HTML body stands in.
            { "from html", badCrc },
        };
    }

    [Theory, MemberData(nameof(RtfBodies))]
    public void Parse_takes_the_rtf_body_when_there_is_no_plain_one(string expected, byte[] rtf)
    {
        var m = MsgFile.Parse(MsgBuilder.Build(new()
        {
            [0x1009] = rtf, [0x1013] = Encoding.UTF8.GetBytes("<html><body><p>from html</p></body></html>"),
        }));
        Assert.Equal(expected, m.Body);
        Assert.Contains("<p>from html</p>", m.Html);
    }
}
