using System.Globalization;
using System.IO.Compression;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using MailSeek.Core.Sources;
using MailSeek.Core.Sources.Msg;
using MimeKit;

namespace MailSeek.Core.Text;

/// <summary>
/// The searchable text of an attachment, chosen by its file name: plain text, HTML, RTF, mail
/// (.eml, .msg), binary Office (.doc, .xls, .ppt), Office Open XML (.docx, .xlsx, .pptx) and zip
/// archives, whose entries (and the attachments of attached mail) are read in turn.
/// </summary>
public static class AttachmentText
{
    /// <summary>
    /// A Word HYPERLINK field instruction; group <c>u</c> is the address. A local link
    /// (<c>HYPERLINK \l "bookmark"</c>) has no address and does not match.
    /// </summary>
    public static readonly Regex FieldHyperlink = new(
        @"\bHYPERLINK\s+(?:\\[A-Za-z]\s+(?:""[^""]*""\s+)?)*(?:""(?<u>[^""]+)""|(?<u>[^\s""\\]+))",
        RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>Attached mail and archives inside attached mail and archives are followed this deep.</summary>
    private const int MaxDepth = 3;

    /// <summary>Archive entries larger than this (uncompressed) are named but not read.</summary>
    private const long MaxEntryBytes = 30L * 1024 * 1024;

    private enum Kind { None, Plain, Html, Rtf, Eml, Msg, Doc, Xls, Ppt, Docx, Xlsx, Pptx, Zip }

    private static Kind KindOf(string? name) => Path.GetExtension(name ?? "").ToLowerInvariant() switch
    {
        ".txt" or ".text" or ".csv" or ".tsv" or ".log" or ".md" or ".json" or ".xml" or ".ics" or ".vcf" => Kind.Plain,
        ".htm" or ".html" => Kind.Html,
        ".rtf" => Kind.Rtf,
        ".eml" => Kind.Eml,
        ".msg" => Kind.Msg,
        ".doc" => Kind.Doc,
        ".xls" => Kind.Xls,
        ".ppt" or ".pps" => Kind.Ppt,
        ".docx" or ".docm" => Kind.Docx,
        ".xlsx" or ".xlsm" => Kind.Xlsx,
        ".pptx" or ".pptm" or ".ppsx" => Kind.Pptx,
        ".zip" => Kind.Zip,
        _ => Kind.None,
    };

    /// <summary>True when the file type is one text can be read from.</summary>
    public static bool IsSupported(string name) => KindOf(name) != Kind.None;

    /// <summary>
    /// At most <paramref name="maxChars"/> characters of text; "" for an unsupported type, and
    /// for a file that cannot be read (damaged, encrypted, not what its name says): one bad
    /// attachment never costs its message anything.
    /// </summary>
    public static string Extract(string name, byte[] data, int maxChars) => Extract(name, data, maxChars, 0);

    private static string Extract(string name, byte[] data, int maxChars, int depth)
    {
        if (maxChars <= 0 || data is not { Length: > 0 } || depth > MaxDepth) return "";
        try
        {
            string text = KindOf(name) switch
            {
                Kind.Plain => PlainText(data),
                Kind.Html => HtmlToText.Convert(HtmlToText.Decode(data, null)),
                Kind.Rtf => Rtf(data),
                Kind.Eml => Eml(data, maxChars, depth),
                Kind.Msg => Msg(data, maxChars, depth),
                Kind.Doc => LegacyOffice.Doc(data, maxChars),
                Kind.Xls => LegacyOffice.Xls(data, maxChars),
                Kind.Ppt => LegacyOffice.Ppt(data, maxChars),
                Kind.Docx => Docx(data, maxChars),
                Kind.Xlsx => Xlsx(data, maxChars),
                Kind.Pptx => Pptx(data, maxChars),
                Kind.Zip => Zip(data, maxChars, depth),
                _ => "",
            };
            return text.Length > maxChars ? text[..maxChars] : text;
        }
        catch (Exception)
        {
            return "";
        }
    }

    /// <summary>BOM, else UTF-8 when valid, else windows-1252. Bytes that decode to control
    /// characters are a binary file, whatever its name says.</summary>
    private static string PlainText(byte[] data)
    {
        var text = HtmlToText.DecodeUnlabelled(data);
        int control = text.Count(c => char.IsControl(c) && c is not ('\t' or '\r' or '\n' or '\f'));
        return control > text.Length / 100 ? "" : TextUtil.NormalizeWhitespace(text);
    }

    private static string Rtf(byte[] data)
    {
        // RTF is 7-bit text; Latin-1 keeps each byte as one char for the \'xx escapes.
        var rtf = Encoding.Latin1.GetString(data);
        return rtf.StartsWith("{\\rtf", StringComparison.Ordinal) ? RtfToText.Convert(rtf, null) : "";
    }

    private static string Eml(byte[] data, int maxChars, int depth)
    {
        using var ms = new MemoryStream(data, writable: false);
        var m = MimeMessage.Load(ms);
        var sb = new StringBuilder();
        AppendLine(sb, m.Subject);
        AppendLine(sb, m.From.ToString());
        AppendLine(sb, m.To.ToString());
        AppendLine(sb, m.Cc.ToString());
        AppendLine(sb, TextUtil.NormalizeWhitespace(MimeDocumentMapper.PreviewBody(m)));
        foreach (var part in m.Attachments)
        {
            if (sb.Length >= maxChars) break;
            using var content = new MemoryStream();
            if (part is MimePart { Content: { } mime }) mime.DecodeTo(content);
            else if (part is MessagePart { Message: { } inner }) inner.WriteTo(content);
            else continue;
            AppendNested(sb, MimeDocumentMapper.NameOf(part), content.ToArray(), maxChars, depth);
        }
        return sb.ToString().Trim();
    }

    private static string Msg(byte[] data, int maxChars, int depth)
    {
        var m = MsgFile.Parse(data);
        var sb = new StringBuilder();
        AppendLine(sb, m.Subject);
        AppendLine(sb, Person(m.FromName, m.FromAddress));
        AppendLine(sb, string.Join("; ", m.Recipients.Select(r => Person(r.Name, r.Address))));
        AppendLine(sb, TextUtil.NormalizeWhitespace(m.Body));
        foreach (var a in m.Attachments)
        {
            if (sb.Length >= maxChars) break;
            if (a.Data is { } bytes) AppendNested(sb, a.Name, bytes, maxChars, depth);
        }
        return sb.ToString().Trim();
    }

    private static string Person(string name, string address) =>
        name.Length == 0 ? address : address.Length == 0 ? name : $"{name} <{address}>";

    private static void AppendLine(StringBuilder sb, string? line)
    {
        if (!string.IsNullOrWhiteSpace(line)) sb.Append(line.Trim()).Append('\n');
    }

    /// <summary>A part of mail or of an archive: its name, then its text when it has any.</summary>
    private static void AppendNested(StringBuilder sb, string name, byte[] bytes, int maxChars, int depth)
    {
        var text = Extract(name, bytes, maxChars - sb.Length, depth + 1);
        if (text.Length == 0) return;
        sb.Append('\n').Append(name).Append('\n').Append(text).Append('\n');
    }

    /// <summary>Every file's name (so a search finds what an archive holds), then the text of
    /// those that have some.</summary>
    private static string Zip(byte[] data, int maxChars, int depth)
    {
        using var zip = new ZipArchive(new MemoryStream(data, writable: false), ZipArchiveMode.Read);
        var sb = new StringBuilder();
        foreach (var entry in zip.Entries)
        {
            if (sb.Length >= maxChars) break;
            if (entry.Name.Length == 0) continue; // a folder
            sb.Append(entry.Name).Append('\n');
            if (!IsSupported(entry.Name) || entry.Length > MaxEntryBytes) continue;
            byte[] bytes;
            try
            {
                using var s = entry.Open();
                using var ms = new MemoryStream((int)entry.Length);
                s.CopyTo(ms);
                bytes = ms.ToArray();
            }
            catch (Exception) { continue; } // an encrypted or damaged entry; the others still count
            var text = Extract(entry.Name, bytes, maxChars - sb.Length, depth + 1);
            if (text.Length > 0) sb.Append(text).Append('\n');
        }
        return sb.ToString().Trim();
    }

    private static string Docx(byte[] data, int maxChars)
    {
        using var zip = new ZipArchive(new MemoryStream(data, writable: false), ZipArchiveMode.Read);
        var sb = new StringBuilder();
        var links = Relationships(zip, "word/_rels/document.xml.rels");
        ReadXmlText(zip.GetEntry("word/document.xml"), sb, maxChars, links);
        return TextUtil.NormalizeWhitespace(sb.ToString());
    }

    private static string Pptx(byte[] data, int maxChars)
    {
        using var zip = new ZipArchive(new MemoryStream(data, writable: false), ZipArchiveMode.Read);
        var sb = new StringBuilder();
        foreach (var part in Numbered(zip, "ppt/slides/slide").Concat(Numbered(zip, "ppt/notesSlides/notesSlide")))
        {
            if (sb.Length >= maxChars) break;
            ReadXmlText(part, sb, maxChars, null);
            sb.Append('\n');
        }
        return TextUtil.NormalizeWhitespace(sb.ToString());
    }

    /// <summary>Like LegacyOffice.Xls: sheet names other than the generated ones, the shared
    /// strings, then each sheet's own strings and short numbers.</summary>
    private static string Xlsx(byte[] data, int maxChars)
    {
        using var zip = new ZipArchive(new MemoryStream(data, writable: false), ZipArchiveMode.Read);
        var sb = new StringBuilder();
        if (zip.GetEntry("xl/workbook.xml") is { } workbook)
        {
            using var r = XmlReader.Create(workbook.Open());
            while (r.Read())
                if (r.NodeType == XmlNodeType.Element && r.LocalName == "sheet" && r.GetAttribute("name") is { } sheet
                    && !LegacyOffice.IsDefaultSheetName(sheet))
                    sb.Append(sheet).Append('\n');
        }
        ReadXmlText(zip.GetEntry("xl/sharedStrings.xml"), sb, maxChars, null);
        foreach (var sheet in Numbered(zip, "xl/worksheets/sheet"))
        {
            if (sb.Length >= maxChars) break;
            using var r = XmlReader.Create(sheet.Open());
            string? type = null;
            r.Read();
            while (!r.EOF && sb.Length < maxChars)
            {
                if (r.NodeType == XmlNodeType.Element && r.LocalName == "c") type = r.GetAttribute("t");
                else if (r.NodeType == XmlNodeType.EndElement && r.LocalName == "c") sb.Append('\t');
                // Shared-string cells ("s") only hold an index: their text came above. Inline
                // strings are in <t>, formula strings ("str") in <v>; other values are numbers.
                else if (r.NodeType == XmlNodeType.Element && r.LocalName is "v" or "t" && type is not ("s" or "b" or "e"))
                {
                    bool number = r.LocalName == "v" && type is not "str";
                    var value = r.ReadElementContentAsString(); // moves past the element itself
                    if (!number) sb.Append(value);
                    // Short numbers only, as for .xls: long ones are mostly noise to a search.
                    else if (double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var d)
                             && d.ToString("G15", CultureInfo.InvariantCulture) is { Length: <= 12 } shown)
                        sb.Append(shown);
                    continue;
                }
                r.Read();
            }
            sb.Append('\n');
        }
        return TextUtil.NormalizeWhitespace(sb.ToString());
    }

    /// <summary>Parts named prefix1.xml, prefix2.xml, ... in their numeric order.</summary>
    private static IEnumerable<ZipArchiveEntry> Numbered(ZipArchive zip, string prefix) =>
        zip.Entries
            .Where(e => e.FullName.StartsWith(prefix, StringComparison.Ordinal) && e.FullName.EndsWith(".xml", StringComparison.Ordinal)
                        && int.TryParse(e.FullName.AsSpan(prefix.Length, e.FullName.Length - prefix.Length - 4), out _))
            .OrderBy(e => int.Parse(e.FullName.AsSpan(prefix.Length, e.FullName.Length - prefix.Length - 4)));

    /// <summary>Relationship id to external target (the addresses of hyperlinks).</summary>
    private static Dictionary<string, string> Relationships(ZipArchive zip, string path)
    {
        var map = new Dictionary<string, string>(StringComparer.Ordinal);
        if (zip.GetEntry(path) is not { } rels) return map;
        using var r = XmlReader.Create(rels.Open());
        while (r.Read())
            if (r.NodeType == XmlNodeType.Element && r.LocalName == "Relationship"
                && r.GetAttribute("TargetMode") == "External" && r.GetAttribute("Id") is { } id && r.GetAttribute("Target") is { } target)
                map[id] = target;
        return map;
    }

    /// <summary>
    /// The text runs (&lt;t&gt; in every Office Open XML vocabulary) of one part: paragraphs and
    /// string items end lines, tabs and breaks are kept. In a Word document a hyperlink's address
    /// follows its text, the same way LegacyOffice writes them for .doc, when link addresses are
    /// searchable.
    /// </summary>
    private static void ReadXmlText(ZipArchiveEntry? part, StringBuilder sb, int maxChars, Dictionary<string, string>? links)
    {
        if (part is null) return;
        using var r = XmlReader.Create(part.Open());
        bool inText = false, inInstruction = false;
        var hyperlinks = new Stack<string?>();                        // open w:hyperlink elements
        var fields = new Stack<(StringBuilder Instruction, string? Url)>(); // open complex fields
        string? simpleField = null;                                   // open w:fldSimple's address

        void AppendLink(string? url)
        {
            if (url is not null && HtmlToText.LinkAddresses && HtmlToText.IsSearchableLink(url))
                sb.Append(" <").Append(url).Append('>');
        }
        static string? FieldUrl(string instruction)
        {
            var m = FieldHyperlink.Match(instruction);
            return m.Success ? m.Groups["u"].Value : null;
        }

        while (r.Read() && sb.Length < maxChars)
        {
            switch (r.NodeType)
            {
                case XmlNodeType.Element:
                    switch (r.LocalName)
                    {
                        case "t": inText = !r.IsEmptyElement; break;
                        case "instrText": inInstruction = !r.IsEmptyElement; break;
                        case "tab": sb.Append('\t'); break;
                        case "br" or "cr": sb.Append('\n'); break;
                        case "hyperlink" when links is not null && !r.IsEmptyElement:
                            var id = r.GetAttribute("id", "http://schemas.openxmlformats.org/officeDocument/2006/relationships");
                            hyperlinks.Push(id is not null && links.TryGetValue(id, out var target) ? target : null);
                            break;
                        case "fldSimple" when links is not null && !r.IsEmptyElement:
                            simpleField = FieldUrl(r.GetAttribute("instr", r.NamespaceURI) ?? "");
                            break;
                        case "fldChar" when links is not null:
                            switch (r.GetAttribute("fldCharType", r.NamespaceURI))
                            {
                                case "begin": fields.Push((new StringBuilder(), null)); break;
                                case "separate" when fields.Count > 0:
                                    var open = fields.Pop();
                                    fields.Push((open.Instruction, FieldUrl(open.Instruction.ToString())));
                                    break;
                                case "end" when fields.Count > 0: AppendLink(fields.Pop().Url); break;
                            }
                            break;
                    }
                    break;
                case XmlNodeType.Text or XmlNodeType.SignificantWhitespace or XmlNodeType.CDATA:
                    if (inText) sb.Append(r.Value);
                    else if (inInstruction && fields.Count > 0) fields.Peek().Instruction.Append(r.Value);
                    break;
                case XmlNodeType.EndElement:
                    switch (r.LocalName)
                    {
                        case "t": inText = false; break;
                        case "instrText": inInstruction = false; break;
                        case "p" or "si": sb.Append('\n'); break;
                        case "hyperlink" when hyperlinks.Count > 0: AppendLink(hyperlinks.Pop()); break;
                        case "fldSimple": AppendLink(simpleField); simpleField = null; break;
                    }
                    break;
            }
        }
    }
}
