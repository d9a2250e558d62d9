namespace MailSeek.Core.Licensing;

/// <summary>
/// Where the trial's start date lives. Separate from the settings file on purpose: reinstalling
/// must not reset the clock. A store that cannot remember just reports no start date, and the
/// caller treats that as "not running a trial" rather than granting a fresh one.
/// </summary>
public interface ITrialStore
{
    /// <summary>
    /// The tampered output flag lets a caller tell a store that was altered apart from one that
    /// simply has no date.
    /// </summary>
    DateTime? Read(out bool tampered);

    /// <summary>Write the start date. Must not overwrite an existing, readable value.</summary>
    void Write(DateTime startedUtc);
}
