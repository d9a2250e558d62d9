/*
 * Opens a mail store file with XstReader, searches its folder tree depth-first for the folder with
 * the highest content count, and prints that folder's name and size. Then, for up to the requested
 * number of its messages, it prints each property in the Tags table on its own line, followed by a
 * recipient count and the attachment and read flags. It returns 1 when the root has no subfolders,
 * otherwise 0.
 */
using System;
using System.Linq;
using XstReader;
using XstReader.ElementProperties;

namespace MailSeek.Cli;

/// <summary>
/// Dumps a fixed list of well-known property tags of the first N messages of the largest folder.
/// Each tag is shown as absent/null, as binary length plus a hex prefix, as string length with a
/// masked value (length only for body, html and message id), as a date, or as type and value.
/// </summary>
internal static class PropsCommand
{
    /// <summary>
    /// Entries print in this order. The Name strings also drive formatting: Body, Html and
    /// MessageId are matched by name below so that only their length is shown, and renaming them
    /// would expose their text.
    /// </summary>
    private static readonly (string Name, PropertyCanonicalName Tag)[] Tags =
    {
        ("SearchKey", PropertyCanonicalName.PR_SEARCH_KEY),
        ("EntryId", PropertyCanonicalName.PR_ENTRYID),
        ("SourceKey", PropertyCanonicalName.PR_SOURCE_KEY),
        ("ChangeKey", PropertyCanonicalName.PR_CHANGE_KEY),
        ("RecordKey", PropertyCanonicalName.PR_RECORD_KEY),
        ("MessageId", PropertyCanonicalName.PR_INTERNET_MESSAGE_ID),
        ("LastMod", PropertyCanonicalName.PR_LAST_MODIFICATION_TIME),
        ("RowVer", PropertyCanonicalName.PR_LTP_ROW_VER),
        ("RowId", PropertyCanonicalName.PR_LTP_ROW_ID),
        ("MsgClass", PropertyCanonicalName.PR_MESSAGE_CLASS),
        ("Body", PropertyCanonicalName.PR_BODY),
        ("Html", PropertyCanonicalName.PR_HTML),
        ("Rtf", PropertyCanonicalName.PR_RTF_COMPRESSED),
        ("NativeBody", PropertyCanonicalName.PR_NATIVE_BODY),
        ("SenderSmtp", PropertyCanonicalName.PR_SENDER_SMTP_ADDRESS),
        ("SentRepSmtp", PropertyCanonicalName.PR_SENT_REPRESENTING_SMTP_ADDRESS),
        ("SenderEmail", PropertyCanonicalName.PR_SENDER_EMAIL_ADDRESS),
        ("SentRepEmail", PropertyCanonicalName.PR_SENT_REPRESENTING_EMAIL_ADDRESS),
    };

    public static int Run(string path, int count)
    {
        using var xst = new XstFile(path) { ProcessSignedOrEncryptedOnLoad = false };
        XstFolder? biggest = null;
        // Only descendants of the root are compared, never the root itself. Because the test is
        // strictly greater, the first folder found keeps a tie.
        void Find(XstFolder s)
        {
            foreach (var f in s.Folders)
            {
                if (biggest == null || f.ContentCount > biggest.ContentCount) biggest = f;
                Find(f);
            }
        }
        Find(xst.RootFolder);
        if (biggest == null) { Console.WriteLine("no folders"); return 1; }

        Console.WriteLine($"Folder '{biggest.DisplayName}' ({biggest.ContentCount:N0} items)");
        int seen = 0;
        foreach (var msg in biggest.GetMessages())
        {
            Console.WriteLine($"--- message nid=0x{msg.NidValue:X}");
            foreach (var (name, tag) in Tags)
            {
                string shown;
                try
                {
                    // A missing property gives "-". Any exception while reading a tag is caught so
                    // that it prints as ERR and the remaining tags are still dumped.
                    var p = msg.Properties[tag];
                    if (p == null) shown = "-";
                    else
                    {
                        // Binary values show at most 24 bytes. For example, a 40-byte key prints
                        // as bin[40], then 48 hex digits, then an ellipsis.
                        var v = p.Value;
                        shown = v switch
                        {
                            null => "null",
                            byte[] b => $"bin[{b.Length}] {Convert.ToHexString(b, 0, Math.Min(b.Length, 24))}{(b.Length > 24 ? "…" : "")}",
                            string s => name is "Body" or "Html" or "MessageId" ? $"str[{s.Length}]" : $"str[{s.Length}] {Mask(s)}",
                            DateTime d => $"{d:u} kind={d.Kind}",
                            _ => $"{v.GetType().Name} {v}",
                        };
                    }
                }
                catch (Exception ex)
                {
                    shown = "ERR " + ex.Message;
                }
                Console.WriteLine($"  {name,-12} {shown}");
            }
            // recipients + attachment flags
            int recipientCount = 0;
            // Recipients flagged as generated from message properties are not counted. If reading
            // them throws, the count stays at 0.
            try { recipientCount = msg.Recipients.Items.Count(r => !r.IsGeneratedFromMessageProperties); } catch { }
            Console.WriteLine($"  {"Recipients",-12} {recipientCount}  HasAttach={msg.HasAttachments}  IsRead={msg.IsRead}");
            // The check runs after printing, so a count of 0 or less still dumps one message.
            if (++seen >= count) break;
        }
        return 0;
    }

    /// <summary>
    /// Strings of up to 4 characters are printed as they are. Longer ones keep their first 3
    /// characters plus at most 10 stars: an 11-character value gets 8 stars, and a 30-character
    /// value gets 10.
    /// </summary>
    private static string Mask(string s) => s.Length > 4 ? s[..3] + new string('*', Math.Min(s.Length - 3, 10)) : s;
}
