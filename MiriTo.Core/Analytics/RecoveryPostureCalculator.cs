using MiriTo.Contracts;
namespace MiriTo.Core.Analytics;

/// <summary>
/// Turns three kinds of fact into the one page nobody can draw.
///
/// None of the inputs is this one's to invent. The backup is in the archive index,
/// the restore cost is what the most recent passing drill measured, and the drill result is
/// what the drill said. Dividing those by the one thing that matters — that it is
/// now — is the entire job of this file, and doing it at query time means the page
/// cannot disagree with the evidence it is built from.
/// </summary>
public static class RecoveryPostureCalculator
{
    /// <summary>
    /// A measurement older than this stops being proof. Restore cost drifts as data
    /// grows, and an estimate left to stand for a year is not one.
    /// </summary>
    public const int ProofValidDays = 90;

    /// <summary>
    /// Builds one row per job and selected database, so a database selected by two jobs appears
    /// twice.
    /// </summary>
    public static List<RecoveryPostureDto> Build(
        IReadOnlyList<JobDto>? jobs,
        IReadOnlyList<ArtifactDto>? artifacts,
        IReadOnlyList<DrillCoverageDto>? drills,
        DateTime nowUtc)
    {
        jobs ??= [];
        artifacts ??= [];
        drills ??= [];
        var rows = new List<RecoveryPostureDto>();

        foreach (var job in jobs)
        {
            foreach (var database in job.Databases)
            {
                var latest = artifacts
                    .Where(a => a.JobId == job.Id && string.Equals(a.DatabaseName, database, StringComparison.OrdinalIgnoreCase))
                    .OrderByDescending(a => a.CreatedUtc)
                    .FirstOrDefault();

                // Newest first. The last drill shown is whatever ran most recently, while the
                // measured restore comes from the newest pass. Build applies no proof window to
                // either.
                var records = drills
                    .Where(d => d.JobId == job.Id && string.Equals(d.DatabaseName, database, StringComparison.OrdinalIgnoreCase))
                    .OrderByDescending(d => d.WhenUtc)
                    .ToList();

                var proved = records.FirstOrDefault(d => d.Result == VerificationResult.Passed);

                rows.Add(new RecoveryPostureDto
                {
                    JobId = job.Id,
                    JobName = job.Name,
                    DatabaseName = database,

                    LastGoodBackupUtc = latest?.CreatedUtc,
                    LastGoodSizeBytes = latest?.SizeBytes ?? 0,
                    Exposure = latest is null ? null : Never(nowUtc - latest.CreatedUtc),

                    MeasuredAtUtc = proved?.WhenUtc,
                    MeasuredRestore = proved?.Duration,
                    MeasuredRestoreBytes = proved?.ArchiveBytes ?? 0,

                    LastDrillResult = records.Count > 0 ? records[0].Result : VerificationResult.NotRun,
                    LastDrillUtc = records.Count > 0 ? records[0].WhenUtc : null,
                });
            }
        }

        return rows;
    }

    /// <summary>
    /// What proof it has and what is missing. A database counts once, toward the
    /// newest passing run that is still inside the window.
    /// </summary>
    public static DrillCoverage Coverage(JobDto? job, IReadOnlyList<DrillCoverageDto>? drills, DateTime nowUtc, int windowDays = ProofValidDays)
    {
        // A job with no databases gets None, whose Complete is false.
        if (job is null || job.Databases.Count == 0) return DrillCoverage.None;

        drills ??= [];
        // The sign is dropped, so a window of -30 behaves like 30.
        var cutoff = nowUtc.AddDays(-Math.Abs(windowDays));
        var mine = drills.Where(d => d.JobId == job.Id).ToList();

        int tested = 0;
        var never = new List<string>();
        var stale = new List<string>();
        var failing = new List<string>();

        foreach (var database in job.Databases)
        {
            var runs = mine
                .Where(d => string.Equals(d.DatabaseName, database, StringComparison.OrdinalIgnoreCase))
                .OrderByDescending(d => d.WhenUtc)
                .ToList();

            // Every database lands in exactly one of tested, never, stale or failing, so Tested +
            // Unproven always equals Total.
            if (runs.Count == 0) { never.Add(database); continue; }

            // A failing newest drill outweighs any earlier pass, even one inside the window.
            if (runs[0].Result == VerificationResult.Failed)
            {
                failing.Add(database);
                continue;
            }

            var passed = runs.Where(d => d.Result == VerificationResult.Passed).ToList();
            // Drilled but never passed is reported as never tested.
            if (passed.Count == 0) { never.Add(database); continue; }

            // With a 90-day window, a pass 89 days ago counts as tested and one 91 days ago is
            // overdue.
            if (passed.Max(d => d.WhenUtc) < cutoff) stale.Add(database);
            else tested++;
        }

        return new DrillCoverage(tested, job.Databases.Count, never, stale, failing);
    }

    /// <summary>
    /// Clamps negative spans to zero.
    /// </summary>
    private static TimeSpan Never(TimeSpan span) => span < TimeSpan.Zero ? TimeSpan.Zero : span;
}

/// <summary>
/// How much of a job's recoverability is proven, and which part is not.
/// <c>Tested / Total</c> is the number we measure ourselves against — the gap to 100%
/// is what tells the operator to run a drill rather than to hope.
/// </summary>
/// <param name="NeverTested">No passing drill has ever been recorded for these.</param>
/// <param name="Overdue">Drilled, but not within the proof window.</param>
/// <param name="Failing">Most recent drill did not pass.</param>
public sealed record DrillCoverage(
    int Tested,
    int Total,
    IReadOnlyList<string> NeverTested,
    IReadOnlyList<string> Overdue,
    IReadOnlyList<string> Failing)
{
    public static readonly DrillCoverage None = new(0, 0, [], [], []);

    /// <summary>True only when every database in the job has passed a recent drill.</summary>
    public bool Complete => Total > 0 && Tested == Total;

    /// <summary>Databases whose last drill is missing, stale, or failed.</summary>
    public int Unproven => NeverTested.Count + Overdue.Count + Failing.Count;
}
