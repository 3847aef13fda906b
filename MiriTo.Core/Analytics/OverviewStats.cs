using MiriTo.Contracts;

namespace MiriTo.Core.Analytics;

/// <summary>
/// The single read-model the Overview page reduces run history, the schedule and the estate to.
/// Everything is a plain number or string — no <c>DateTime.Now</c>, no I/O — so the reduction is
/// deterministic and unit-testable, and the UI only shows what is here.
/// </summary>
/// <param name="Posture">
/// The one headline: the recoverable state of each protected database's chain, broken down by
/// trust and carrying the state of the newest link, so a proven recovery point stands out from a
/// entry that will not restore. <c>null</c> means no database has been measured yet, which the
/// Overview shows as an honest "not measured" rather than rendering zeroes.
/// </param>
/// <param name="FileSets">
/// Enabled FileSync jobs — the same estate's other data kind. Reported separately
/// rather than folded into the database recovery counts: a file
/// set has no recovery chain to be proven or not proven.
/// </param>
public sealed record OverviewStats(
    int Jobs,
    int EnabledJobs,
    int Databases,
    int Destinations,
    int RunsInWindow,
    int Succeeded,
    int Failed,
    int Running,
    double SuccessRate,
    long BytesInWindow,
    TimeSpan AverageDuration,
    DateTime? NextRunUtc,
    string? NextRunJob,
    DateTime? LastSuccessUtc,
    long ProtectedBytes,
    IReadOnlyList<DayBar> Activity,
    IReadOnlyList<Attention> Attention,
    IReadOnlyList<JobLine> JobLines,
    IReadOnlyList<RecoveryPostureDto>? Posture = null,
    int DatabasesProven = 0,
    int DatabasesTotal = 0,
    int FileSets = 0)
{
    /// <summary>
    /// Posture is null here, so an empty snapshot reads as "not measured" on the Overview, not as
    /// zero exposure.
    /// </summary>
    public static OverviewStats Empty { get; } = new(
        0,
        0,
        0,
        0,
        0,
        0,
        0,
        0,
        0d,
        0L,
        TimeSpan.Zero,
        null,
        null,
        null,
        0L,
        Array.Empty<DayBar>(),
        Array.Empty<Attention>(),
        Array.Empty<JobLine>(),
        null,
        0,
        0,
        0);

    /// <summary>
    /// Uses all jobs, so a snapshot whose jobs are all disabled still has jobs.
    /// </summary>
    public bool HasJobs => Jobs > 0;

    public bool HasAttention => Attention.Count > 0;

    /// <summary>
    /// Recounted on every access; only Critical items count, not lower levels.
    /// </summary>
    public int CriticalCount => Attention.Count(a => a.Level == AttentionLevel.Critical);

    /// <summary>
    /// The posture as a list, never <c>null</c>, for callers that read it unconditionally.
    /// </summary>
    public IReadOnlyList<RecoveryPostureDto> Recovery => Posture ?? Array.Empty<RecoveryPostureDto>();

    /// <summary>
    /// The single worst-case loss window across every measured chain, or <c>null</c> when
    /// nothing is measured. Counts only measured chains: an unmeasured one has no proven bound, and
    /// letting it drag the figure to zero would say an estate is perfectly protected by saying
    /// nothing about it.
    /// </summary>
    public TimeSpan? WorstExposure
    {
        get
        {
            // Relies on every measured entry carrying an exposure: the null-forgiving Value throws
            // if a measured entry has none, so the filter must stay ahead of the projection.
            List<TimeSpan> measured = Recovery
                .Where(p => !p.IsUnmeasured)
                .Select(p => p.Exposure!.Value)
                .ToList();
            // Max throws on an empty sequence, so the count check is required; it also keeps
            // "nothing measured" as null rather than zero. Chains at 15 minutes and 4 hours give 4
            // hours.
            return measured.Count == 0 ? null : measured.Max();
        }
    }

    /// <summary>
    /// The slowest measured restore across the estate, or <c>null</c> when nothing has been
    /// measured. Paired with <see cref="WorstExposure"/> because losing data is only half an
    /// outage: the number that decides whether an RTO is met is how long the restore takes.
    /// </summary>
    public TimeSpan? SlowestMeasuredRestore
    {
        get
        {
            // Same precondition as the exposure: a measured entry must carry a restore time or
            // this throws.
            List<TimeSpan> measured = Recovery
                .Where(p => !p.IsUnmeasured)
                .Select(p => p.MeasuredRestore!.Value)
                .ToList();
            // Guards Max against an empty list. Restores of 20 minutes and 2 hours give 2 hours;
            // none measured gives null.
            return measured.Count == 0 ? null : measured.Max();
        }
    }

    /// <summary>
    /// Whether there is anything honest to say about recovery at all — at least one database has
    /// been measured.
    /// </summary>
    public bool HasMeasuredRecovery => Recovery.Any(p => !p.IsUnmeasured);
}

