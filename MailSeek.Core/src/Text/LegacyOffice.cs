/*
 * Recovers searchable text from the three binary Office formats stored in compound files: Word
 * through the piece table, PowerPoint through the persist directory or a record scan, and Excel
 * through a walk over Workbook records. Each entry point opens the container, reads named streams,
 * returns an empty string on encryption markers or structural checks that fail, and otherwise
 * gathers text under a character budget. Word text then passes through CleanWordText, and all
 * three results pass through whitespace normalization. Helpers below each entry point check bounds
 * themselves, so out-of-range pieces, records or strings are dropped one at a time rather than
 * ending the whole read.
 */
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using MailSeek.Core.Sources.Msg;

namespace MailSeek.Core.Text;

/// <summary>Text recovery for legacy OLE (binary Office) documents.</summary>
public static class LegacyOffice
{
    /// <summary>
    /// Record type values for PowerPoint records, compared against the type field at offset 2 of
    /// each 8-byte record header.
    /// </summary>
    private const ushort RtDocument = 0x03E8;
    private const ushort RtSlide = 0x03EE;
    private const ushort RtNotes = 0x03F0;
    private const ushort RtSlideListWithText = 0x0FF0;
    private const ushort RtSlidePersistAtom = 0x03F3;
    private const ushort RtTextCharsAtom = 0x0FA0;
    private const ushort RtTextBytesAtom = 0x0FA8;
    private const ushort RtUserEditAtom = 0x0FF5;
    private const ushort RtPersistDirectoryAtom = 0x1772;

    /// <summary>Word .doc: the piece table in 0Table/1Table maps character ranges to offsets in
    /// WordDocument.</summary>
    public static string Doc(byte[] data, int maxChars = 200_000)
    {
        // A missing stream, a stream shorter than 34 bytes or a wrong identifier in the first two
        // bytes all yield an empty string.
        var cf = new CompoundFile(data);
        if (cf.TryReadStream(cf.Root, "WordDocument") is not { Length: >= 34 } word ||
            BitConverter.ToUInt16(word, 0) != 0xA5EC)
        {
            return "";
        }

        // Bit 0x100 of the flags word at offset 10 marks an encrypted document, and bit 0x200
        // picks which table stream holds the piece table.
        var flags = BitConverter.ToUInt16(word, 10);
        if ((flags & 0x100) != 0)
        {
            return ""; // fEncrypted
        }
        var table = cf.TryReadStream(cf.Root, (flags & 0x200) == 0 ? "0Table" : "1Table");
        if (table is null)
        {
            return "";
        }

        // Walks the variable-length header: a count of 16-bit values at 32, then a count of 32-bit
        // values, then a count of 8-byte fc/lcb pairs. For example, counts of 14 and 22 give p =
        // 32+2+28 = 62, then 62+2+88 = 152, and the pair array starts at 154.
        var p = 32;
        p += 2 + BitConverter.ToUInt16(word, p) * 2; // shorts
        if (p + 2 > word.Length)
        {
            return "";
        }
        p += 2 + BitConverter.ToUInt16(word, p) * 4; // longs
        if (p + 2 > word.Length)
        {
            return "";
        }
        var cbRgFcLcb = BitConverter.ToUInt16(word, p);
        p += 2;
        // Entry 33 must exist both by the declared count and within the stream, so at least 34
        // pairs, or 272 bytes, must follow.
        if (cbRgFcLcb <= 33 || p + 34 * 8 > word.Length)
        {
            return "";
        }

        // fcClx/lcbClx live at fib[33].
        var fcClx = (long)BitConverter.ToUInt32(word, p + 33 * 8);
        var lcbClx = (long)BitConverter.ToUInt32(word, p + 33 * 8 + 4);
        // The Clx range must be non-empty and lie wholly inside the table stream.
        if (lcbClx <= 0 || fcClx + lcbClx > table.Length)
        {
            return "";
        }

        var pos = fcClx;
        var end = fcClx + lcbClx;
        // Entries tagged 0x01 each hold a 2-byte size and that many bytes, so each is skipped as 3
        // + size. The piece table must follow as an entry tagged 0x02 with a 4-byte length.
        while (pos < end && table[pos] == 0x01)
        {
            if (pos + 3 > end)
            {
                return "";
            }
            pos += 3 + BitConverter.ToUInt16(table, (int)(pos + 1));
        }
        if (pos + 5 > end || table[pos] != 0x02)
        {
            return "";
        }
        uint lcbPlcPcd = BitConverter.ToUInt32(table, (int)(pos + 1));
        pos += 5;

        // PlcPcd: CPs[n+1] (4 bytes) and PCDs (8 bytes) - n ≈ lcbPlcPcd / 12.
        long n = (lcbPlcPcd - 4) / 12;
        if (n <= 0 || pos + (n + 1) * 4 + n * 8 > table.Length)
        {
            return "";
        }

        var sb = new StringBuilder();
        // Piece i covers character positions cp0 up to cp1. Its descriptor sits after the whole
        // position array, with the 4-byte file offset at byte 2.
        for (long i = 0; i < n && sb.Length < maxChars; i++)
        {
            long cp0 = BitConverter.ToUInt32(table, (int)(pos + i * 4));
            long cp1 = BitConverter.ToUInt32(table, (int)(pos + (i + 1) * 4));
            long pcd = pos + (n + 1) * 4 + i * 8;
            uint fc = BitConverter.ToUInt32(table, (int)(pcd + 2));
            // Each piece is capped to the budget still left, so the builder never grows past
            // maxChars.
            long chars = Math.Min(cp1 - cp0, maxChars - sb.Length);
            if (chars <= 0)
            {
                continue;
            }

            // With bit 0x40000000 set the piece holds one byte per character and its byte offset
            // is half the stored value. For example, fc = 0x40000800 masks to 2048 and reads from
            // byte 1024. Otherwise each character takes two bytes at the unhalved offset.
            bool compressed = (fc & 0x4000_0000) != 0;
            long offset = fc & 0x3FFF_FFFF;
            if (compressed)
            {
                offset /= 2;
                // A piece that runs past the WordDocument stream is skipped alone, so the other
                // pieces still produce text.
                if (offset + chars > word.Length)
                {
                    continue;
                }
                sb.Append(EncodingSetup.Windows1252.GetString(word, (int)offset, (int)chars));
            }
            else
            {
                if (offset + chars * 2 > word.Length)
                {
                    continue;
                }
                sb.Append(Encoding.Unicode.GetString(word, (int)offset, (int)chars * 2));
            }
        }
        // Field codes and control characters are resolved before whitespace is normalized, because
        // the control characters become newlines and tabs.
        return TextUtil.NormalizeWhitespace(CleanWordText(sb.ToString()));
    }

    /// <summary>Word control characters are not readable text. Field instructions are dropped,
    /// but a hyperlink field's address is appended after its displayed result when link
    /// addresses are searchable.</summary>
    private static string CleanWordText(string s)
    {
        // Characters 0x13, 0x14 and 0x15 open a field, split its instruction from its shown
        // result, and close it. Each open field has one entry on each stack: a builder while in
        // the instruction part or null once in the result part, and the hyperlink address to print
        // when it closes, if any.
        var result = new StringBuilder(s.Length);
        var instructions = new Stack<StringBuilder?>(); // null = visible field result
        var hyperlinks = new Stack<string?>();
        foreach (var c in s)
        {
            switch (c)
            {
                case '\u0013':
                    instructions.Push(new StringBuilder());
                    hyperlinks.Push(null);
                    continue;
                case '\u0014':
                    // A separator matters only while the innermost field is still in its
                    // instruction part; a second separator in the same field changes nothing.
                    if (instructions.Count > 0 && instructions.Peek() is { } instruction)
                    {
                        var match = AttachmentText.FieldHyperlink.Match(instruction.ToString());
                        if (HtmlToText.LinkAddresses &&
                            match.Success &&
                            HtmlToText.IsSearchableLink(match.Groups["u"].Value))
                        {
                            // The hyperlink entry for this field is replaced, so its address is
                            // printed when this field closes.
                            hyperlinks.Pop();
                            hyperlinks.Push(match.Groups["u"].Value);
                        }
                        instructions.Pop();
                        instructions.Push(null);
                    }
                    continue;
                case '\u0015':
                    if (instructions.Count > 0)
                    {
                        instructions.Pop();
                    }
                    // Both stacks are popped together. The address is written only when no outer
                    // field is still collecting instruction text, because otherwise it would land
                    // inside hidden instruction text.
                    if (hyperlinks.Count > 0 &&
                        hyperlinks.Pop() is { } address &&
                        !InInstruction(instructions))
                    {
                        result.Append(" <").Append(address).Append('>');
                    }
                    continue;
                default:
                    // Instruction text goes to the first non-null builder found in LIFO order,
                    // which is the innermost field still in its instruction part, so nested field
                    // codes add to the nearest instruction.
                    if (InInstruction(instructions))
                    {
                        foreach (var open in instructions)
                        {
                            if (open is not null)
                            {
                                open.Append(c);
                                break;
                            }
                        }
                        continue;
                    }
                    switch (c)
                    {
                        case '\u001F': // optional hyphen
                            continue;
                        case '\u000B' or '\u000C' or '\r': // line/page/paragraph
                            result.Append('\n');
                            continue;
                        case '\u0007' or '\t':
                            result.Append('\t');
                            continue;
                        case '\u001E': // non-breaking hyphen
                            result.Append('-');
                            continue;
                        case '\u0008' or '\n':
                            continue;
                    }
                    // Any other control character below 0x20 is dropped.
                    if (c >= 0x20)
                    {
                        result.Append(c);
                    }
                    continue;
            }
        }
        return result.ToString();
    }

    /// <summary>
    /// True when any open field, not only the innermost, is in its instruction part, since a shown
    /// result nested inside hidden instruction text is hidden too.
    /// </summary>
    private static bool InInstruction(Stack<StringBuilder?> instructions)
    {
        foreach (var instruction in instructions)
        {
            if (instruction is not null)
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>PowerPoint .ppt: shape text is stored in TextCharsAtom (UTF-16) and TextBytesAtom
    /// (Windows-1252) records. Current User → current UserEdit → persist directory gives slide
    /// offsets; without that chain, scan the document stream record by record.</summary>
    public static string Ppt(byte[] data, int maxChars = 200_000)
    {
        var cf = new CompoundFile(data);
        // The presence of this stream alone marks the file as protected; its contents are not
        // read.
        if (cf.Find(cf.Root, "EncryptedSummary") is not null)
        {
            return ""; // RC4/CryptoAPI password-protected file
        }
        if (cf.TryReadStream(cf.Root, "PowerPoint Document") is not { } doc)
        {
            return "";
        }

        var texts = new List<string>();
        var seen = new HashSet<string>(StringComparer.Ordinal);
        var length = 0;
        // Dedupes by ordinal comparison, drops empty text and lone "*" entries, and stops
        // accepting once the budget is used. Each kept string counts one extra character for the
        // newline it is joined with.
        void Add(string t)
        {
            if (length >= maxChars) { return; }
            t = t.Replace('\r', '\n').Replace('\v', '\n').Trim();
            if (t.Length == 0 || t == "*" || !seen.Add(t)) { return; }
            texts.Add(t);
            length += t.Length + 1;
        }

        // The chain is followed only when it resolves the document persist id to an offset holding
        // a document record.
        var persist = PersistDirectory(cf, doc, out var documentPersistId);
        if (persist is not null && persist.TryGetValue(documentPersistId, out var docOff) &&
            IsRecord(doc, docOff, RtDocument))
        {
            ReadDocument(doc, docOff, persist, Add);
        }
        else
        {
            // Without sound Current User/Persist metadata the document record has no reliable byte
            // range. Inventing one would read an adjacent record, so salvage record-by-record.
            ForEachRecord(doc, 0, doc.Length, (type, _, start, end) =>
            {
                // ReadDocument expects the offset of a record header, so the 8-byte header is
                // subtracted back from the content start.
                if (type == RtDocument) { ReadDocument(doc, start - 8, null, Add); }
                else if (type is RtSlide or RtNotes) { CollectText(doc, start, end, Add); }
            });
        }
        return TextUtil.NormalizeWhitespace(string.Join("\n", texts));
    }
    /// <summary>
    /// The offset points at a record header whose length sits at byte 4. The end is clamped to the
    /// stream, so a long declared length cannot read past it.
    /// </summary>
    private static void ReadDocument(byte[] doc, long offset, Dictionary<uint, long>? persist,
        Action<string> collect)
    {
        var start = offset + 8;
        var end = start + BitConverter.ToUInt32(doc, (int)offset + 4);
        if (end > doc.Length) { end = doc.Length; }
        ForEachRecord(doc, start, end, (type, instance, s, e) =>
        {
            // Only slide-list containers whose instance is not 1 are read; their own text atoms
            // are gathered first.
            if (type == RtSlideListWithText && instance != 1) // slide/notes lists
            {
                CollectText(doc, s, e, collect);
                if (persist is null) { return; }
                ForEachRecord(doc, s, e, (t2, _, s2, e2) =>
                {
                    // Each slide persist atom begins with a 4-byte persist id, which is looked up
                    // in the map. The target is read only if it holds a slide or notes record, and
                    // text that repeats the list's text is dropped by the dedup in Ppt.
                    if (t2 == RtSlidePersistAtom && e2 - s2 >= 4 &&
                        persist.TryGetValue(BitConverter.ToUInt32(doc, (int)s2), out var slideOff) &&
                        (IsRecord(doc, slideOff, RtSlide) || IsRecord(doc, slideOff, RtNotes)))
                    {
                        var slideEnd = Math.Min(doc.Length, slideOff + 8 + BitConverter.ToUInt32(doc, (int)slideOff + 4));
                        CollectText(doc, slideOff + 8, slideEnd, collect);
                    }
                });
            }
        });
    }

    /// <summary>Walks the Current User → UserEdit chain (newest first, capped at 1000 links) and
    /// unions the persist-id → offset maps of every UserEdit it reaches. Returns null
    /// when the chain is absent or malformed, signalling the caller to fall back to a scan.</summary>
    private static Dictionary<uint, long>? PersistDirectory(CompoundFile cf, byte[] doc,
        out uint docPersistId)
    {
        // The current-edit offset is read at byte 16 of the Current User stream, so that stream
        // needs at least 20 bytes.
        docPersistId = 0;
        if (cf.TryReadStream(cf.Root, "Current User") is not { Length: >= 20 } user)
        {
            return null;
        }
        long offset = BitConverter.ToUInt32(user, 16); // currentUserAtom.offsetToCurrentEdit
        var map = new Dictionary<uint, long>();
        var seen = new HashSet<long>();
        var first = true;
        // The loop stops on offset zero, on a record that would not fit 36 bytes, on a repeated
        // offset (a cycle) or at 1000 links.
        while (offset > 0 && offset + 36 <= doc.Length && seen.Add(offset) && seen.Count < 1000)
        {
            if (!IsRecord(doc, offset, RtUserEditAtom))
            {
                return null;
            }
            // Each edit gives the previous edit's offset at byte 16 and its persist directory at
            // byte 20. Only the newest edit's document persist id, at byte 24, is kept.
            long prev = BitConverter.ToUInt32(doc, (int)offset + 16);
            long pdir = BitConverter.ToUInt32(doc, (int)offset + 20);
            if (first)
            {
                docPersistId = BitConverter.ToUInt32(doc, (int)offset + 24);
                first = false;
            }
            if (!IsRecord(doc, pdir, RtPersistDirectoryAtom))
            {
                return null;
            }
            var pos = pdir + 8;
            var dirEnd = Math.Min(doc.Length, pos + BitConverter.ToUInt32(doc, (int)pdir + 4));
            // Each directory run starts with a header whose low 20 bits are the first id and whose
            // high 12 bits are the count, followed by one 4-byte offset per id. For example,
            // header 0x00300005 maps ids 5, 6 and 7.
            while (pos + 4 <= dirEnd)
            {
                var header = BitConverter.ToUInt32(doc, (int)pos);
                var id = header & 0xFFFFF;
                var count = header >> 20;
                pos += 4;
                for (uint j = 0; j < count && pos + 4 <= dirEnd; j++, pos += 4)
                {
                    // TryAdd keeps the first offset seen for an id, so newer edits win over older
                    // ones in the chain.
                    map.TryAdd(id + j, BitConverter.ToUInt32(doc, (int)pos));
                }
            }
            offset = prev;
        }
        // Null when no edit was read at all; a chain that ends at offset zero still returns what
        // it gathered.
        return first ? null : map;
    }

    /// <summary>
    /// The full 8-byte header must fit inside the stream before its type field is read.
    /// </summary>
    private static bool IsRecord(byte[] doc, long offset, ushort type) =>
        offset >= 0 && offset + 8 <= doc.Length && BitConverter.ToUInt16(doc, (int)offset + 2) == type;

    /// <summary>
    /// Each record has a 16-bit version/instance word, a 16-bit type and a 32-bit length. The
    /// instance is the upper 12 bits of the first word. The walk ends at the first record whose
    /// contents would pass end; a zero-length record still moves forward by its 8-byte header.
    /// </summary>
    private static void ForEachRecord(byte[] doc, long start, long end, Action<ushort, int, long, long> each)
    {
        for (var p = start; p + 8 <= end;)
        {
            var ver = BitConverter.ToUInt16(doc, (int)p);
            var type = BitConverter.ToUInt16(doc, (int)p + 2);
            var len = BitConverter.ToUInt32(doc, (int)p + 4);
            var cs = p + 8;
            var ce = cs + len;
            if (ce > end)
            {
                break;
            }
            each(type, ver >> 4, cs, ce);
            p = ce;
        }
    }
    private static void CollectText(byte[] doc, long start, long end, Action<string> collect,
        int depth = 0)
    {
        if (depth > 32)
        {
            return;
        }
        ForEachRecord(doc, start, end, (type, _, s, e) =>
        {
            // A low nibble of 0x0F in the version word marks a container, whose children are
            // searched recursively down to 32 levels.
            if ((doc[s - 8] & 0x0F) == 0x0F)
            {
                CollectText(doc, s, e, collect, depth + 1);
            }
            else if (type == RtTextCharsAtom)
            {
                // The UTF-16 byte count is rounded down to an even number, so an odd trailing byte
                // is ignored.
                collect(Encoding.Unicode.GetString(doc, (int)s, (int)(e - s & ~1L)));
            }
            else if (type == RtTextBytesAtom)
            {
                collect(EncodingSetup.Windows1252.GetString(doc, (int)s, (int)(e - s)));
            }
        });
    }
    /// <summary>True for generated sheet names such as Sheet1, which add nothing searchable.</summary>
    public static bool IsDefaultSheetName(string name) => DefaultSheetName.IsMatch(name.Trim());
    /// <summary>
    /// Matched after trimming and ignoring case, so " sheet12" counts as a default name.
    /// </summary>
    private static readonly Regex DefaultSheetName =
        new(@"^Sheet\d+$", RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>Excel .xls: sheet names, shared strings, cell labels and short numbers from the
    /// Workbook stream. Encrypted workbooks yield no text.</summary>
    public static string Xls(byte[] data, int maxChars)
    {
        var cf = new CompoundFile(data);
        if (cf.TryReadStream(cf.Root, "Workbook") is not { } wb)
        {
            return "";
        }

        var sb = new StringBuilder();
        var p = 0;
        // Each record is a 16-bit type and a 16-bit length followed by its contents. The budget is
        // checked only between records, so one record can push the text somewhat past maxChars.
        while (p + 4 <= wb.Length && sb.Length < maxChars)
        {
            var type = BitConverter.ToUInt16(wb, p);
            int len = BitConverter.ToUInt16(wb, p + 2);
            var cs = p + 4;
            if (cs + len > wb.Length)
            {
                break;
            }
            // p moves past the record before the switch, so the SST case can advance it further
            // over the records that continue it.
            p = cs + len;
            switch (type)
            {
                case 0x002F: // FilePass: encrypted, no useful text in plaintext records
                    // Returning here discards any text already gathered, so an encrypted workbook
                    // yields nothing.
                    return "";
                case 0x0085: // Boundsheet8: BoundSheet name
                {
                    if (len > 8)
                    {
                        // The sheet name is a short string 6 bytes into the record, after two
                        // fixed fields.
                        var name = ShortString(wb, cs + 6, cs + len);
                        if (!IsDefaultSheetName(name))
                        {
                            sb.Append(name).Append('\n');
                        }
                    }
                    break;
                }
                case 0x00FC: // SST spans CONTINUE records
                {
                    var segments = new List<(int Offset, int Length)> { (cs, len) };
                    // Records of type 0x003C that directly follow carry the rest of the SST. Their
                    // content ranges are collected so the reader can treat them as one stream.
                    while (p + 4 <= wb.Length && BitConverter.ToUInt16(wb, p) == 0x003C)
                    {
                        int cl = BitConverter.ToUInt16(wb, p + 2);
                        if (p + 4 + cl > wb.Length)
                        {
                            break;
                        }
                        segments.Add((p + 4, cl));
                        p += 4 + cl;
                    }
                    foreach (var s in ReadSst(wb, segments, maxChars - sb.Length))
                    {
                        sb.Append(s).Append('\n');
                    }
                    break;
                }
                case 0x0204: // Label8
                {
                    if (len > 8)
                    {
                        sb.Append(LongString(wb, cs + 6, cs + len)).Append('\t');
                    }
                    break;
                }
                case 0x0207: // String (formula result)
                {
                    if (len > 2)
                    {
                        sb.Append(LongString(wb, cs, cs + len)).Append('\t');
                    }
                    break;
                }
                // The double sits 6 bytes in, after row, column and format, so the record needs 14
                // bytes.
                case 0x0203 when len >= 14: // Number
                    AppendNumber(sb, BitConverter.ToDouble(wb, cs + 6));
                    break;
                case 0x027E when len >= 10: // RK
                    AppendNumber(sb, Rk(BitConverter.ToUInt32(wb, cs + 6)));
                    break;
                case 0x00BD: // MulRk
                    // Entries start after 4 bytes of row and first column, and each is a 2-byte
                    // format plus a 4-byte RK. The final 2 bytes (last column) are left out. For
                    // example, len 18 yields entries at cs+4 and cs+10.
                    for (var i = cs + 4; i + 6 <= cs + len - 2; i += 6)
                    {
                        AppendNumber(sb, Rk(BitConverter.ToUInt32(wb, i + 2)));
                    }
                    break;
                case 0x000A: // EOF
                    // A newline at each end-of-sheet record keeps one sheet's last cell from
                    // running into the next sheet's text.
                    sb.Append('\n');
                    break;
            }
        }
        return TextUtil.NormalizeWhitespace(sb.ToString());
    }

    private static void AppendNumber(StringBuilder sb, double value)
    {
        if (double.IsNaN(value) || double.IsInfinity(value))
        {
            return;
        }
        // G15 avoids binary-double rounding noise; values longer than 12 characters are skipped.
        var s = value.ToString("G15", CultureInfo.InvariantCulture);
        if (s.Length <= 12)
        {
            sb.Append(s).Append('\t');
        }
    }

    private static double Rk(uint rk)
    {
        // Bit 1 set: the upper 30 bits form a signed integer, and the arithmetic shift keeps the
        // sign. Otherwise they are the top bits of a double with the low 32 bits zero. Bit 0
        // divides by 100. For example, 0x1F6 gives 125 and 0x1F7 gives 1.25.
        var value = (rk & 2) != 0
            ? (int)rk >> 2
            : BitConverter.Int64BitsToDouble((long)(rk & 0xFFFFFFFC) << 32);
        return (rk & 1) != 0 ? value / 100 : value;
    }

    private static string ShortString(byte[] b, int at, int end)
    {
        if (at + 2 > end)
        {
            return "";
        }
        // A one-byte count and a flags byte whose low bit selects two-byte characters. The count
        // is clamped to what fits before end.
        int cch = b[at];
        var wide = (b[at + 1] & 1) != 0;
        var s = at + 2;
        cch = Math.Min(cch, wide ? (end - s) / 2 : end - s);
        return wide ? SafeUnicode(b, s, cch) : SafeLatin(b, s, cch);
    }

    private static string LongString(byte[] b, int at, int end)
    {
        if (at + 3 > end)
        {
            return "";
        }
        // Same as ShortString but with a two-byte count, so the characters start 3 bytes in.
        int cch = BitConverter.ToUInt16(b, at);
        var wide = (b[at + 2] & 1) != 0;
        var s = at + 3;
        cch = Math.Min(cch, wide ? (end - s) / 2 : end - s);
        return wide ? SafeUnicode(b, s, cch) : SafeLatin(b, s, cch);
    }

    /// <summary>
    /// Either reader returns an empty string for a non-positive count or a range past the array,
    /// rather than throwing.
    /// </summary>
    private static string SafeUnicode(byte[] b, int start, int cch) =>
        cch <= 0 || start + cch * 2 > b.Length ? "" : Encoding.Unicode.GetString(b, start, cch * 2);
    private static string SafeLatin(byte[] b, int start, int cch) =>
        cch <= 0 || start + cch > b.Length ? "" : Encoding.Latin1.GetString(b, start, cch);

    // Segment-aware reader for the SST. Excel splits at BIFF record boundaries and re-emits the
    // fHighByte flag at the start of a spilled string's remainder.
    private sealed class SegmentReader
    {
        /// <summary>
        /// Reads bytes across the collected record segments as if they were one run. _segment and
        /// _offset are the read position.
        /// </summary>
        private readonly byte[] _b;
        private readonly List<(int Offset, int Length)> _segments;
        private int _segment;
        private int _offset;
        public SegmentReader(byte[] b, List<(int Offset, int Length)> segments)
        {
            _b = b;
            _segments = segments;
        }
        public bool AtEnd => _segment >= _segments.Count ||
            (_segment == _segments.Count - 1 && _offset >= _segments[_segment].Length);
        public bool AtSegmentEnd => _segment < _segments.Count && _offset >= _segments[_segment].Length;
        public void NextSegment()
        {
            _segment++;
            _offset = 0;
        }
        /// <summary>
        /// Empty segments are passed over. After the last segment every read yields zero, so later
        /// fields read as zero rather than failing.
        /// </summary>
        public byte ReadByte()
        {
            while (AtSegmentEnd && !AtEnd)
            {
                NextSegment();
            }
            return AtEnd ? (byte)0 : _b[_segments[_segment].Offset + _offset++];
        }
        public ushort ReadUInt16() => (ushort)(ReadByte() | ReadByte() << 8);
        public uint ReadUInt32() => (uint)(ReadUInt16() | (ReadUInt16() << 16));
        /// <summary>
        /// Skips across segment boundaries, stopping quietly at the end.
        /// </summary>
        public void Skip(long count)
        {
            while (count > 0 && !AtEnd)
            {
                if (AtSegmentEnd)
                {
                    NextSegment();
                    continue;
                }
                var step = (int)Math.Min(count, _segments[_segment].Length - _offset);
                _offset += step;
                count -= step;
            }
        }
    }

    /// <summary>SST: cstTotal, cstUnique, then XLUnicodeRichExtendedStrings.</summary>
    private static List<string> ReadSst(byte[] b, List<(int Offset, int Length)> segments, int maxChars)
    {
        var reader = new SegmentReader(b, segments);
        // The first 4 bytes are the total count, which is skipped; only the unique count limits
        // the loop.
        reader.Skip(4);
        long unique = reader.ReadUInt32();
        var strings = new List<string>();
        var total = 0;
        for (long i = 0; i < unique && !reader.AtEnd && total < maxChars; i++)
        {
            // Flag bit 0 selects two-byte characters, bit 3 adds a 2-byte count of 4-byte rich
            // runs, and bit 2 adds a 4-byte size of extended data. Both trailing blocks are
            // skipped after the characters.
            var cch = reader.ReadUInt16();
            var flags = reader.ReadByte();
            var wide = (flags & 1) != 0;
            int runs = (flags & 8) != 0 ? reader.ReadUInt16() : 0;
            long ext = (flags & 4) != 0 ? reader.ReadUInt32() : 0;
            // Capacity is capped at 4096 so a large declared count does not reserve a large buffer
            // up front.
            var sb = new StringBuilder(Math.Min((int)cch, 4096));
            for (var c = 0; c < cch && !reader.AtEnd; c++)
            {
                // When a string spills into the next segment, that segment starts with a fresh
                // flags byte, so the width is read again there.
                if (reader.AtSegmentEnd)
                {
                    reader.NextSegment();
                    wide = (reader.ReadByte() & 1) != 0;
                }
                sb.Append((char)(wide ? reader.ReadUInt16() : reader.ReadByte()));
            }
            reader.Skip(runs * 4L + ext);
            var s = sb.ToString();
            // Strings that are empty or all whitespace are left out and do not count toward the
            // budget.
            if (s.Trim().Length == 0)
            {
                continue;
            }
            strings.Add(s);
            total += s.Length + 1;
        }
        return strings;
    }
}
