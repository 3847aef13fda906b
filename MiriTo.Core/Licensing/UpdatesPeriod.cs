namespace MiriTo.Core.Licensing;

/// <summary>
/// Which releases a licence's update period covers. A release dated on or before the last day of
/// the period is one the licence already paid for; a later one needs the period renewed.
/// </summary>
public static class UpdatesPeriod
{
    /// <summary>True when the period covers the release. No end date, or no release date, counts as covered.</summary>
    public static bool Covers(DateTimeOffset? until, DateOnly? released)
    {
        if (until is null || released is null) return true;
        // The whole last day is covered, read in UTC so the answer is the same in every time zone.
        return released.Value <= DateOnly.FromDateTime(until.Value.UtcDateTime);
    }

    /// <summary>The sentence shown when a release falls after the period.</summary>
    public static string NotCovered(string version, DateOnly released, DateTimeOffset until)
    {
        var name = string.IsNullOrWhiteSpace(version) ? "This version" : "MiriTo Backup " + version;
        return $"{name} was released on {released:yyyy-MM-dd}, after this licence's updates ended on " +
               $"{until.UtcDateTime:yyyy-MM-dd}. Renew the licence's updates to install it; the version " +
               "installed now keeps working.";
    }
}
