namespace MailSeek.Core.Sources;

/// <summary>The result of acting on a hit in its source. <see cref="Message"/>
/// carries the reason on failure.</summary>
public sealed record ActionOutcome(bool Succeeded, string? Message)
{
    public static ActionOutcome Done(string? message = null) => new(true, message);
    /// <summary>
    /// A cancel counts as success, so the caller reports no failure and carries no message.
    /// </summary>
    public static ActionOutcome Cancelled => new(true, null);
    public static ActionOutcome Failed(string reason) => new(false, reason);
}
