namespace MailSeek.Licensing;

/// <summary>The result of an activation or takeover: the problem, if any, and what the server said.</summary>
public sealed record ActivationOutcome(
    LicenseProblem Problem, License? License, string Message = "", string? PortalUrl = null, int SeatsUsed = 0, int Seats = 0)
{
    public bool IsValid => Problem == LicenseProblem.None;

    /// <summary>The outcome of a key that failed the offline check, so no server was asked.</summary>
    public static ActivationOutcome From(LicenseCheck check) => new(check.Problem, check.License);
}
