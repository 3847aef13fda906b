using MiriTo.Contracts;

namespace MiriTo.Core.Licensing;

/// <summary>The names customers see, once.</summary>
public static class EditionNames
{
    /// <summary>
    /// Any value other than Datacenter or Server shows as Solo, including values outside the enum.
    /// </summary>
    public static string Display(this Edition edition) => edition switch
    {
        Edition.Datacenter => "Datacenter edition",
        Edition.Server => "Server edition",
        _ => "Solo edition",
    };

    /// <summary>
    /// Matching ignores case and spaces. Null, empty or unknown text gives Solo, and "enterprise"
    /// and "standard" are accepted as other names.
    /// </summary>
    public static Edition Parse(string? value) => value?.Trim().ToLowerInvariant() switch
    {
        "datacenter" or "enterprise" => Edition.Datacenter,
        "server" or "standard" => Edition.Server,
        _ => Edition.Solo,
    };

    /// <summary>
    /// The token parses back to the same edition: Datacenter gives "datacenter", which Parse maps
    /// to Datacenter.
    /// </summary>
    public static string ToToken(this Edition edition) => edition.ToString().ToLowerInvariant();
}

/// <summary>
/// What a licence allows, decided in one place. Solo keeps two jobs, one file set and one
/// destination per job.
/// </summary>
public sealed class FeatureGate
{
    public FeatureGate(Edition edition) => Edition = edition;

    public Edition Edition { get; }

    public bool IsSolo => Edition == Edition.Solo;
    /// <summary>
    /// This depends on the enum order, which must keep Server below Datacenter and Solo below both.
    /// </summary>
    public bool IsServerOrBetter => Edition >= Edition.Server;
    public bool IsDatacenter => Edition == Edition.Datacenter;

    /// <summary>Two databases on Solo; Server and Datacenter have no limit.</summary>
    public int MaxDatabases => Edition switch
    {
        Edition.Datacenter or Edition.Server => int.MaxValue,
        _ => 2,
    };

    /// <summary>Two jobs on Solo; no limit above it.</summary>
    public int MaxJobs => IsSolo ? 2 : int.MaxValue;
    public int MaxFileSets => IsSolo ? 1 : int.MaxValue;

    /// <summary>What one file set may hold on Solo; no limit above it.</summary>
    public long MaxFileSetBytes => IsSolo ? SoloMaximumBytes : long.MaxValue;

    /// <summary>How many destinations one job sends to: one on Solo, three on Server, no limit
    /// on Datacenter.</summary>
    public int MaxDestinationsPerJob => Edition switch
    {
        Edition.Datacenter => int.MaxValue,
        Edition.Server => 3,
        _ => 1,
    };

    /// <summary>
    /// Every edition gets these two capabilities regardless of licence.
    /// </summary>
    public bool BackgroundService => true;
    public bool DifferentialBackups => IsServerOrBetter;
    public bool EmailNotifications => IsServerOrBetter;
    public bool Webhooks => IsServerOrBetter;
    public bool PrePostCommands => IsServerOrBetter;
    public bool EventLogIntegration => IsServerOrBetter;
    public bool MinimumRetentionAge => IsServerOrBetter;
    public bool LogBackups => IsDatacenter;
    public bool PointInTimeRestore => IsDatacenter;
    public bool RestoreDrills => IsDatacenter;
    public bool EngineVerification => true;
    public bool ImmutableStorage => IsDatacenter;
    public bool GfsRetention => IsDatacenter;
    public bool BandwidthThrottling => IsDatacenter;
    public bool SshTunnel => IsDatacenter;
    public bool FleetView => IsDatacenter;

    /// <summary>
    /// Server and above allow every destination kind. Solo allows only the three listed below.
    /// </summary>
    public bool AllowsDestination(DestinationKind kind) =>
        IsServerOrBetter || SoloDestinations.Contains(kind);

    private static readonly HashSet<DestinationKind> SoloDestinations = new()
    {
        DestinationKind.LocalFolder,
        DestinationKind.NetworkShare,
        DestinationKind.OneDrive,
    };

    /// <summary>
    /// The engines every edition covers; Datacenter covers every engine.
    /// </summary>
    private static readonly HashSet<DbEngine> CoreEngines = new()
    {
        DbEngine.Files,
        DbEngine.MySql,
        DbEngine.PostgreSql,
        DbEngine.SqlServer,
    };

    /// <summary>
    /// Below Datacenter, any engine outside CoreEngines is refused.
    /// </summary>
    public bool AllowsEngine(DbEngine engine) => IsDatacenter || CoreEngines.Contains(engine);

    public string ExplainJobLimit() =>
        $"The Solo edition covers {MaxJobs} backup jobs. Delete a job to add another, or move to "
        + "Server for an unlimited number.";

    /// <summary>
    /// The figure is read from MaxDatabases, so on Solo the message says "covers 2 databases".
    /// </summary>
    public string ExplainDatabaseLimit() =>
        Edition == Edition.Solo
            ? $"The Solo edition covers {MaxDatabases} databases in total. Server and Datacenter "
              + "cover as many as the server has."
            : "This edition does not limit how many databases you protect.";

    public string ExplainDestinationLimit() =>
        Edition == Edition.Server
            ? $"The Server edition sends each job to {MaxDestinationsPerJob} destinations. "
              + "Datacenter copies every backup to as many as you like, in one run."
            : "The Solo edition sends each job to one destination. Server allows three per job, "
              + "and Datacenter is unlimited.";

    /// <summary>
    /// A sentence a customer can read on their own: which edition holds the capability, and that
    /// everything already configured keeps running.
    /// </summary>
    public static string Explain(string capability, bool inServer = false) =>
        capability + " is part of the " + (inServer ? "Server" : "Datacenter") + " edition. "
        + "Everything you have already configured keeps working and keeps running. See "
        + "vendor.example/backup for the comparison.";

    /// <summary>
    /// 50 × 1024³ = 53,687,091,200 bytes. The L suffix keeps the product in long, because int
    /// arithmetic would overflow.
    /// </summary>
    private const long SoloMaximumBytes = 50L * 1024 * 1024 * 1024;
}

/// <summary>
/// What a licence allows and where it stands.
/// </summary>
public sealed record LicenceStatus(
    Edition Edition,
    string? Holder,
    string? Key,
    int Seats,
    DateTimeOffset? Expires,
    bool InGrace,
    DateTimeOffset? GraceEnds,
    string? Message)
{
    /// <summary>
    /// How far updates run with this licence; null where the licence does not say.
    /// </summary>
    public DateTimeOffset? UpdatesUntil { get; init; }
}
