namespace MailSeek.Core.Licensing;

public enum LicenseState
{
    /// <summary>In the trial window.</summary>
    Trial,
    /// <summary>The trial has run out and there is no licence.</summary>
    TrialExpired,
    /// <summary>A valid licence, activated on this machine.</summary>
    Licensed,
    /// <summary>A valid licence whose activation has lapsed.</summary>
    LicenseExpired,
    /// <summary>The licence works but the user has no updates any more, and this build is newer.</summary>
    UpdatesLapsed,
    /// <summary>The licence did not verify: tampered with, or signed by another product's key.</summary>
    LicenseInvalid,
    /// <summary>
    /// The signed licence is fine, but its binding has never been confirmed on an activation
    /// server. A copied machine id makes the binding pass locally and fail at activation, so this
    /// machine merely acting like one stays here instead of becoming fully licensed offline.
    /// </summary>
    NotActivated,
    /// <summary>
    /// No comment is given on what this state means here.
    /// </summary>
    ActivationStale,
}
