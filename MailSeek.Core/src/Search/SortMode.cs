namespace MailSeek.Core.Search;

/// <summary>
/// The names match the sort strings the search tool accepts, compared without regard to case.
/// </summary>
public enum SortMode { Newest, Oldest, Relevance }

/// <summary>Which mail a search keeps, by how the store filed it: Inbox, Sent, everything.</summary>
public enum MailDirection { Both, Received, Sent }
