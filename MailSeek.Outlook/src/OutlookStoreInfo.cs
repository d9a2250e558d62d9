namespace MailSeek.Outlook;

/// <summary>Represents an Outlook data store.</summary>
/// <param name="StoreId">Outlook store entry ID.</param>
/// <param name="DisplayName">User-visible name shown in Outlook.</param>
/// <param name="FilePath">Full path to the store file.</param>
/// <param name="PstProvider">True when the store is a PST file.</param>
public sealed record OutlookStoreInfo(
    string StoreId,
    string DisplayName,
    string FilePath,
    bool PstProvider);
