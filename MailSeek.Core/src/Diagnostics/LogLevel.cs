/*
 * Severity levels for logging, ordered from Debug up to Error.
 */
namespace MailSeek.Core.Diagnostics;

public enum LogLevel { Debug, Info, Warn, Error }
