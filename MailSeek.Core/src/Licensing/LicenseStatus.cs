using MailSeek.Core.Licensing;

namespace MailSeek.Licensing;

/// <summary>Where this installation stands: the state, the licence if one counts, the trial days left and a line for the user.</summary>
public sealed record LicenseStatus(LicenseState State, License? License, int DaysLeft, string Summary)
{
    /// <summary>Searching is allowed in the trial and with a licence that holds its seat; every other state asks for a key.</summary>
    public bool CanSearch => State is LicenseState.Trial or LicenseState.Licensed;
}
