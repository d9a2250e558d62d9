/*
 * Reads one Outlook COM item and builds a MailDocument for the search index. It returns null only
 * when the item's EntryID cannot be read. Map first reads the fields common to all items, then
 * switches on the concrete item type to pick the date, sender, recipients and attachments. Last,
 * it chooses the document id: the node id for PST stores, else an indexed row found by the
 * caller's lookup, else the search key, else the entry id. The helper readers swallow COM failures
 * and hand back empty strings or null, so one bad property degrades the document instead of
 * dropping it. The COM objects taken along the way are released once read.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using MailSeek.Core.Indexing;
using MailSeek.Core.Models;
using MailSeek.Core.Text;
using PropertyAccessor = Microsoft.Office.Interop.Outlook.PropertyAccessor;

namespace MailSeek.Outlook;

/// <summary>
/// Turns a COM item into a mapping-independent <see cref="MailDocument"/>, or
/// <c>null</c> when the item cannot be identified.
/// </summary>
public static class OutlookItemMapper
{
    /// <summary>Identity of the store an item came from, fixed per mailbox store.</summary>
    public sealed record StoreContext(string StoreKey, string StoreName, string StoreId, bool PstProvider);

    /// <summary>
    /// Cheap hints about an item that has just changed, enough to know which
    /// indexed row it is the same item as.
    /// </summary>
    public sealed record LiveItemHints(string? MessageId, string Subject, DateTime? DateUtc, string? FolderPath);

    /// <summary>
    /// Base of the MAPI proptag namespace. Each tag constant below appends a hex tag to it, because
    /// PropertyAccessor.GetProperty takes the whole string.
    /// </summary>
    private const string PropTag = "http://schemas.microsoft.com/mapi/proptag/";

    // Well-known MAPI properties, addressed by their numeric tags because the
    // named forms are not portable across mailbox providers.
    private const string PrSearchKey = PropTag + "0x300B0102";
    private const string PrInternetMessageId = PropTag + "0x1035001F";
    private const string PrSenderSmtp = PropTag + "0x5D01001F";
    private const string PrSentRepresentingSmtp = PropTag + "0x5D02001F";
    private const string PrSmtpAddress = PropTag + "0x39FE001F";
    private const string PrLastModified = PropTag + "0x30080040";
    private const string PrConversationId = PropTag + "0x30130102";
    private const string PrConversationIndex = PropTag + "0x00710102";

    // The caller decides what identifies an existing row. `existingLookup`
    // gets the hints for an item that has no node id and answers with the
    // indexed row it is the same item as, if there is one.
    public static MailDocument? Map(
        object item,
        StoreContext store,
        string folderPath,
        Func<LiveItemHints, SearchIndex.ExistingDocument?>? existingLookup = null,
        AttachmentIndexOptions? attachmentOptions = null)
    {
        string entryId;
        try
        {
            // The entry id is the one read whose failure rejects the item, since it is the
            // last-resort source of the document id further down.
            entryId = (string)((dynamic)item).EntryID;
        }
        catch
        {
            // A damaged item must not fail the whole folder.
            return null;
        }

        // These reads go through SafeStr and SafeDate, so a missing or throwing property gives an
        // empty trimmed string or null, never an exception.
        var subject = SafeStr(() => (string)((dynamic)item).Subject);
        var messageClass = SafeStr(() => (string)((dynamic)item).MessageClass);
        var body = SafeStr(() => (string)((dynamic)item).Body);
        var modified = SafeDate(() => (DateTime?)((dynamic)item).LastModificationTime);
        var created = SafeDate(() => (DateTime?)((dynamic)item).CreationTime);
        // Stays 0 when the item has no readable Size.
        var size = 0;
        try { size = (int)((dynamic)item).Size; } catch { /* not every item reports a size */ }

        // Defaults to read, so item kinds without an UnRead flag are never reported as unread.
        var isRead = true;
        try { isRead = !(bool)((dynamic)item).UnRead; } catch { /* not every item carries the flag */ }

        PropertyAccessor? pa = null;
        try { pa = (PropertyAccessor)((dynamic)item).PropertyAccessor; } catch { /* optional */ }

        // Read before the type switch because the lookup hints further down need it for every item
        // kind.
        string? messageId = ReadMessageId(pa);
        string? searchKey = null;
        if (pa != null)
        {
            try
            {
                // Providers may return the search key as bytes or as a string; both are normalised
                // to uppercase hex so the same item yields the same key. For example, bytes 0A FF
                // become "0AFF".
                var searchKeyValue = pa.GetProperty(PrSearchKey);
                if (searchKeyValue is byte[] sk) searchKey = Convert.ToHexString(sk);
                else if (searchKeyValue is string sks && sks.Length > 0) searchKey = sks.ToUpperInvariant();
            }
            catch { /* optional */ }
        }

        DateTime? date = null;
        string fromName = "", fromAddress = "";
        var to = new List<Party>();
        var cc = new List<Party>();
        var bcc = new List<Party>();
        var attachmentNames = new List<string>();
        var attachmentText = new StringBuilder();
        // When the caller passes no options, every attachment call below uses
        // AttachmentIndexOptions.Off.
        var effectiveAttachmentOptions = attachmentOptions ?? AttachmentIndexOptions.Off;

        // The first matching interop type wins; anything unmatched falls to the late-bound default
        // branch.
        switch (item)
        {
            case Microsoft.Office.Interop.Outlook.MailItem m:
                // An unreadable or out-of-range ReceivedTime comes back null from SafeDate, so
                // SentOn is tried next.
                date = SafeDate(() => m.ReceivedTime) ?? SafeDate(() => m.SentOn);
                // The delegated sender's name comes first and the actual sender's name is only the
                // fallback; the address chain follows the same order and then tries
                // SenderEmailAddress or the Exchange user.
                fromName = SafeStr(() => m.SentOnBehalfOfName);
                if (fromName.Length == 0) fromName = SafeStr(() => m.SenderName);
                fromAddress = Smtp(pa, PrSentRepresentingSmtp) ?? Smtp(pa, PrSenderSmtp) ?? SmtpFromSender(m) ?? "";
                MapRecipients(SafeGet(() => m.Recipients), to, cc, bcc);
                MapAttachments(SafeGet(() => m.Attachments), attachmentNames, effectiveAttachmentOptions, attachmentText);
                break;

            case Microsoft.Office.Interop.Outlook.MeetingItem mi:
                date = SafeDate(() => mi.ReceivedTime) ?? SafeDate(() => mi.SentOn);
                fromName = SafeStr(() => mi.SenderName);
                // For meetings the last fallback is SenderEmailAddress as SafeStr returns it, with
                // no SMTP check.
                fromAddress = Smtp(pa, PrSentRepresentingSmtp) ?? Smtp(pa, PrSenderSmtp) ?? SafeStr(() => mi.SenderEmailAddress);
                MapRecipients(SafeGet(() => mi.Recipients), to, cc, bcc);
                MapAttachments(SafeGet(() => mi.Attachments), attachmentNames, effectiveAttachmentOptions, attachmentText);
                break;

            case Microsoft.Office.Interop.Outlook.AppointmentItem ap:
                date = SafeDate(() => ap.Start);
                fromName = SafeStr(() => ap.Organizer);
                fromAddress = Smtp(pa, PrSentRepresentingSmtp) ?? Smtp(pa, PrSenderSmtp) ?? "";
                MapRecipients(SafeGet(() => ap.Recipients), to, cc, bcc);
                MapAttachments(SafeGet(() => ap.Attachments), attachmentNames, effectiveAttachmentOptions, attachmentText);
                var location = SafeStr(() => ap.Location);
                // The location is prepended to the body so that it is searchable as text.
                if (location.Length > 0) body = "Location: " + location + "\n" + body;
                break;

            case Microsoft.Office.Interop.Outlook.ContactItem c:
                date = modified;
                // Contacts rarely have a subject, so the full name stands in for one. Each
                // non-empty email below becomes a To party under that name.
                if (subject.Length == 0) subject = SafeStr(() => c.FullName);
                fromName = SafeStr(() => c.FullName);
                fromAddress = SafeStr(() => c.Email1Address);
                foreach (var mail in new[] { SafeStr(() => c.Email1Address), SafeStr(() => c.Email2Address), SafeStr(() => c.Email3Address) })
                    if (mail.Length > 0) to.Add(new Party(fromName, mail));
                // Non-empty contact fields are joined one per line and put ahead of the body;
                // blank fields are dropped so no empty lines appear.
                var contactText = string.Join("\n", new[]
                {
                    SafeStr(() => c.CompanyName), SafeStr(() => c.JobTitle),
                    SafeStr(() => c.BusinessTelephoneNumber), SafeStr(() => c.MobileTelephoneNumber),
                    SafeStr(() => c.HomeTelephoneNumber), SafeStr(() => c.BusinessAddress),
                    SafeStr(() => c.HomeAddress), SafeStr(() => c.WebPage),
                }.Where(s => s.Length > 0));
                if (contactText.Length > 0) body = contactText + "\n" + body;
                break;

            case Microsoft.Office.Interop.Outlook.TaskItem t:
                // The due date is used only when its year is after 1900; otherwise the
                // modification time dates the task.
                date = SafeDate(() => t.DueDate) is { } due && due.Year > 1900 ? due : modified;
                fromName = SafeStr(() => t.Owner);
                MapRecipients(SafeGet(() => t.Recipients), to, cc, bcc);
                MapAttachments(SafeGet(() => t.Attachments), attachmentNames, effectiveAttachmentOptions, attachmentText);
                break;

            case Microsoft.Office.Interop.Outlook.PostItem p:
                date = SafeDate(() => p.ReceivedTime) ?? SafeDate(() => p.SentOn);
                fromName = SafeStr(() => p.SenderName);
                fromAddress = Smtp(pa, PrSenderSmtp) ?? SafeStr(() => p.SenderEmailAddress);
                MapAttachments(SafeGet(() => p.Attachments), attachmentNames, effectiveAttachmentOptions, attachmentText);
                break;

            case Microsoft.Office.Interop.Outlook.NoteItem:
                // Notes have no sender or recipients, only the modification time as their date.
                date = modified;
                break;

            case Microsoft.Office.Interop.Outlook.ReportItem rp:
                date = SafeDate(() => rp.CreationTime);
                MapAttachments(SafeGet(() => rp.Attachments), attachmentNames, effectiveAttachmentOptions, attachmentText);
                break;

            default:
                // Unknown item kinds are probed late-bound. Each member may not exist, so every
                // read is wrapped and falls back to the modification time or to empty lists.
                date = SafeDate(() => (DateTime?)((dynamic)item).ReceivedTime)
                    ?? SafeDate(() => (DateTime?)((dynamic)item).SentOn)
                    ?? modified;
                try { fromName = SafeStr(() => (string)((dynamic)item).SenderName); } catch { /* optional */ }
                try
                {
                    // The outer try catches a failed cast or a missing member; a partial recipient
                    // or attachment list is still kept.
                    var recips = (Microsoft.Office.Interop.Outlook.Recipients)((dynamic)item).Recipients;
                    MapRecipients(recips, to, cc, bcc);
                }
                catch { /* optional */ }
                try
                {
                    var atts = (Microsoft.Office.Interop.Outlook.Attachments)((dynamic)item).Attachments;
                    MapAttachments(atts, attachmentNames, effectiveAttachmentOptions, attachmentText);
                }
                catch { /* optional */ }
                break;
        }

        // When no type-specific date was found, the creation time is used, then the modification
        // time; date stays null only if all of them are missing.
        date ??= created ?? modified;

        var kind = MessageKinds.FromMessageClass(messageClass);
        // The subject is used for threading only when the kind is mail; other kinds thread by
        // conversation properties alone.
        var threadKey = ThreadKey.For(
            Bytes(pa, PrConversationId),
            Bytes(pa, PrConversationIndex),
            kind == "mail" ? subject : null);
        // The property accessor is not read after this.
        OutlookInterop.Release(pa);

        // A node id is only derived for PST providers; 0 means the item has none.
        var nid = store.PstProvider ? OutlookInterop.NidFromPstEntryId(entryId) : 0u;

        // Without a node id the item has no key of its own that lasts; ask the
        // index whether it already holds this item before filing it anew.
        SearchIndex.ExistingDocument? existing = nid == 0 && existingLookup != null
            ? existingLookup(new LiveItemHints(messageId, subject, ToUtc(date), folderPath))
            : null;

        string id;
        // Id precedence, for example: a PST item with a node id takes the node-id key; a non-PST
        // item found by the lookup reuses the indexed row's id; otherwise a usable search key is
        // used, and the entry id is the last resort.
        if (nid != 0) id = MailDocumentIds.ForNid(store.StoreKey, nid);
        else if (existing is { } known)
        {
            // Keep the row the index already holds; filing the item again under
            // another key would leave the first row behind as a second copy.
            id = known.Id;
            // The node id is taken from the existing row so the rebuilt document matches it field
            // for field.
            nid = known.Nid;
        }
        else if (MailDocumentIds.IsUsableSearchKey(searchKey)) id = MailDocumentIds.ForSearchKey(store.StoreKey, searchKey!);
        else id = MailDocumentIds.ForEntryId(store.StoreKey, entryId);

        // The version is the UTC modification time in ticks, truncated to whole seconds to match
        // how the index stores it.
        var version = RoundToSeconds(SearchIndex.ToUtcTicks(ToUtc(modified)));

        // A blank message id is stored as null. HasAttachments counts only named, non-hidden
        // attachments, because those are the only ones added to attachmentNames.
        return new MailDocument
        {
            Id = id,
            StoreKey = store.StoreKey,
            StoreName = store.StoreName,
            Nid = nid,
            Version = version,
            EntryId = entryId,
            StoreId = store.StoreId,
            InternetMessageId = string.IsNullOrWhiteSpace(messageId) ? null : messageId!.Trim(),
            Kind = kind,
            MessageClass = messageClass,
            ThreadKey = threadKey,
            AttachmentText = attachmentText.ToString(),
            Subject = subject,
            FromName = fromName,
            FromAddress = fromAddress,
            To = to,
            Cc = cc,
            Bcc = bcc,
            Date = ToUtc(date),
            Modified = ToUtc(modified),
            FolderPath = folderPath,
            Body = TextUtil.NormalizeWhitespace(body),
            HasAttachments = attachmentNames.Count > 0,
            AttachmentNames = attachmentNames,
            Size = size,
            IsRead = isRead,
        };
    }

    /// <summary>
    /// The index stores modification times at second resolution, so anything
    /// compared with one must be compared at that resolution.
    /// </summary>
    public static long RoundToSeconds(long ticks) => ticks - ticks % TimeSpan.TicksPerSecond;

    /// <summary>
    /// Accepts either a PropertyAccessor or an item that exposes one; any failure along the way
    /// yields null.
    /// </summary>
    public static string? ReadMessageId(object item)
    {
        try
        {
            var pa = item as PropertyAccessor ?? (PropertyAccessor)((dynamic)item).PropertyAccessor;
            return ReadMessageId(pa);
        }
        catch
        {
            return null;
        }
    }

    private static string? ReadMessageId(PropertyAccessor? pa)
    {
        if (pa == null) return null;
        try
        {
            // Values that are not strings or that are blank give null; otherwise the id comes back
            // trimmed.
            return pa.GetProperty(PrInternetMessageId) is string v && !string.IsNullOrWhiteSpace(v)
                ? v.Trim()
                : null;
        }
        catch
        {
            return null;
        }
    }

    private static void MapRecipients(
        Microsoft.Office.Interop.Outlook.Recipients? recipients,
        List<Party> to, List<Party> cc, List<Party> bcc)
    {
        if (recipients == null) return;
        try
        {
            // COM collections are 1-based, so the loop runs from 1 through Count inclusive.
            var count = recipients.Count;
            for (var i = 1; i <= count; i++)
            {
                Microsoft.Office.Interop.Outlook.Recipient? r = null;
                try
                {
                    r = recipients[i];
                    var name = SafeStr(() => r.Name);
                    // Prefer the SMTP-typed properties; Address is the raw transport value
                    // and for a room or distribution list it is an X500 DN.
                    string? address = null;
                    try
                    {
                        // The recipient's SMTP-address property is tried before any other source.
                        if (r.PropertyAccessor?.GetProperty(PrSmtpAddress) is string s) address = s;
                    }
                    catch { /* optional */ }
                    if (string.IsNullOrEmpty(address))
                    {
                        address = SafeStr(() => r.Address);
                        // When Address is not SMTP-shaped, the Exchange user's primary SMTP
                        // address is asked for; the raw address is kept if that gives null.
                        if (!TextUtil.LooksLikeSmtp(address))
                        {
                            try { address = r.AddressEntry?.GetExchangeUser()?.PrimarySmtpAddress ?? address; }
                            catch { /* optional */ }
                        }
                    }
                    // Addresses that do not look like SMTP are stored as empty. A party is dropped
                    // only when both its name and its address are empty.
                    var party = new Party(name, TextUtil.LooksLikeSmtp(address) ? address : "");
                    if (party.Name.Length == 0 && party.Address.Length == 0) continue;

                    // Type is read as the mail recipient enum for every item kind; any value other
                    // than CC or BCC lands in To.
                    switch ((Microsoft.Office.Interop.Outlook.OlMailRecipientType)r.Type)
                    {
                        case Microsoft.Office.Interop.Outlook.OlMailRecipientType.olCC: cc.Add(party); break;
                        case Microsoft.Office.Interop.Outlook.OlMailRecipientType.olBCC: bcc.Add(party); break;
                        default: to.Add(party); break;
                    }
                }
                finally
                {
                    // Runs even after continue, so every recipient fetched is released.
                    OutlookInterop.Release(r);
                }
            }
        }
        catch
        {
            // Partial recipient lists are better than none.
        }
        finally { OutlookInterop.Release(recipients); }
    }

    private static void MapAttachments(
        Microsoft.Office.Interop.Outlook.Attachments? attachments,
        List<string> names,
        AttachmentIndexOptions options,
        StringBuilder text)
    {
        // A null collection from SafeGet leaves all three lists untouched.
        if (attachments == null) return;
        try
        {
            var count = attachments.Count;
            for (var i = 1; i <= count; i++)
            {
                Microsoft.Office.Interop.Outlook.Attachment? a = null;
                try
                {
                    // Same 1-based indexing as the recipient loop.
                    a = attachments[i];

                    // Skip inline embedded images (signature logos, inline graphics).
                    var hidden = false;
                    try
                    {
                        if (a.PropertyAccessor?.GetProperty(PropTag + "0x7FFE000B") is bool hid) hidden = hid;
                    }
                    catch { /* optional */ }
                    // Hidden attachments are skipped entirely: they are neither named nor
                    // extracted, and they do not count toward HasAttachments.
                    if (hidden) continue;

                    var fileName = SafeStr(() => a.FileName);
                    // The name falls back to DisplayName; attachments with neither are skipped.
                    if (fileName.Length == 0) fileName = SafeStr(() => a.DisplayName);
                    if (fileName.Length == 0) continue;
                    names.Add(fileName);

                    // The budget is checked before each attachment, so extraction stops once the
                    // text reaches the per-message cap.
                    if (options.Enabled && text.Length < options.MaxCharsPerMessage)
                        AppendAttachmentText(a, fileName, options, text);
                }
                finally
                {
                    OutlookInterop.Release(a);
                }
            }
        }
        catch
        {
            // Attachments are best effort.
        }
        finally { OutlookInterop.Release(attachments); }
    }

    /// <summary>
    /// Writes an attachment to a temp file and lifts its text.
    /// </summary>
    private static void AppendAttachmentText(Microsoft.Office.Interop.Outlook.Attachment a, string name, AttachmentIndexOptions options, StringBuilder into)
    {
        try
        {
            // by-reference attachments and embedded messages have no payload to read.
            if (a.Type != Microsoft.Office.Interop.Outlook.OlAttachmentType.olByValue) return;

            // Size stays 0 when unreadable, and options.Accepts judges the attachment on that
            // value.
            long size = 0;
            try { size = a.Size; } catch { /* optional */ }
            if (!options.Accepts(name, size)) return;

            // A GUID file name keeps two attachments with the same name from colliding, while the
            // original extension is kept.
            var path = Path.Combine(Path.GetTempPath(), "AllMailFound", Guid.NewGuid().ToString("N") + Path.GetExtension(name));
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            try
            {
                a.SaveAsFile(path);
                // The limit is the remaining budget but never below 1000. For example, a 50000 cap
                // with 49500 used gives Max(1000, 500) = 1000, so the total can pass the cap by up
                // to that amount.
                var extracted = AttachmentText.Extract(name, File.ReadAllBytes(path), Math.Max(1000, options.MaxCharsPerMessage - into.Length));
                if (extracted.Length == 0) return;
                // Entries are separated by a newline, and each one starts with its file name on a
                // line of its own.
                if (into.Length > 0) into.Append('\n');
                into.Append(name).Append('\n').Append(extracted);
            }
            finally
            {
                // The temp file is removed in finally even when extraction throws; a failed delete
                // is ignored.
                try { File.Delete(path); } catch { /* nothing more to do */ }
            }
        }
        catch
        {
            // An unreadable attachment must not cost the message its body.
        }
    }

    /// <summary>
    /// Binary properties may come back as bytes or as a hex string; both become a byte array, and
    /// anything else gives null.
    /// </summary>
    private static byte[]? Bytes(PropertyAccessor? pa, string tag)
    {
        if (pa == null) return null;
        try
        {
            var v = pa.GetProperty(tag);
            if (v is byte[] b) return b;
            return v is string s ? ThreadKey.FromHex(s) : null;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Returns the property only when it looks like an SMTP address, so each caller can chain to
    /// its next source with ??.
    /// </summary>
    private static string? Smtp(PropertyAccessor? pa, string tag)
    {
        if (pa == null) return null;
        try
        {
            var v = pa.GetProperty(tag) as string;
            return TextUtil.LooksLikeSmtp(v) ? v : null;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Uses SenderEmailAddress when it is SMTP-shaped; otherwise it asks the sender's Exchange user
    /// for its primary SMTP address and releases the entry afterwards.
    /// </summary>
    private static string? SmtpFromSender(Microsoft.Office.Interop.Outlook.MailItem mail)
    {
        try
        {
            var smtp = mail.SenderEmailAddress;
            if (TextUtil.LooksLikeSmtp(smtp)) return smtp;
            var entry = mail.Sender;
            if (entry == null) return null;
            try
            {
                return entry.GetExchangeUser()?.PrimarySmtpAddress;
            }
            finally
            {
                OutlookInterop.Release(entry);
            }
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Turns null into an empty string and trims the result, so callers can test Length without a
    /// null check.
    /// </summary>
    private static string SafeStr(Func<string?> get)
    {
        try { return (get() ?? "").Trim(); }
        catch { return ""; }
    }

    private static DateTime? SafeDate(Func<DateTime?> get)
    {
        try
        {
            var d = get();
            // Dates outside the years 1900 to 4000 count as missing. For example,
            // DateTime.MinValue (year 1) and a year-4501 value both give null.
            if (d is not { Year: >= 1900 and <= 4000 }) return null;
            return d;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Returns null instead of throwing, so the Map helpers receive null and return early.
    /// </summary>
    private static T? SafeGet<T>(Func<T?> get) where T : class
    {
        try { return get(); }
        catch { return null; }
    }

    /// <summary>
    /// An Unspecified kind is treated as local time. For example, an Unspecified 10:00 on a UTC+2
    /// machine becomes 08:00 UTC.
    /// </summary>
    private static DateTime? ToUtc(DateTime? d) => d is not { } value ? null : value.Kind switch
    {
        DateTimeKind.Utc => value,
        DateTimeKind.Local => value.ToUniversalTime(),
        _ => DateTime.SpecifyKind(value, DateTimeKind.Local).ToUniversalTime(),
    };
}
