// Part of a stand-in for the XstReader library: it reads a JSON description of a store, not real
// .pst/.ost files (see README.md, "stubs/XstReader").
using System.Text;
using XstReader.Common;
using XstReader.ElementProperties;

namespace XstReader;

public enum XstMessageBodyFormat
{
    PlainText,
    Html,
    Rtf,
}

/// <summary>A message body as text: plain text, HTML source or RTF source, as <see cref="Format"/> says.</summary>
public sealed class XstMessageBody(string text, XstMessageBodyFormat format)
{
    public string Text { get; } = text;
    public XstMessageBodyFormat Format { get; } = format;
}

/// <summary>One message; everything but its nid, recipients and attachments comes from its properties.</summary>
public sealed class XstMessage
{
    /// <summary>MSGFLAG_READ in PidTagMessageFlags.</summary>
    private const int MessageFlagRead = 0x01;

    private readonly IReadOnlyList<XstAttachment> _attachments;

    internal XstMessage(uint nid, XstPropertySet properties, IReadOnlyList<XstRecipient> recipients,
        IReadOnlyList<XstAttachment> attachments)
    {
        NidValue = nid;
        Properties = properties;
        Recipients = new XstRecipientSet(recipients);
        _attachments = attachments;
    }

    public uint NidValue { get; }
    public XstPropertySet Properties { get; }
    public XstRecipientSet Recipients { get; }
    public IEnumerable<XstAttachment> Attachments => _attachments;
    public bool HasAttachments => _attachments.Count > 0;

    public string? Subject => Properties[PropertyCanonicalName.PidTagSubject]?.Value as string;
    public string? To => Properties[PropertyCanonicalName.PidTagDisplayTo]?.Value as string;
    public string? Cc => Properties[PropertyCanonicalName.PidTagDisplayCc]?.Value as string;
    public string? Bcc => Properties[PropertyCanonicalName.PidTagDisplayBcc]?.Value as string;
    public string? InternetMessageId => Properties[PropertyCanonicalName.PR_INTERNET_MESSAGE_ID]?.Value as string;

    /// <summary>When it was delivered, else when it was sent.</summary>
    public DateTime? Date => Properties[PropertyCanonicalName.PidTagMessageDeliveryTime]?.Value as DateTime?
        ?? Properties[PropertyCanonicalName.PidTagClientSubmitTime]?.Value as DateTime?;

    public DateTime? LastModificationTime => Properties[PropertyCanonicalName.PidTagLastModificationTime]?.Value as DateTime?;

    /// <summary>A message without PidTagMessageFlags counts as read.</summary>
    public bool IsRead => Properties[PropertyCanonicalName.PidTagMessageFlags]?.Value is not int flags
        || (flags & MessageFlagRead) != 0;

    /// <summary>
    /// The code page the message's text was written in: its internet code page, else its message
    /// code page; null when it gives neither. A code page .NET does not know throws.
    /// </summary>
    public Encoding? Encoding
    {
        get
        {
            var codepage = (Properties[PropertyCanonicalName.PidTagInternetCodepage]
                ?? Properties[PropertyCanonicalName.PidTagMessageCodepage])?.Value;
            if (codepage is not int cp) return null;
            // The Windows code pages come from the code-pages provider; UTF-8 and the other
            // built-in ones from Encoding itself.
            return CodePagesEncodingProvider.Instance.GetEncoding(cp) ?? System.Text.Encoding.GetEncoding(cp);
        }
    }

    /// <summary>
    /// The first body the message has: plain text, else HTML (decoded with <see cref="Encoding"/>,
    /// else UTF-8), else the decompressed RTF (Latin-1, so each RTF byte stays one char and its
    /// escapes can be decoded later). Null when it has none.
    /// </summary>
    public XstMessageBody? Body
    {
        get
        {
            if (Properties[PropertyCanonicalName.PidTagBody]?.Value is string plain)
                return new XstMessageBody(plain, XstMessageBodyFormat.PlainText);
            if (Properties[PropertyCanonicalName.PidTagHtml]?.Value is byte[] html)
                return new XstMessageBody((Encoding ?? System.Text.Encoding.UTF8).GetString(html), XstMessageBodyFormat.Html);
            if (Properties[PropertyCanonicalName.PR_RTF_COMPRESSED]?.Value is byte[] rtf)
            {
                using var inflated = new RtfDecompressor().Decompress(rtf, true);
                return new XstMessageBody(System.Text.Encoding.Latin1.GetString(inflated.ToArray()), XstMessageBodyFormat.Rtf);
            }
            return null;
        }
    }
}
