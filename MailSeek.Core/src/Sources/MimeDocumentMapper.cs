using System.IO;
using System.Linq;
using MailSeek.Core.Models;
using MailSeek.Core.Text;
using MimeKit;

namespace MailSeek.Core.Sources;

/// <summary>
/// The one place that turns a parsed RFC 822 message into a MailDocument, shared by the
/// .eml folder source and the IMAP source so both crawl into an identical index shape.
/// </summary>
public static class MimeDocumentMapper
{
    // The message class of a normal mail item.
    public const string MessageClass = "IPM.Note";

    /// <summary>
    /// Preview caps are fixed here rather than taken from AttachmentIndexOptions, so a preview can
    /// show an attachment that indexing skipped, up to 30 MiB (31,457,280 bytes) of encoded
    /// content.
    /// </summary>
    private const long MaxPreviewBytes = 30L * 1024 * 1024;
    private const int MaxPreviewChars = 200_000;

    public static MailDocument Map(
        MimeMessage m, string storeKey, uint nid, long version, long size,
        string folder, string storeName, AttachmentIndexOptions attachments, DateTime fallbackDate,
        bool isRead = true)
    {
        var from = m.From.Mailboxes.FirstOrDefault();
        var subject = m.Subject ?? "";

        // TextBody is absent from many real-world messages; fall back to tag-stripped HTML so
        // those bodies are searchable rather than indexed as empty.
        string body = m.TextBody;
        if (string.IsNullOrWhiteSpace(body) && !string.IsNullOrEmpty(m.HtmlBody))
            body = HtmlToText.Convert(m.HtmlBody);

        var attachmentNames = new List<string>();
        var attachmentText = new System.Text.StringBuilder();
        foreach (var part in m.Attachments)
        {
            string name = NameOf(part);
            // Parts with no usable name are neither listed nor extracted, so they never count
            // towards HasAttachments.
            if (name.Length == 0) continue;
            attachmentNames.Add(name);
            if (part is not MimePart mp) continue;
            // The size check runs before decoding, on the encoded stream length, so oversized
            // parts are skipped without allocating; ContentLength returns 0 on failure, which lets
            // such a part through to the decoded check below.
            if (!attachments.Accepts(name, ContentLength(mp))) continue;
            try
            {
                using var ms = new MemoryStream();
                mp.Content.DecodeTo(ms);
                // Decoded size is checked again because a base64 stream is about a third larger
                // than its payload, so the pre-check can pass or fail differently from the real
                // size.
                if (ms.Length > attachments.MaxBytesPerAttachment) continue;
                string extracted = AttachmentText.Extract(name, ms.ToArray(), attachments.MaxCharsPerMessage);
                // Text is appended only while the per-message budget has room; with a 1,000-char
                // budget and 900 used, only 100 chars of the next attachment are kept.
                if (extracted.Length > 0 && attachmentText.Length < attachments.MaxCharsPerMessage)
                    attachmentText.Append(extracted, 0,
                        Math.Min(extracted.Length, attachments.MaxCharsPerMessage - attachmentText.Length))
                        .Append('\n');
            }
            catch (Exception ex) { Diagnostics.Log.Debug($"attachment {name}: {ex.Message}"); }
        }

        // A message with no date header would otherwise be indexed at DateTime.MinValue,
        // which sorts to the very bottom of a newest-first view and lands on no filter range.
        // Fall back to the date the caller supplies instead.
        DateTime date = m.Date == default ? fallbackDate : m.Date.LocalDateTime;

        // Message-IDs are stored in angle brackets so ids with and without them match the same
        // indexed value.
        string? messageId = string.IsNullOrEmpty(m.MessageId)
            ? null
            : (m.MessageId.StartsWith('<') ? m.MessageId : $"<{m.MessageId}>");

        return new MailDocument
        {
            Id = MailDocumentIds.ForNid(storeKey, nid),
            StoreKey = storeKey,
            StoreName = storeName,
            Nid = nid,
            Version = version,
            InternetMessageId = messageId,
            Kind = "mail",
            MessageClass = MessageClass,
            Subject = subject,
            FromName = from?.Name ?? "",
            FromAddress = from?.Address ?? "",
            To = m.To.Mailboxes.Select(x => new Party(x.Name ?? "", x.Address ?? "")).ToList(),
            Cc = m.Cc.Mailboxes.Select(x => new Party(x.Name ?? "", x.Address ?? "")).ToList(),
            Bcc = m.Bcc.Mailboxes.Select(x => new Party(x.Name ?? "", x.Address ?? "")).ToList(),
            Date = DateTime.SpecifyKind(date, DateTimeKind.Local),
            // Stamped so a Modified filter works on mail: a message carries no per-message
            // modified time, so the supplied fallback date stands in for it.
            Modified = DateTime.SpecifyKind(fallbackDate, DateTimeKind.Local),
            FolderPath = folder,
            Body = body ?? "",
            HasAttachments = attachmentNames.Count > 0,
            AttachmentNames = attachmentNames,
            AttachmentText = attachmentText.ToString(),
            ThreadKey = ThreadKey.FromSubject(subject),
            Size = (int)Math.Min(size, int.MaxValue),
            IsRead = isRead,
        };
    }

    /// <summary>The filename an attachment should be indexed and displayed under.</summary>
    public static string NameOf(MimeEntity part) => part switch
    {
        MimePart mp => mp.FileName ?? mp.ContentType?.Name ?? "",
        // An attached message has no filename of its own part.
        MessagePart => "message.eml",
        _ => "",
    };

    /// <summary>
    /// The attachment's size without decoding it, taken from the length of its content stream.
    /// </summary>
    public static long ContentLength(MimePart part)
    {
        // Stream.Length can throw on non-seekable streams; treating that as 0 keeps one bad part
        // from failing the whole message.
        try { return part.Content?.Stream?.Length ?? 0; }
        catch { return 0; }
    }

    /// <summary>
    /// The attachment list the preview shows, with extracted text, without indexing anything.
    /// </summary>
    public static List<AttachmentPreview> PreviewAttachments(MimeMessage message)
    {
        var result = new List<AttachmentPreview>();
        foreach (var part in message.Attachments)
        {
            string name = NameOf(part);
            if (name.Length == 0) continue;
            // An attached message is listed without size or text; only MIME leaf parts are
            // decoded.
            if (part is not MimePart mp) { result.Add(new AttachmentPreview(name, 0, "", "attached message")); continue; }
            long length = ContentLength(mp);
            if (!AttachmentText.IsSupported(name))
                { result.Add(new AttachmentPreview(name, length, "", "preview not available for this file type")); continue; }
            if (length > MaxPreviewBytes)
                { result.Add(new AttachmentPreview(name, length, "", "too large to preview")); continue; }
            // Unlike Map, extraction here is not wrapped in a catch, so a decode or extraction
            // error reaches the caller.
            using var ms = new MemoryStream();
            mp.Content.DecodeTo(ms);
            string text = AttachmentText.Extract(name, ms.ToArray(), MaxPreviewChars);
            // The size shown is the decoded length, which can differ from the encoded length used
            // for the too-large check.
            result.Add(new AttachmentPreview(name, ms.Length, text,
                text.Length == 0 ? "no readable text" : null));
        }
        return result;
    }

    /// <summary>The body, falling back to the tag-stripped HTML the same way indexing does.</summary>
    public static string PreviewBody(MimeMessage message)
    {
        string body = message.TextBody;
        if (string.IsNullOrWhiteSpace(body) && !string.IsNullOrEmpty(message.HtmlBody))
            body = HtmlToText.Convert(message.HtmlBody);
        return body ?? "";
    }
}
