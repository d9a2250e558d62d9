namespace MailSeek.Core.Search;

using System.Globalization;

/// <summary>
/// A fully-resolved search request. Date bounds are absolute local [start, end) range endpoints;
/// relative phrases are turned into absolute dates before we get here. Items with no parseable
/// date (calendar items etc.) are excluded whenever either bound is set.
/// </summary>
public sealed class SearchRequest
{
    /// <summary>Free text, possibly with field prefixes, date phrases and quotes — see SearchQueryBuilder.</summary>
    public string Query
    {
        get; set;
    } = "";

    /// <summary>Inclusive start of the date range, or null for no lower bound.</summary>
    public DateTime? From
    {
        get; set;
    }

    /// <summary>Exclusive end of the date range, or null for no upper bound.</summary>
    public DateTime? To
    {
        get; set;
    }

    /// <summary>Optional single Store.Key filter.</summary>
    public string? StoreKey
    {
        get; set;
    }

    /// <summary>Optional Store.Key filter (any of).</summary>
    public IReadOnlyCollection<string> StoreKeys
    {
        get; set;
    } = Array.Empty<string>();

    /// <summary>Only items under this folder path prefix (case-insensitive).</summary>
    public string? Folder
    {
        get; set;
    }

    /// <summary>Only items with (true) or without (false) attachments. Null = no filter.</summary>
    public bool? HasAttachments
    {
        get; set;
    }

    /// <summary>Only items of this kind: mail, email, meeting, appointment, contact, note, task.</summary>
    public string? Kind
    {
        get; set;
    }

    /// <summary>IPM message classes to include; empty means all.</summary>
    public IReadOnlyCollection<string> Kinds
    {
        get; set;
    } = Array.Empty<string>();

    /// <summary>Result ordering.</summary>
    public SortMode Sort
    {
        get; set;
    }

    /// <summary>Results to skip before the first one returned.</summary>
    public int Skip
    {
        get; set;
    }

    /// <summary>Maximum results to return.</summary>
    public int Take
    {
        get; set;
    } = 200;

    /// <summary>Collapse redundant copies of the same message into one hit (default on).</summary>
    public bool HideDuplicates
    {
        get; set;
    } = true;

    /// <summary>
    /// The user's own email addresses, for sent-by-me matching — usually
    /// <c>Mailboxes.OwnAddresses</c>.
    /// </summary>
    public IReadOnlyCollection<string> OwnAddresses
    {
        get; set;
    } = Array.Empty<string>();

    /// <summary>
    /// Inbox/Sent scoping for the sidebar's top-level mailbox views; the default applies
    /// no scoping.
    /// </summary>
    public MailDirection Direction
    {
        get; set;
    }
}

/// <summary>
/// Folders that confuse dedupe, attachment, and duplicate-rate analysis: Gmail copies every
/// conversation under virtual views like [Gmail]\All Mail rather than moving it, so left in
/// they inflate message counts and report large numbers of "duplicates". Matching is
/// case-insensitive.
///
/// The crawler uses this to leave the folders out entirely; analysis queries use it for
/// results already in an index built before that.
/// </summary>
public static class MailFolders
{
    /// <summary>True when a folder path is a Gmail label view rather than a real folder.</summary>
    public static bool IsLabelFolder(string? folderPath)
    {
        if (string.IsNullOrEmpty(folderPath))
        {
            return false;
        }

        // The [Gmail] container, and [Google Mail] on older accounts — always noise.
        if (folderPath.Contains("[Gmail]", StringComparison.OrdinalIgnoreCase)
            || folderPath.Contains("[Google Mail]", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        // Gmail's virtual views can also appear outside the [Gmail] container. Deliberately
        // not Drafts/Trash/Spam/Outbox/Deleted Items/Junk/Sent, which are ordinary mailbox folders.
        int slash = folderPath.LastIndexOf('\\');
        string leaf = slash < 0 ? folderPath : folderPath[(slash + 1)..];
        foreach (string name in LabelLeafNames)
        {
            // Case-insensitive exact match on the leaf: a real folder that merely contains
            // one of these words is not a label view.
            if (leaf.Equals(name, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Gmail's label-view leaves: each is a virtual view over mail that also lives elsewhere,
    /// so including them would count that mail again.
    /// </summary>
    static readonly string[] LabelLeafNames = { "All Mail", "Important", "Starred", "Unread", "Archive", "Category", "Categories" };
}

/// <summary>One result row; everything needed to both display it and open it in Outlook.</summary>
public sealed class SearchHit
{
    /// <summary>PST message internal ID (PR_LTP_ROW_ID) — NID fallback when the entry ID can't resolve.</summary>
    public uint Nid
    {
        get; init;
    }

    /// <summary>Outlook entry ID (hex) — stable across sessions; resolves in Outlook via Session.GetItemFromID.</summary>
    public string? EntryId
    {
        get; init;
    }

    /// <summary>Owning Outlook store ID, required alongside the entry ID to resolve the item via GetItemFromID.</summary>
    public string? StoreId
    {
        get; init;
    }

    /// <summary>Internet Message-ID header, when known.</summary>
    public string? InternetMessageId
    {
        get; init;
    }

    /// <summary>PK_ID in the Lucene index — the internal unique key (entryid|folder|instancekey).</summary>
    public string Id
    {
        get; init;
    } = "";

    /// <summary>Stable store key — the filter value for search and the grouping subtitle.</summary>
    public string StoreKey
    {
        get; init;
    } = "";

    /// <summary>Owning store name (the top of the PST folder tree).</summary>
    public string StoreName
    {
        get; init;
    } = "";

    /// <summary>Owning store's disambiguated display name — set by search post-processing (<c>Labels.Apply</c>).</summary>
    public string StoreLabel
    {
        get; set;
    } = "";

    /// <summary>Item type from its IPM message class: mail, email, meeting, appointment, contact, note, task.</summary>
    public string Kind
    {
        get; init;
    } = "mail";

    /// <summary>The MAPI message class — IPM.Note, IPM.Schedule.Meeting.Request, IPM.Contact, IPM.StickyNote…</summary>
    public string MessageClass
    {
        get; init;
    } = "";

    /// <summary>Delivery date; null for items with no meaningful date (contacts, notes).</summary>
    public DateTime? Date
    {
        get; init;
    }

    /// <summary>Last-modified date — searchable ("modified:"); null when unknown.</summary>
    public DateTime? Modified
    {
        get; init;
    }

    /// <summary>Subject as indexed.</summary>
    public string Subject
    {
        get; init;
    } = "";

    /// <summary>Subject with match markers, when the query matched text inside it.</summary>
    public string? SubjectHighlighted
    {
        get; init;
    } = "";

    /// <summary>Sender's display name.</summary>
    public string FromName
    {
        get; init;
    } = "";

    /// <summary>Sender's email address.</summary>
    public string FromAddress
    {
        get; init;
    } = "";

    /// <summary>Display line for the sender: the name if we have one, else the address.</summary>
    public string FromDisplay
        => !string.IsNullOrEmpty(FromName) ? FromName : FromAddress;

    /// <summary>"To" recipients, as indexed (display names and addresses).</summary>
    public string To
    {
        get; init;
    } = "";

    /// <summary>"Cc" recipients, as indexed.</summary>
    public string Cc
    {
        get; init;
    } = "";

    /// <summary>"Bcc" recipients, as indexed.</summary>
    public string Bcc
    {
        get; init;
    } = "";

    /// <summary>Folder path inside the store (e.g. "Inbox/Projects"). Prefix with the owning store name for display.</summary>
    public string FolderPath
    {
        get; init;
    } = "";

    /// <summary>Attachment file names (archive entry leaf names included).</summary>
    public string[] AttachmentNames
    {
        get; init;
    } = Array.Empty<string>();

    /// <summary>True when the MAPI HasAttachment flag is set.</summary>
    public bool HasAttachments
    {
        get; init;
    }

    /// <summary>Conversation-root entry ID (base64 normalized subject when unknown) — for thread/analysis queries.</summary>
    public string ThreadKey
    {
        get; init;
    } = "";

    /// <summary>Approximate item size in bytes.</summary>
    public int Size
    {
        get; init;
    }

    /// <summary>Lucene relevance score (higher is more relevant), for relevance-sorted results.</summary>
    public float Score
    {
        get; init;
    }

    /// <summary>False when the message was unread when indexed.</summary>
    public bool IsRead
    {
        get; init;
    } = true;

    /// <summary>
    /// A highlighted body excerpt around the hit's best match, or empty when nothing here
    /// is a body hit.
    /// </summary>
    public string? Snippet
    {
        get; init;
    } = "";

    /// <summary>
    /// The message body (decoded plain text), populated on demand rather than stored in the
    /// index. Null when it has not been loaded or the item has no usable body.
    /// </summary>
    public string? Body
    {
        get; set;
    }

    /// <summary>
    /// Merged text of the message's attachments, populated on demand rather than stored in
    /// the index. Null when none of the attachments had usable text.
    /// </summary>
    public string? AttachmentText
    {
        get; set;
    }

    /// <summary>Short sender label: "Me" for sent-by-me rows, otherwise the sender display line.</summary>
    public string SenderLabel
        => IsFromMe ? "Me" : FromDisplay;

    /// <summary>
    /// Compact sender badge letter: "ME" for sent-by-me rows, otherwise up to two initials
    /// from the sender display name (see <see cref="ResultDisplay.Initials"/>).
    /// </summary>
    public string Initials
        => ResultDisplay.Initials(FromDisplay, IsFromMe);

    /// <summary>
    /// Short date for the list row: HH:mm today, weekday within the last week, day/month this
    /// year, full date otherwise — see <see cref="ResultDisplay.ShortDate"/>.
    /// </summary>
    public string DateShort
        => ResultDisplay.ShortDate(Date, DateTime.Now, CultureInfo.CurrentCulture);

    /// <summary>The containing folder's leaf name ("Projects" of "Inbox/Projects").</summary>
    public string FolderLeaf
    {
        get
        {
            if (string.IsNullOrEmpty(FolderPath))
            {
                return "";
            }

            // Both separators are accepted, since stored paths may use either.
            int slash = FolderPath.LastIndexOfAny(new[] { '\\', '/' });
            return slash < 0 ? FolderPath : FolderPath[(slash + 1)..];
        }
    }

    /// <summary>
    /// True when this message was sent by one of the user's own addresses or sits in a
    /// sent-ish folder (see <see cref="ResultDisplay.IsSentByUser"/>) — set by search
    /// post-processing rather than indexed.
    /// </summary>
    public bool IsFromMe
    {
        get; set;
    }

    /// <summary>
    /// Compact attachment indicator for the list row: a count when the attachment names
    /// are known, "1" when only the HasAttachments flag is set, empty when the message has none.
    /// </summary>
    public string AttachmentCountText
        => AttachmentNames.Length == 0
            ? (HasAttachments ? "1" : "")
            : AttachmentNames.Length.ToString();

    /// <summary>
    /// Duplicate count for this hit ("2 more copies"), as a standalone label for the list row.
    /// </summary>
    public string CopiesText
        => DuplicateCount switch
        {
            0 => "",
            1 => "1 more copy",
            _ => $"{DuplicateCount} more copies",
        };

    /// <summary>Number of additional identical copies collapsed into this hit (0 = unique).</summary>
    public int DuplicateCount
    {
        get; set;
    }

    /// <summary>
    /// Highlight start marker — a control character (SOH) that never occurs in real mail
    /// text, so the markup cannot collide with the text it marks.
    /// </summary>
    public static readonly string HighlightStart = "\x01";

    /// <summary>
    /// Highlight end marker — a control character (STX); see <see
    /// cref="HighlightStart"/>.
    /// </summary>
    public static readonly string HighlightEnd = "\x02";
}

/// <summary>
/// One search result page. <see cref="TotalHits"/> is the number of matches, while
/// <see cref="Hits"/> is capped at the request's <c>Take</c>; <see cref="Collapsed"/> counts
/// duplicate copies folded into other hits.
/// </summary>
public sealed record SearchResponse(IReadOnlyList<SearchHit> Hits, int TotalHits, TimeSpan Elapsed, string ParsedQuery, int Collapsed = 0);
