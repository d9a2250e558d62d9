namespace MailSeek.Core.Indexing;

/// <summary>The names of the index's fields, and how free text is spread over them.</summary>
public static class IndexFields
{
    /// <summary>
    /// The update and delete key: AddOrUpdate replaces documents by this term.
    /// </summary>
    public const string Id = "id";
    /// <summary>
    /// Exact store key, not tokenized. StoreText holds the name tokenized for free text.
    /// </summary>
    public const string Store = "store";
    public const string StoreText = "store_t";
    public const string StoreName = "store_name";
    /// <summary>
    /// Stored as a decimal string; DeleteByNid must use the same form.
    /// </summary>
    public const string Nid = "nid";
    public const string Version = "version";
    public const string Kind = "kind";
    public const string MessageClass = "msgclass";
    public const string Subject = "subject";
    public const string Body = "body";
    public const string FromName = "from_name";
    public const string FromAddress = "from_addr";
    /// <summary>
    /// Raw address, stored for display and duplicate keys. FromAddress holds the expanded tokens
    /// for search.
    /// </summary>
    public const string From = "from";
    public const string ToName = "to_name";
    public const string ToAddress = "to_addr";
    public const string To = "to";
    public const string CcName = "cc_name";
    public const string CcAddress = "cc_addr";
    public const string Cc = "cc";
    public const string BccName = "bcc_name";
    public const string BccAddress = "bcc_addr";
    public const string Bcc = "bcc";
    public const string People = "people";
    public const string Address = "addr";
    public const string Folder = "folder";
    /// <summary>
    /// Untokenized for exact folder matches. Folder holds the tokenized text.
    /// </summary>
    public const string FolderExact = "folder_s";
    public const string Attachments = "att";
    public const string AttachmentBody = "attbody";
    public const string Thread = "thread";
    public const string HasAttachments = "hasatt";
    /// <summary>
    /// A range and stored field, present only when a date exists. DateSort is written for every
    /// document, with 0 when there is no date.
    /// </summary>
    public const string Date = "date";
    public const string DateSort = "date_dv";
    public const string Modified = "modified";
    public const string Size = "size";
    public const string Read = "read";
    public const string EntryId = "entryid";
    public const string StoreId = "storeid";
    /// <summary>
    /// CopyKey uses this to fold copies of one message.
    /// </summary>
    public const string MessageId = "msgid";

    /// <summary>Fields holding addresses already expanded by <see cref="AddressTokens"/>; they are
    /// split on whitespace only.</summary>
    public static readonly string[] AddressFields = [FromAddress, ToAddress, CcAddress, BccAddress, Address];

    /// <summary>Where free text is looked for, and how much a match in each field weighs.</summary>
    public static readonly IReadOnlyDictionary<string, float> FreeTextBoosts = new Dictionary<string, float>
    {
        [Subject] = 3f,
        [People] = 2f,
        [Address] = 2f,
        [Attachments] = 1.5f,
        [Body] = 1f,
        [AttachmentBody] = 0.5f,
    };
}
