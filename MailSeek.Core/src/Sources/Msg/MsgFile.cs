using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using MailSeek.Core.Text;
using XstReader.Common;

namespace MailSeek.Core.Sources.Msg;

public static class MsgFile
{
    static MsgFile()
    {
        // .NET 5+ does not ship the legacy encodings - "ANSI" strings and HTML in a non-Unicode
        // body are routinely windows-1252, which needs the code page provider.
        try { Encoding.RegisterProvider(CodePagesEncodingProvider.Instance); } catch { }
    }

    public static bool LooksLikeMsg(string path)
    {
        try
        {
            // A MSG is an OLE compound file, anything else would not be usefully readable anyhow.
            // Opened with read sharing so a message shown by Outlook can still be indexed.
            using var s = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            Span<byte> magic = stackalloc byte[8];
            // A short read means the file is too small to be a compound file.
            return s.Read(magic) == magic.Length && CompoundFile.LooksLikeCompoundFile(magic);
        }
        catch { return false; }
    }

    public static MsgMessage Parse(string path) => Parse(CompoundFile.Load(path));
    public static MsgMessage Parse(byte[] data) => Parse(new CompoundFile(data));

    public static MsgMessage Parse(CompoundFile file)
    {
        var root = new PropertyBag(file, file.Root, headerBytes: 32);
        Encoding enc = root.CodePage();

        // Recipients and attachments are the recipient-n / attach-n storages, one per item, indexed
        var recipients = new List<MsgRecipient>();
        var attachments = new List<MsgAttachment>();
        // Ordinal ordering by storage name keeps recipients and attachments in their stored
        // numbering order.
        foreach (var entry in file.Children(file.Root).Where(c => c.IsStorage).OrderBy(c => c.Name, StringComparer.Ordinal))
        {
            if (entry.Name.StartsWith("__recip_version1.0_", StringComparison.Ordinal))
            {
                var r = new PropertyBag(file, entry, headerBytes: 8, codePage: enc);
                string name = r.GetString(0x3001) ?? r.GetString(0x5FF6) ?? "";
                string addr = r.GetString(0x39FE) ?? r.GetString(0x3003) ?? "";
                // A name containing '@' is used as the address only when no address property
                // exists.
                if (addr.Length == 0 && name.Contains('@')) addr = name;
                // A display name that merely repeats the address adds nothing to search for.
                if (addr.Length > 0 && name.Equals(addr, StringComparison.OrdinalIgnoreCase)) name = "";
                // The recipient type defaults to 1 when absent.
                recipients.Add(new MsgRecipient(name, addr, r.GetInt32(0x0C15) ?? 1));
            }
            else if (entry.Name.StartsWith("__attach_version1.0_", StringComparison.Ordinal))
            {
                var a = new PropertyBag(file, entry, headerBytes: 8, codePage: enc);
                int? method = a.GetInt32(0x3705);
                // 5 = ATTACH_EMBEDDED_MSG. The method is often absent on these, so fall back
                // to whether the payload is itself a storage rather than a stream.
                bool embedded = method == 5
                    || file.Find(entry, "__substg1.0_3701000D") is { IsStorage: true };
                string name = a.GetString(0x3707) ?? a.GetString(0x3001) ?? a.GetString(0x3704)
                              ?? (embedded ? "message.msg" : "");
                // A name that ends in ".msg" in any case is kept as it is, so the suffix is never
                // added twice.
                if (embedded && !name.EndsWith(".msg", StringComparison.OrdinalIgnoreCase)) name += ".msg";

                // Embedded messages have no inline payload, so their size comes from the
                // attachment size property.
                byte[]? inline = embedded ? null : a.GetBinary(0x3701);
                // Without an inline payload or a size property the size is 0.
                long size = inline?.LongLength ?? a.GetInt32(0x0E20) ?? 0;
                attachments.Add(new MsgAttachment(name, inline, size, embedded, a.GetBool(0x7FFE) ?? false));
            }
        }

        string body = root.GetString(0x1000) ?? "";
        string? html = null;
        byte[]? htmlBin = root.GetBinary(0x1013);
        // The HTML bytes prefer the internet code page over the message code page, because the
        // HTML was written in the internet charset.
        if (htmlBin is { Length: > 0 }) html = HtmlToText.Decode(htmlBin, root.InternetEncoding() ?? enc);
        // The plain body wins. RTF is tried only when it is missing or empty, and HTML text is the
        // last resort.
        if (body.Length == 0)
        {
            // RTF bodies (0x1009) are compressed RTF - decompress and take the text.
            byte[]? rtf = root.GetBinary(0x1009);
            if (rtf is { Length: > 0 })
            {
                try
                {
                    using var inflated = new RtfDecompressor().Decompress(rtf, true);
                    // Latin-1 maps each byte to one char, so the raw RTF bytes pass through
                    // unchanged. Escaped characters are then decoded with the message code page.
                    body = RtfToText.Convert(Encoding.Latin1.GetString(inflated.ToArray()), enc);
                }
                catch { }
            }
            if (body.Length == 0 && html != null) body = HtmlToText.Convert(html);
        }

        // When the flags are absent the message counts as read, because bit 0 is the read flag.
        int flags = root.GetInt32(0x0E07) ?? 1;
        string fromAddr = root.GetString(0x5D02) ?? root.GetString(0x5D01) ?? "";
        if (fromAddr.Length == 0)
        {
            // Fall back to the sender address columns, but only when they hold an SMTP address.
            string raw = root.GetString(0x0065) ?? root.GetString(0x0C1F) ?? "";
            if (raw.Contains('@')) fromAddr = raw;
        }

        string subject = root.GetString(0x0037) ?? root.GetString(0x0E1D) ?? "";
        return new MsgMessage
        {
            MessageClass = root.GetString(0x001A) ?? "IPM.Note",
            Subject = subject,
            Body = body,
            Html = html,
            FromName = root.GetString(0x0042) ?? root.GetString(0x0C1A) ?? "",
            FromAddress = fromAddr,
            InternetMessageId = root.GetString(0x1035),
            ConversationTopic = root.GetString(0x0070) ?? subject,
            Sent = root.GetTime(0x0039),
            Received = root.GetTime(0x0E06),
            Modified = root.GetTime(0x3008) ?? root.GetTime(0x3007),
            IsRead = (flags & 1) != 0,
            Importance = root.GetInt32(0x0017) ?? 1,
            Recipients = recipients,
            Attachments = attachments,
        };
    }

    /// <summary>
    /// MAPI property access over a MSG property storage ('__properties_version1.0')
    /// Fixed width props are inline, string/binary props point at companion '__substg1.0_PPPPTTTT' streams
    /// </summary>
    private sealed class PropertyBag
    {
        private readonly CompoundFile _file;
        private readonly CompoundFile.Entry _storage;
        private readonly Dictionary<uint, ulong> _fixed = new();
        private readonly Encoding? _given;
        private Encoding? _codePage;
        public PropertyBag(CompoundFile file, CompoundFile.Entry storage, int headerBytes, Encoding? codePage = null)
        {
            _file = file; _storage = storage;
            _given = codePage;
            byte[]? props = file.TryReadStream(storage, "__properties_version1.0");
            if (props == null) return;
            // Entries start after the header: 32 bytes for the message root, 8 for recipient and
            // attachment storages. A bag without a property stream answers null for every fixed
            // property.
            for (int i = headerBytes; i + 16 <= props.Length; i += 16)
            {
                uint tag = System.Buffers.Binary.BinaryPrimitives.ReadUInt32LittleEndian(props.AsSpan(i, 4));
                // Each 16-byte entry holds the tag in bytes 0-3 and the value in bytes 8-15; bytes
                // 4-7 are not read. A trailing partial entry is dropped by the i + 16 bound.
                _fixed[tag] = System.Buffers.Binary.BinaryPrimitives.ReadUInt64LittleEndian(props.AsSpan(i + 8, 8));
            }
        }
        /// <summary>
        /// The code page for 8-bit strings, resolved once and cached.
        /// A given code page wins, then the message code page (0x3FFD), then the internet code page (0x3FDE)
        /// </summary>
        public Encoding CodePage() => _codePage
            ?? (_codePage = _given ?? EncodingFor(GetInt32(0x3FFD) ?? GetInt32(0x3FDE)) ?? Encoding.GetEncoding(1252));
        public Encoding? InternetEncoding() => EncodingFor(GetInt32(0x3FDE));
        private static Encoding? EncodingFor(int? codePage)
        {
            // Null, zero and negative code pages all mean "not set". An unknown code page yields
            // null, so the caller falls back.
            if (codePage is not > 0) return null;
            try { return Encoding.GetEncoding(codePage.Value); } catch { return null; }
        }
        public string? GetString(ushort id)
        {
            // A Unicode (001F) stream is preferred over the 8-bit (001E) one, which is decoded
            // with the resolved code page.
            byte[]? u = _file.TryReadStream(_storage, $"__substg1.0_{id:X4}001F");
            if (u != null) return Trim(Encoding.Unicode.GetString(u));
            byte[]? a = _file.TryReadStream(_storage, $"__substg1.0_{id:X4}001E");
            if (a != null) return Trim(CodePage().GetString(a));
            return null;
        }
        public byte[]? GetBinary(ushort id) => _file.TryReadStream(_storage, $"__substg1.0_{id:X4}0102");
        /// <summary>
        /// The key is id in the high 16 bits and the type in the low 16, so 0x0E07 as a 32-bit
        /// integer looks up 0x0E070003. Only the low 32 bits of the stored value are used.
        /// </summary>
        public int? GetInt32(ushort id) => _fixed.TryGetValue((uint)id << 16 | 0x0003, out ulong v) ? (int)(uint)v : null;
        public bool? GetBool(ushort id) => _fixed.TryGetValue((uint)id << 16 | 0x000B, out ulong v) ? (v & 0xFF) != 0 : null;
        public DateTime? GetTime(ushort id)
        {
            // A zero FILETIME is treated as absent. An out-of-range value makes FromFileTimeUtc
            // throw, which also yields null.
            if (!_fixed.TryGetValue((uint)id << 16 | 0x0040, out ulong v) || v == 0) return null;
            try { return DateTime.FromFileTimeUtc((long)v).ToLocalTime(); } catch { return null; }
        }
        private static string Trim(string s)
        {
            // Stored strings often carry a terminating NUL, and only trailing NULs are removed.
            int n = s.Length;
            while (n > 0 && s[n - 1] == '\0') n--;
            return s[..n];
        }
    }
}
