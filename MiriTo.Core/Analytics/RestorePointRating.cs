using MiriTo.Contracts;

namespace MiriTo.Core.Analytics;

/// <summary>
/// Decides which backups are worth restoring from, with a reason that can be read back.
///
/// The aim is to stop the operator from restoring into a database that already holds the
/// damage being corrected. Very often the <em>latest</em> archive was taken <em>after</em> the
/// emptying — it is a perfectly faithful copy of the destroyed data, and restoring it
/// reproduces the fault exactly. Age is therefore the wrong lead signal; an archive's
/// <em>provenance</em> is the right one.
///
/// Every rating is grounded in what MiriTo actually established about an artifact:
///
/// * whether the run that wrote it was found to be a <b>critical failure</b> (the backup copied
///   an already-destroyed database);
/// * whether the run that wrote it <b>passed verification</b>;
/// * whether a <b>restore drill</b> has ever restored a database from it, and when.
///
/// Nothing here infers. If MiriTo has no evidence, the point is rated
/// <see cref="RestorePointTrust.Unproven"/> and the text says so plainly — a human must still
/// restore blind, and must be told that rather than handed a falsely safe button.
/// </summary>
public static class RestorePointRating
{
    /// <summary>
    /// A drill that restored this database is treated as standing for this long. Past it the
    /// copy is still worth roughly what its verification said — it is offered again, but no
    /// longer named as "proven" — because a drill from last year says nothing about a copy
    /// made this week.
    /// </summary>
    public const int DrillProofValidDays = 90;

    /// <summary>Builds the restore-points report for one database.</summary>
    public static RestorePointsDto Build(
        string jobId,
        string databaseName,
        IReadOnlyList<ArtifactDto> artifacts,
        IReadOnlyList<RunDto> runs,
        IReadOnlyList<DrillCoverageDto> drills,
        IReadOnlyDictionary<string, List<RunFindingDto>> findingsByRun,
        DateTime nowUtc)
    {
        var report = new RestorePointsDto { JobId = jobId, DatabaseName = databaseName };
        if (string.IsNullOrWhiteSpace(databaseName))
        {
            return NothingToSay(report);
        }

        // Names are matched ignoring case, consistently with the drill and finding filters. The
        // ascending sort is what lets the last point be treated as the newest.
        var copies = (artifacts ?? Array.Empty<ArtifactDto>())
            .Where(a => string.Equals(a.DatabaseName, databaseName, StringComparison.OrdinalIgnoreCase))
            .OrderBy(PointOf)
            .ToList();
        if (copies.Count == 0)
        {
            return NothingToSay(report);
        }

        var verification = VerificationByRun(runs);
        var criticalRuns = CriticalFindingRuns(findingsByRun, databaseName);
        // Drill proof is per job and database, not per artifact. One passing drill of the database
        // lifts every verified copy to KnownGood while it is current.
        var (drillProof, provenIds) = DrillProof(drills, jobId, databaseName, nowUtc);
        var identicalToProven = IncludeIdenticalCopies(copies, provenIds);

        foreach (var artifact in copies)
        {
            report.Points.Add(Rate(artifact, verification, criticalRuns, drillProof,
                identicalToProven.Contains(artifact.Id)));
        }

        // This flag must be computed before Recommend runs, because it chooses which
        // no-recommendation sentence is written.
        report.HasSuspectPoints = report.Points.Exists(p => p.Trust == RestorePointTrust.Suspect);
        Recommend(report);
        return report;
    }

    /// <summary>
    /// Picks the most recent point worth recommending, or null when none is — the honest
    /// answer when every backup carries known damage.
    /// </summary>
    /// <remarks>
    /// Among two known-good copies, the later one is the better bet: it is less stale. But
    /// <em>across</em> trust bands recency never overrides safety — a suspect-but-recent point
    /// is never recommended over a known-good older one.
    /// </remarks>
    public static RestorePointDto? Recommended(IReadOnlyList<RestorePointDto> points)
    {
        if (points is null || points.Count == 0)
        {
            return null;
        }

        // Filtering keeps Suspect and Unproven out entirely, so when nothing verified the answer is
        // null. Trust is sorted before time, so an older KnownGood always beats a newer Verified.
        // ProvenExactly only breaks ties between points with the same trust and timestamp.
        return points
            .Where(p => p.Trust >= RestorePointTrust.Verified)
            .OrderByDescending(p => p.Trust)
            .ThenByDescending(p => p.PointUtc)
            .ThenByDescending(p => p.ProvenExactly)
            .FirstOrDefault();
    }

    /// <summary>Writes the recommendation sentence — and never writes a false one.</summary>
    private static void Recommend(RestorePointsDto report)
    {
        var pick = Recommended(report.Points);
        if (pick is null)
        {
            report.Recommendation = report.HasSuspectPoints
                ? "MiriTo cannot recommend a restore point: every copy it has checked was taken " +
                  "after something was destroyed, or failed its own verification. Restore an older " +
                  "point and check it before putting it back into service."
                : "MiriTo has not verified or test-restored any of these copies, so it has no grounds " +
                  "to recommend one over another. A restore drill would change that.";
            return;
        }

        report.RecommendedArtifactId = pick.Artifact.Id;
        // The time is shown in the server's local time zone. The stored PointUtc stays in UTC.
        var when = pick.PointUtc.ToLocalTime().ToString("ddd d MMM, HH:mm");
        report.Recommendation = pick.Trust == RestorePointTrust.KnownGood
            ? $"Last known-good point: {when}. {pick.Why}"
            : $"Best available point: {when}. {pick.Why}";

        // If the freshest copy is NOT the one we recommend, say so — the operator has to
        // understand why an older point is being put forward, because the instinct is to
        // reach for the newest backup and the newest one here is the damaged one.
        var newest = report.Points[^1];
        // Reference comparison is enough because the pick is one of the same list's objects. A
        // newer point that is merely Unproven gets no warning; only a Suspect one does.
        if (!ReferenceEquals(newest, pick) && newest.Trust == RestorePointTrust.Suspect)
        {
            report.Recommendation +=
                $" This is not the most recent backup — {newest.PointUtc.ToLocalTime():ddd d MMM, HH:mm} " +
                "is newer, and it is a faithful copy of the data as it was after the damage.";
        }
    }

    /// <summary>Rates one artifact, and writes down why in plain words.</summary>
    private static RestorePointDto Rate(
        ArtifactDto artifact,
        IReadOnlyDictionary<string, VerificationResult> verification,
        IReadOnlySet<string> criticalRuns,
        DrillProofRecord drillProof,
        bool provenExactly)
    {
        var point = new RestorePointDto
        {
            Artifact = artifact,
            PointUtc = PointOf(artifact),
            Pinned = artifact.Pinned,
            PinReason = artifact.PinReason,
            ProvenExactly = provenExactly,
            DrillProvenUtc = drillProof.Failed ? null : drillProof.WhenUtc,
        };

        // A run missing from the map leaves result at the enum's default. That default is neither
        // Passed nor Failed, so the archive falls through to the Unchecked branch.
        verification.TryGetValue(artifact.RunId, out var result);

        // The decisive signal: the run that wrote this archive caught data loss. The backup
        // captured the emptying, so the archive is a faithful copy of a destroyed database —
        // a healthy verification does not change that.
        if (criticalRuns.Contains(artifact.RunId))
        {
            point.Trust = RestorePointTrust.Suspect;
            point.Headline = "Suspect";
            point.Why = "The backup that produced this copy found that data had been destroyed, so it " +
                        "is a faithful copy of a database that had already lost something.";
            return point;
        }

        if (result == VerificationResult.Failed)
        {
            point.Trust = RestorePointTrust.Suspect;
            point.Headline = "Failed verification";
            point.Why = "This archive did not pass the integrity check taken when it was written.";
            return point;
        }

        if (result != VerificationResult.Passed)
        {
            point.Trust = RestorePointTrust.Unproven;
            point.Headline = "Unchecked";
            point.Why = result == VerificationResult.Skipped
                ? "Verification was switched off for the run that wrote this archive, so nothing has confirmed it is readable."
                : "Nothing has checked this archive. That is not a mark against it — it means MiriTo has no evidence either way.";
            return point;
        }

        // Verification passed. How much more do we actually know?
        if (provenExactly)
        {
            point.Trust = RestorePointTrust.KnownGood;
            point.Headline = "Known good";
            point.Why = drillProof.Failed
                ? "This exact copy has been restored into a scratch database and came back working, " +
                  $"though the most recent attempt to restore this database failed, on " +
                  $"{drillProof.WhenUtc?.ToLocalTime():d MMM yyyy}."
                : $"This exact copy has been restored into a scratch database and came back " +
                  $"working, on {drillProof.WhenUtc?.ToLocalTime():d MMM yyyy}.";
            return point;
        }

        // Current is true only when the newest drill did not fail and a passing drill falls within
        // the window. For example, with DrillProofValidDays at 90, a pass 89 days before nowUtc
        // counts and one 91 days before does not.
        if (drillProof.Current)
        {
            point.Trust = RestorePointTrust.KnownGood;
            point.Headline = "Known good";
            point.Why =
                $"It verified when written, and this database was successfully test-restored " +
                $"on {drillProof.WhenUtc?.ToLocalTime():d MMM yyyy} — so the archive is intact " +
                "and the path that restores it is known to work.";
            return point;
        }

        point.Trust = RestorePointTrust.Verified;
        point.Headline = "Verified";
        // WhenUtc carries the failed drill's time when Failed is set, and otherwise the last pass
        // that has aged out. That is why the sentence branches on Failed before saying which one
        // it was.
        point.Why = drillProof.WhenUtc is not null
            ? (drillProof.Failed
                ? $"The archive verified when it was written, but the last attempt to restore this " +
                  $"database failed, on {drillProof.WhenUtc?.ToLocalTime():d MMM yyyy}."
                : $"The archive verified when it was written, but the last successful test restore " +
                  $"of this database was on {drillProof.WhenUtc?.ToLocalTime():d MMM yyyy}, more than " +
                  $"{DrillProofValidDays} days ago.")
            : "The archive verified when it was written, but no backup of this database has ever " +
                "been restored, so nothing has proved one produces a working database.";
        return point;
    }

    /// <summary>
    /// The most recent drill for this database — and whether any drill has <em>passed</em>,
    /// and which artifacts the passing drills restored.
    ///
    /// "Last drill" and "last passing drill" are deliberately different things. If the
    /// newest drill failed, the older successful one is gone as proof: the path may have
    /// broken since. MiriTo reports what happened last, and says what that leaves standing.
    /// </summary>
    private static (DrillProofRecord Latest, HashSet<string> Proven) DrillProof(
        IReadOnlyList<DrillCoverageDto> drills, string jobId, string databaseName, DateTime nowUtc)
    {
        var proven = new HashSet<string>(StringComparer.Ordinal);
        var history = (drills ?? Array.Empty<DrillCoverageDto>())
            .Where(d => d.JobId == jobId &&
                        string.Equals(d.DatabaseName, databaseName, StringComparison.OrdinalIgnoreCase))
            .OrderByDescending(d => d.WhenUtc)
            .ToList();
        if (history.Count == 0)
        {
            return (new DrillProofRecord(null, false, false), proven);
        }

        foreach (var drill in history)
        {
            // Proven IDs are collected from the whole history, including passes older than a later
            // failure. A copy that was itself restored stays KnownGood even when the latest drill
            // failed.
            if (drill.Result == VerificationResult.Passed && !string.IsNullOrEmpty(drill.ArtifactId))
            {
                proven.Add(drill.ArtifactId);
            }
        }

        var latest = history[0];
        // A failing newest drill cancels earlier passes as general proof of the restore path. Only
        // the per-artifact proven set survives it.
        if (latest.Result == VerificationResult.Failed)
        {
            return (new DrillProofRecord(latest.WhenUtc, Current: false, Failed: true), proven);
        }

        // This branch is reached when the newest drill is neither Passed nor Failed. In that case
        // only older passes can supply proof, and history with no pass at all yields the same
        // record as no drills.
        var lastPassing = history.Where(d => d.Result == VerificationResult.Passed).ToList();
        if (lastPassing.Count == 0)
        {
            return (new DrillProofRecord(null, false, false), proven);
        }

        var passedUtc = lastPassing.Max(d => d.WhenUtc);
        // The comparison is inclusive, so a pass exactly DrillProofValidDays before nowUtc still
        // counts as current. Both times are compared as plain DateTime values, with no kind
        // conversion.
        return (new DrillProofRecord(passedUtc, Current: passedUtc >= nowUtc.AddDays(-DrillProofValidDays),
            Failed: false), proven);
    }

    /// <summary>
    /// Every archive written by the same run with the same content hash as one the drill has
    /// restored is counted as proven too — restoring one copy proves the contents, not the filename.
    /// </summary>
    private static HashSet<string> IncludeIdenticalCopies(IReadOnlyList<ArtifactDto> artifacts,
        HashSet<string> proven)
    {
        // When nothing is proven, the same set is returned to the caller. The method adds to its
        // argument in place rather than copying it.
        if (proven.Count == 0)
        {
            return proven;
        }

        var provenCopies = artifacts.Where(a => proven.Contains(a.Id)).ToList();
        foreach (var copy in artifacts)
        {
            // Without a hash there are no grounds to call a copy identical. Hash case is ignored,
            // but the run must match exactly, so equal content from another run is not counted.
            if (string.IsNullOrEmpty(copy.Sha256))
            {
                continue;
            }

            if (provenCopies.Exists(p => p.RunId == copy.RunId &&
                                         string.Equals(p.Sha256, copy.Sha256, StringComparison.OrdinalIgnoreCase)))
            {
                proven.Add(copy.Id);
            }
        }

        return proven;
    }

    private static Dictionary<string, VerificationResult> VerificationByRun(IReadOnlyList<RunDto> runs)
    {
        var map = new Dictionary<string, VerificationResult>(StringComparer.Ordinal);
        foreach (var run in runs ?? Array.Empty<RunDto>())
        {
            // If a run ID appears more than once, the later entry overwrites the earlier one.
            map[run.Id] = run.Verification;
        }

        return map;
    }

    /// <summary>
    /// Runs whose findings include a critical failure for this database — data loss that the
    /// run itself caught.
    /// </summary>
    private static HashSet<string> CriticalFindingRuns(
        IReadOnlyDictionary<string, List<RunFindingDto>>? findingsByRun, string databaseName)
    {
        var set = new HashSet<string>(StringComparer.Ordinal);
        if (findingsByRun is null)
        {
            return set;
        }

        foreach (var (runId, findings) in findingsByRun)
        {
            if (findings is null)
            {
                continue;
            }

            // Only Critical findings for this database mark a run. A critical finding about
            // another database in the same run leaves this database's archives alone.
            if (findings.Exists(f => f.Level == FindingLevel.Critical &&
                                     string.Equals(f.DatabaseName, databaseName, StringComparison.OrdinalIgnoreCase)))
            {
                set.Add(runId);
            }
        }

        return set;
    }

    private static RestorePointsDto NothingToSay(RestorePointsDto report)
    {
        report.Recommendation = "No archives of this database have been catalogued yet.";
        return report;
    }

    /// <summary>
    /// The backup finish time is preferred as the point in time, and the catalogue time is used
    /// only when the finish time is missing. This one key drives both the ordering and the
    /// displayed time.
    /// </summary>
    private static DateTime PointOf(ArtifactDto a) => a.BackupFinishUtc ?? a.CreatedUtc;

    /// <summary>What MiriTo knows about the restore drills for one database.</summary>
    private readonly record struct DrillProofRecord(DateTime? WhenUtc, bool Current, bool Failed);
}
