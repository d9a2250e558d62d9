/*
 * The eight states a store can report during sync, from Unknown to Disabled.
 */
namespace MailSeek.Core.Sync;

public enum StoreState { Unknown, Waiting, Locked, Missing, Indexing, UpToDate, Error, Disabled }
