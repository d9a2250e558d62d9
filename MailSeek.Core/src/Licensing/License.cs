namespace MailSeek.Licensing;

public enum LicenseEdition : byte
{
    Standard = 0,
    Pro = 1,
}

public static class LicenseDefaults
{
    /// <summary>
    /// Lifetime updates are written as the last date there is, so the updates check against the
    /// build date needs no case of its own.
    /// </summary>
    public static readonly DateOnly LifetimeUpdatesUntil = DateOnly.MaxValue;
}

/// <summary>What a licence key says, once its signature has been checked.</summary>
/// <param name="UpdatesUntil">The last build date this licence covers.</param>
/// <param name="Expires">After this day the licence stops working altogether; null for never.</param>
public sealed record License(
    string Id, string Name, string Email, LicenseEdition Edition, byte Seats,
    DateOnly Issued, DateOnly UpdatesUntil, DateOnly? Expires)
{
    public string EditionName => Edition == LicenseEdition.Pro ? "Pro" : "Standard";

    public bool HasLifetimeUpdates => UpdatesUntil >= LicenseDefaults.LifetimeUpdatesUntil;

    public string UpdatesText => HasLifetimeUpdates ? "lifetime updates" : $"updates until {UpdatesUntil:d MMM yyyy}";
}
