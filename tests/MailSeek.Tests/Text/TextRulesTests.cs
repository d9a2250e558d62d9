using System.Text;
using MailSeek.Core.Settings;
using MailSeek.Core.Text;

namespace MailSeek.Tests.Text;

public class TextRulesTests
{
    [Fact]
    public void Html_drops_scripts_styles_and_comments_breaks_blocks_and_decodes_entities()
    {
        var html = "<html><head><title>t</title><style>p { color: red }</style><script>var x = '<p>';</script></head>" +
                   "<body><!--[if mso]>hidden<![endif]--><p>One &amp; two&nbsp;&lt;3&gt;</p><div>Next<br>line</div>" +
                   "<table><tr><td>a</td><td>b</td></tr></table><ul><li>first</li><li>second</li></ul>" +
                   "<a href=\"https://example.com/page\">site</a> <a href='https://example.com/'>example.com</a> " +
                   "<a href=\"#top\">top</a></body></html>";
        Assert.Equal("One & two <3>\n\nNext\nline\na b\nfirst\nsecond\nsite <https://example.com/page> example.com top",
            HtmlToText.Convert(html));
    }

    [Fact]
    public void Html_bytes_follow_bom_then_meta_charset_then_the_given_encoding()
    {
        var cyrillic = CodePagesEncodingProvider.Instance.GetEncoding(1251)!;
        var declared = cyrillic.GetBytes("<meta charset=\"windows-1251\"><p>Привет</p>");
        Assert.Contains("Привет", HtmlToText.Decode(declared, Encoding.Latin1));
        Assert.Contains("Привет", HtmlToText.Decode(cyrillic.GetBytes("<p>Привет</p>"), cyrillic));
        Assert.Equal("é", HtmlToText.Decode([.. Encoding.Unicode.Preamble, .. Encoding.Unicode.GetBytes("é")], Encoding.Latin1));
        // Without any hint, bytes that are not valid UTF-8 are read as windows-1252.
        Assert.Equal("café €", HtmlToText.Decode([.. "caf"u8, 0xE9, 0x20, 0x80], null));
    }

    [Theory]
    [InlineData(@"{\rtf1\ansi\ansicpg1252{\fonttbl{\f0 Arial;}}{\colortbl;\red0\green0\blue0;}{\*\generator W;}" +
                @"{\pict\pngblip 89504e47}Caf\'e9\par next\tab line}", null, "Café\nnext line")]
    [InlineData(@"{\rtf1\ansi\'e9}", "windows-1251", "й")]
    [InlineData(@"{\rtf1\ansi\uc1\u8364?\u-4064? \{x\}}", null, "€\uF020 {x}")]
    [InlineData(@"{\rtf1\ansi{\field{\*\fldinst HYPERLINK ""u""}{\fldrslt shown}}}", null, "shown")]
    [InlineData(@"{\rtf1\ansi\fromhtml1{\*\htmltag64 <p>}{\htmlrtf \par plain only\htmlrtf0}Tom &amp; Jerry" +
                @"{\*\htmltag72 </p>}{\*\htmltag <script>}x(){\*\htmltag </script>}}", null, "Tom & Jerry")]
    public void Rtf_reads_escapes_and_skips_groups_that_hold_no_text(string rtf, string? codePage, string expected)
    {
        var encoding = codePage is null ? null : CodePagesEncodingProvider.Instance.GetEncoding(codePage);
        Assert.Equal(expected, RtfToText.Convert(rtf, encoding));
    }

    [Theory]
    [InlineData("Re: Fwd: Budget  plan", "budget plan")]
    [InlineData("AW: WG: RE[2]: budget plan", "Budget Plan")]
    [InlineData("Fwd:Budget plan", "BUDGET PLAN")]
    public void Thread_key_ignores_reply_prefixes_case_and_spacing(string subject, string same)
    {
        Assert.Equal(ThreadKey.FromSubject(same), ThreadKey.FromSubject(subject));
        Assert.NotEqual(ThreadKey.FromSubject("budget"), ThreadKey.FromSubject(subject));
        Assert.DoesNotContain(' ', ThreadKey.FromSubject(subject));
    }

    [Fact]
    public void Thread_key_takes_the_conversation_id_then_the_index_guid_then_the_subject()
    {
        byte[] guid = [.. Enumerable.Range(1, 16).Select(i => (byte)i)];
        byte[] index = [0x01, 9, 9, 9, 9, 9, .. guid, 7, 7, 7, 7, 7];
        var id = new byte[] { 0xAB, 0xCD };
        Assert.Equal("ABCD", ThreadKey.For(id, index, "subject"));
        // The index's GUID gives the same key as the id Outlook derives from it.
        Assert.Equal(ThreadKey.For(guid, null, null), ThreadKey.For(null, index, "subject"));
        Assert.Equal(ThreadKey.FromSubject("subject"), ThreadKey.For(null, index[..21], "Re: subject"));
        Assert.Equal("", ThreadKey.For(null, null, null));
        Assert.Equal(guid, ThreadKey.FromHex(ThreadKey.For(guid, null, null)));
    }

    [Fact]
    public void Attachment_options_follow_the_setting_and_off_accepts_nothing()
    {
        var on = AttachmentIndexOptions.From(new AppSettings { IndexAttachmentContent = true });
        Assert.True(on.Enabled);
        Assert.True(on.Accepts("a.docx", 1000));
        Assert.False(on.Accepts("a.png", 1000));
        Assert.False(on.Accepts("a.docx", on.MaxBytesPerAttachment + 1));
        var off = AttachmentIndexOptions.From(new AppSettings());
        Assert.False(off.Enabled || off.Accepts("a.txt", 1) || AttachmentIndexOptions.Off.Accepts("a.txt", 1));
        Assert.Equal(AttachmentIndexOptions.Off.Stamp, off.Stamp);
        Assert.NotEqual(off.Stamp, on.Stamp);
    }
}
