using MiriTo.Contracts;
using MiriTo.Core.Analytics;

namespace MiriTo.Core.Compliance;

/// <summary>
/// Turns catalogue rows into an <see cref="EvidencePack"/>.
///
/// Every result below comes from job configuration, the run ledger and the catalogue. The builder is
/// deliberately free of localisation and formatting decisions beyond producing stable, machine-checkable
/// values. Where nothing is in scope, a control is reported as <see cref="ControlStatus.NotAssessed"/>.
/// </summary>
public static class EvidenceBuilder
{
    // A database whose newest archive is this many days old or older is reported as stale.
    private const int StaleDays = 3;

    // NIS2 and DORA call for testing at planned intervals, not a fixed calendar one. A quarter is the
    // interval most audit bodies will accept without a stated reason; a per-job interval would make the
    // statement different for every job.
    private const int DrillOverdueDays = 90;

    // The same rule the jobs screen uses, so "Files and folders" appears in a report exactly as
    // it does in the interface rather than as a raw enum name.
    private static readonly string FilesLabel = new JobDto { Connection = new ConnectionDto { Engine = DbEngine.Files } }.EngineLabel;

    // Any destination other than a local one holds the copy off this machine.
    private static bool LeavesTheMachine(DestinationKind kind) => kind != DestinationKind.LocalFolder;

    /// <param name="periodDays">Window over which run history is counted, anchored at <paramref name="nowUtc"/>.</param>
    public static EvidencePack Build(
        IReadOnlyList<JobDto> jobs,
        IReadOnlyList<RunDto> runs,
        IReadOnlyList<ArtifactDto> artifacts,
        DateTime nowUtc,
        string machine,
        string productVersion,
        int periodDays = 90,
        IReadOnlyList<DrillCoverageDto>? drillCoverage = null)
    {
        // A null list is treated as empty, so every control falls back to NotAssessed rather than
        // throwing.
        jobs ??= Array.Empty<JobDto>();
        runs ??= Array.Empty<RunDto>();
        artifacts ??= Array.Empty<ArtifactDto>();
        drillCoverage ??= Array.Empty<DrillCoverageDto>();

        var from = nowUtc.AddDays(-periodDays);
        // Both ends are inclusive. Runs stamped after nowUtc are left out, as are runs older than
        // periodDays.
        var inPeriod = runs.Where(r => r.StartedUtc >= from && r.StartedUtc <= nowUtc).ToList();

        // A drill that failed without a verification result is a failed drill, not a missing one —
        // counting it as absent would let the control pass by losing the log.
        var drills = inPeriod
            .Where(r => IsDrillRun(r) && r.Status != RunStatus.Running)
            .OrderByDescending(r => r.StartedUtc)
            .Select(r => new DrillRecord(
                r.StartedUtc,
                r.JobId,
                r.JobName,
                r.PrimaryDatabase,
                r.Verification == VerificationResult.NotRun && r.Status == RunStatus.Failed
                    ? VerificationResult.Failed
                    : r.Verification,
                (r.FinishedUtc ?? r.StartedUtc) - r.StartedUtc))
            .ToList();

        var backups = inPeriod.Where(r => r.IsBackupRun && r.Status != RunStatus.Running).ToList();

        var jobActivity = jobs.Select(job =>
        {
            // Min and Max would throw on an empty list, so a job with no backups in the period
            // reports null first and last dates instead.
            var mine = backups.Where(r => r.JobId == job.Id).ToList();
            var cov = RecoveryPostureCalculator.Coverage(job, drillCoverage, nowUtc, DrillOverdueDays);
            return new JobActivity(
                job.Name,
                mine.Count(r => r.Status == RunStatus.Succeeded),
                mine.Count(r => r.Status == RunStatus.Warning),
                mine.Count(r => r.Status == RunStatus.Failed),
                mine.Sum(r => r.SizeBytes),
                mine.Count > 0 ? mine.Min(r => r.StartedUtc) : null,
                mine.Count > 0 ? mine.Max(r => r.StartedUtc) : null,
                Describe(job),
                job.Drill.Enabled,
                job.Drill.EveryDays,
                cov.Tested,
                cov.Total);
        }).ToList();

        // The same figures the recovery-posture panel shows, taken from one place so the two cannot drift
        // apart when a debt rule changes.
        var posture = RecoveryPostureCalculator.Build(jobs, artifacts, drillCoverage, nowUtc);

        var recovery = BuildRecovery(jobs, artifacts, drills, posture);
        // Coverage is computed for every job here, and FindGaps filters it by whether drills are
        // enabled.
        var gaps = FindGaps(jobs, recovery, drills, nowUtc, jobs.Select(j => (j, RecoveryPostureCalculator.Coverage(j, drillCoverage, nowUtc, DrillOverdueDays))).ToList());
        var controls = AssessControls(jobs, recovery, drills, backups, nowUtc);

        // Runs that completed with warnings count as succeeded in the totals, although each job's
        // activity lists them separately.
        var succeeded = backups.Count(r => r.Status is RunStatus.Succeeded or RunStatus.Warning);
        var failed = backups.Count(r => r.Status == RunStatus.Failed);
        var bytes = backups.Sum(r => r.SizeBytes);

        // Identical inputs must produce an identical report id, so a report that is submitted can be
        // checked against the machine it was produced on without guessing what changed. The generation
        // time and the product version do not go into the hash.
        var preliminary = new EvidencePack(
            "",
            nowUtc,
            from,
            nowUtc,
            machine,
            productVersion,
            recovery,
            jobActivity,
            drills,
            gaps,
            controls,
            backups.Count,
            succeeded,
            failed,
            bytes);

        // ReportId was left empty above. Fingerprint never reads it, so the hash is computed from
        // the pack without an id, and 'with' returns a copy carrying the result.
        return preliminary with { ReportId = Fingerprint(preliminary) };
    }

    private static List<DatabaseRecovery> BuildRecovery(
        IReadOnlyList<JobDto> jobs,
        IReadOnlyList<ArtifactDto> artifacts,
        IReadOnlyList<DrillRecord> drills,
        IReadOnlyList<RecoveryPostureDto> posture)
    {
        var result = new List<DatabaseRecovery>();

        foreach (var job in jobs)
        {
            foreach (var database in job.Databases)
            {
                // The posture rows are the single source of truth for the recovery point and the
                // measured restore time, so this report agrees with the recovery-posture panel.
                var row = posture.FirstOrDefault(p =>
                    p.JobId == job.Id && string.Equals(p.DatabaseName, database, StringComparison.OrdinalIgnoreCase));

                // The archives catalogued for this job and database.
                var mine = artifacts.Where(a => a.JobId == job.Id && string.Equals(a.DatabaseName, database, StringComparison.OrdinalIgnoreCase)).ToList();
                // When archives are tied on CreatedUtc, the one that came first in the catalogue
                // order is used.
                var newest = mine.OrderByDescending(a => a.CreatedUtc).FirstOrDefault();

                // Only a copy that leaves the machine counts as off-machine.
                var off = mine
                    .Select(a => job.Destinations.FirstOrDefault(d => d.Id == a.DestinationId))
                    .Where(d => d != null && LeavesTheMachine(d!.Kind))
                    .Count();

                // The strongest immutability among the copies that hold this database.
                var immut = mine.Select(a => job.Destinations.FirstOrDefault(d => d.Id == a.DestinationId))
                    .Where(d => d != null)
                    .Select(d => d!.Immutability)
                    .DefaultIfEmpty(ImmutabilityMode.None)
                    .Max();

                // Prefer the drill figures recorded on the posture row; fall back to the newest drill
                // record for this database.
                var drill = drills.FirstOrDefault(d => d.JobId == job.Id && string.Equals(d.Database, database, StringComparison.OrdinalIgnoreCase));
                // The first drill match is the newest one, because drills are sorted newest first.
                var lastDrill = row?.LastDrillUtc ?? drill?.WhenUtc;
                // A NotRun result on the posture row is treated as no result, so the newest
                // drill record can supply one instead.
                var lastResult = row != null && row.LastDrillResult != VerificationResult.NotRun
                    ? row.LastDrillResult
                    : drill?.Result ?? VerificationResult.NotRun;

                result.Add(new DatabaseRecovery(
                    database,
                    job.Name,
                    job.EngineLabel,
                    job.Connection.Server,
                    newest?.CreatedUtc,
                    newest?.SizeBytes ?? 0,
                    mine.Count,
                    off,
                    mine.Count > 0 && mine.All(a => a.Encrypted),
                    immut,
                    lastDrill,
                    lastResult,
                    row?.Exposure,
                    row?.MeasuredRestore,
                    row?.MeasuredRestoreBytes ?? 0));
            }
        }

        // Ordinal, case-insensitive ordering gives the same order on every machine and culture,
        // which keeps the fingerprint stable.
        return result.OrderBy(x => x.JobName, StringComparer.OrdinalIgnoreCase).ThenBy(x => x.Database, StringComparer.OrdinalIgnoreCase).ToList();
    }

    /// <summary>
    /// What the person is told, as opposed to what a framework registers.
    /// Everything here comes from evidence; plain language is mapped from it and never the other way
    /// round.
    /// </summary>
    private static List<EvidenceGap> FindGaps(
        IReadOnlyList<JobDto> jobs,
        IReadOnlyList<DatabaseRecovery> recovery,
        IReadOnlyList<DrillRecord> drills,
        DateTime nowUtc,
        IReadOnlyList<(JobDto Job, Analytics.DrillCoverage Coverage)> coverage)
    {
        var gaps = new List<EvidenceGap>();

        // Every database a job claims to cover, including those with NO recovery point at all, so a
        // configured database that has never been backed up produces a gap rather than reading as healthy.
        foreach (var d in recovery)
        {
            // Nothing below can run without a backup date, so a missing archive yields only the
            // critical gap and skips the age, off-machine and encryption checks.
            if (d.LastGoodBackupUtc is null)
            {
                gaps.Add(new EvidenceGap(GapLevel.Critical, d.Database + " has no stored backup",
                    $"The job \"{d.JobName}\" lists this {(d.Engine == FilesLabel ? "file set" : "database")}, " +
                    "but no archive has been catalogued for it. Nothing can be restored."));
                continue;
            }

            // The cast truncates toward zero, so 2.9 days gives age 2 and is not stale, while
            // exactly 3.0 days is stale. This agrees with the "TotalDays < StaleDays" freshness
            // test in AssessControls.
            var age = (int)(nowUtc - d.LastGoodBackupUtc.Value).TotalDays;
            if (age >= StaleDays)
                gaps.Add(new EvidenceGap(GapLevel.Critical, $"{d.Database} has not been backed up for {age} days",
                    $"The newest archive was written on {d.LastGoodBackupUtc:yyyy-MM-dd}. " +
                    "Anything changed since then is not recoverable."));

            if (d.OffMachineCopies == 0)
                gaps.Add(new EvidenceGap(GapLevel.Warning, d.Database + " is only stored on this machine",
                    "Every copy is on the server being protected, so a failure or ransomware event " +
                    "that takes the server takes the backups with it."));

            if (!d.Encrypted)
                gaps.Add(new EvidenceGap(GapLevel.Warning, d.Database + " has at least one unencrypted copy",
                    "An archive that is not encrypted is readable by anyone who obtains the file."));
        }

        // For jobs with drills switched on, what the recorded drills actually cover.
        foreach (var (job, cov) in coverage.Where(c => c.Job.Drill.Enabled))
        {
            if (cov.Failing.Count > 0)
                gaps.Add(new EvidenceGap(GapLevel.Critical, $"\"{job.Name}\": {cov.Failing.Count} database(s) failed their last restore test",
                    string.Join(", ", cov.Failing) + " did not restore. A backup that does not restore is not a backup, whatever the run history says."));

            if (cov.NeverTested.Count > 0)
                gaps.Add(new EvidenceGap(GapLevel.Warning, $"\"{job.Name}\": {cov.NeverTested.Count} database(s) have never been test-restored",
                    $"{cov.Tested} of {cov.Total} are proven. No restore has ever been attempted " +
                    $"for {string.Join(", ", cov.NeverTested)}."));

            if (cov.Overdue.Count > 0)
                gaps.Add(new EvidenceGap(GapLevel.Warning, $"\"{job.Name}\": {cov.Overdue.Count} database(s) were last proven too long ago",
                    $"{string.Join(", ", cov.Overdue)} last restored successfully more than {DrillOverdueDays} days ago."));
        }

        // Jobs with drills switched off get exactly one gap each, and file jobs get the limitation
        // notice instead.
        foreach (var job in jobs.Where(j => !j.Drill.Enabled))
        {
            if (job.IsFileJob)
            {
                // Reported as a known limitation rather than pretending a file set has been test-restored.
                gaps.Add(new EvidenceGap(GapLevel.Warning,
                    "\"" + job.Name + "\" backs up files, which are not yet restore-tested automatically",
                    "Every file backup is read back after it is written and each file checked against its " +
                    "SHA-256, which proves the archive holds exactly what was backed up. Automated restore " +
                    "drills for file sets are not available in this version; a manual test restore is the " +
                    "evidence of recoverability until they are."));
                // A file job never falls through to the drill wording below.
                continue;
            }

            // Distinguished because the report would otherwise say "never tests" for a job that has
            // tested before and only had the switch turned off.
            var everTested = drills.Any(d => d.JobId == job.Id && d.Result == VerificationResult.Passed);
            gaps.Add(new EvidenceGap(GapLevel.Warning,
                "\"" + job.Name + "\" " + (everTested ? "has stopped testing its restores" : "never tests its restores"),
                everTested
                    ? "Restores have been proven for this job before, but automated drills are now " +
                      "switched off, so no further evidence of recoverability is being produced and the " +
                      "existing evidence ages from here."
                    : "Automated restore drills are switched off, so no evidence of recoverability is " +
                      "being produced for this job."));
        }

        // Every failed drill in the period adds its own critical gap, in addition to any
        // coverage-based failing gap for the same job.
        foreach (var d in drills.Where(d => d.Result == VerificationResult.Failed))
            gaps.Add(new EvidenceGap(GapLevel.Critical,
                $"A restore drill failed on {d.WhenUtc:yyyy-MM-dd}",
                $"\"{d.JobName}\" could not restore {d.Database}. A backup that does not " +
                "restore is not a backup."));

        // With no jobs there is nothing that should have been tested, so the absence of drills is
        // only a gap when jobs exist.
        if (jobs.Count > 0 && drills.Count == 0)
            gaps.Add(new EvidenceGap(GapLevel.Critical, "No restore has been tested in this period",
                "Nothing in this report demonstrates that any backup can actually be restored, " +
                "which is the specific evidence most frameworks ask for."));

        return gaps;
    }

    private static List<ControlFinding> AssessControls(
        IReadOnlyList<JobDto> jobs,
        IReadOnlyList<DatabaseRecovery> recovery,
        IReadOnlyList<DrillRecord> drills,
        IReadOnlyList<RunDto> backups,
        DateTime nowUtc)
    {
        var findings = new List<ControlFinding>();

        const string BackupOperation = "ISO/IEC 27001:2022 A.8.13";
        const string Nis2 = "NIS2 Article 21(2)(c)";
        const string HipaaContingency = "HIPAA §164.308(a)(7)(ii)(A)";
        const string Soc2Availability = "SOC 2 Availability A1.2";
        const string Dora = "DORA Article 12";
        const string BackupTesting = "ISO/IEC 27001:2022 A.8.13";
        const string Nis2Testing = "NIS2 Article 21(2)(c)";
        const string HipaaTesting = "HIPAA §164.308(a)(7)(ii)(D)";
        const string DoraTesting = "DORA Article 12";

        // --- ISO/IEC 27001 A.8.13 and its general expression elsewhere. ---------------------------
        var fresh = recovery.Count(r => r.LastGoodBackupUtc is { } t && (nowUtc - t).TotalDays < StaleDays);
        findings.Add(new ControlFinding(
            "Backup copies of information are taken and maintained",
            recovery.Count == 0 ? ControlStatus.NotAssessed : fresh == recovery.Count ? ControlStatus.Pass : fresh == 0 ? ControlStatus.Fail : ControlStatus.Warning,
            recovery.Count == 0
                ? "No databases are in scope."
                : $"{fresh} of {recovery.Count} databases have an archive newer than {StaleDays} days. " +
                  $"{backups.Count} backup runs were recorded in this period.",
            new[] { BackupOperation, Nis2, HipaaContingency, Soc2Availability, Dora }));

        // --- Testing restores. ---------------------------------------------------------------------
        var lastDrill = drills.Count > 0 ? drills.Max(d => d.WhenUtc) : (DateTime?)null;
        // With no drill at all this counts as overdue, although the zero-drill case is already a
        // Fail below. A drill exactly 90 days old is not yet overdue.
        var overdue = lastDrill is null || (nowUtc - lastDrill.Value).TotalDays > 90;
        var passed = drills.Count(d => d.Result == VerificationResult.Passed);
        findings.Add(new ControlFinding(
            "Restoration from backup is tested at planned intervals",
            drills.Count == 0 ? ControlStatus.Fail : overdue || drills.Any(d => d.Result == VerificationResult.Failed)
                ? ControlStatus.Warning : ControlStatus.Pass,
            drills.Count == 0
                ? "No restore drill was run in this period."
                : $"{drills.Count} restore drills were run, {passed} passed. " +
                  $"Most recent: {lastDrill:yyyy-MM-dd}.",
            new[] { BackupTesting, Nis2Testing, HipaaTesting, DoraTesting }));

        // --- Recovery point / time objectives, evidenced from the catalogue. -----------------------
        // This is the question every assessor asks: how much data could be lost, and how long does the
        // restore take. Stated per database rather than per job because the job is not the unit of risk.
        var measured = recovery.Where(r => r.Exposure is not null).ToList();
        var timed = recovery.Where(r => r.MeasuredRestore is not null).ToList();
        // With 5 databases, of which 3 have an exposure, this reports the worst of those 3, and
        // the other 2 only affect the status.
        var rpo = measured.Count > 0
            ? "Worst observed recovery point across " + measured.Count + " database(s): " +
              Describe(measured.Max(r => r.Exposure!.Value)) + " of data at risk. "
            : "No database has a stored archive, so no recovery point exists. ";
        var rto = timed.Count > 0
            ? $"Longest measured restore: {Describe(timed.Max(r => r.MeasuredRestore!.Value))} " +
              $"({timed.Count} of {recovery.Count} databases timed by an actual restore)."
            : "No restore has been timed, so no recovery time can be stated.";

        findings.Add(new ControlFinding(
            "Recovery point and recovery time objectives are established and evidenced",
            recovery.Count == 0 ? ControlStatus.NotAssessed
                : measured.Count == recovery.Count && timed.Count == recovery.Count ? ControlStatus.Pass
                : timed.Count == 0 ? ControlStatus.Fail : ControlStatus.Warning,
            recovery.Count == 0 ? "No databases are in scope." : rpo + rto,
            new[] {
                "ISO/IEC 27001:2022 A.5.30",
                "NIS2 Article 21(2)(c)",
                "SOC 2 Availability A1.3",
                "DORA Article 12",
                "HIPAA §164.308(a)(7)(ii)(B)" }));

        // --- Protection of the copies themselves. --------------------------------------------------
        var encrypted = recovery.Count(r => r.Encrypted);
        findings.Add(new ControlFinding(
            "Backup copies are protected against unauthorised access",
            recovery.Count == 0 ? ControlStatus.NotAssessed : encrypted == recovery.Count ? ControlStatus.Pass : encrypted == 0 ? ControlStatus.Fail : ControlStatus.Warning,
            recovery.Count == 0 ? "No databases are in scope." : $"{encrypted} of {recovery.Count} databases have every stored copy AES-256 encrypted.",
            new[] { "ISO/IEC 27001:2022 A.8.24", "NIS2 Article 21(2)(h)", "HIPAA §164.312(a)(2)(iv)" }));

        var offSite = recovery.Count(r => r.OffMachineCopies > 0);
        findings.Add(new ControlFinding(
            "Backup copies are held separately from the systems they protect",
            recovery.Count == 0 ? ControlStatus.NotAssessed : offSite == recovery.Count ? ControlStatus.Pass : offSite == 0 ? ControlStatus.Fail : ControlStatus.Warning,
            recovery.Count == 0 ? "No databases are in scope." : $"{offSite} of {recovery.Count} databases have at least one copy off this machine.",
            new[] { BackupOperation, Nis2, HipaaContingency, Soc2Availability, Dora }));

        var locked = recovery.Count(r => r.Immutability != ImmutabilityMode.None);
        findings.Add(new ControlFinding(
            "Backup copies are protected against deletion or alteration",
            recovery.Count == 0 ? ControlStatus.NotAssessed : locked == recovery.Count ? ControlStatus.Pass : locked == 0 ? ControlStatus.Fail : ControlStatus.Warning,
            recovery.Count == 0 ? "No databases are in scope."
                : $"{locked} of {recovery.Count} databases are stored with object-lock or immutable " +
                  "blob retention in force.",
            new[] { "ISO/IEC 27001:2022 A.8.13", Nis2, "DORA Article 12(3)" }));

        // The jobs.Count check is needed because All over an empty list is true.
        var retentionDefined = jobs.Count > 0 && jobs.All(j => j.AllRetention().Any());
        findings.Add(new ControlFinding(
            "Retention periods for backup copies are defined and enforced",
            jobs.Count == 0 ? ControlStatus.NotAssessed : retentionDefined ? ControlStatus.Pass : ControlStatus.Warning,
            jobs.Count == 0 ? "No backup jobs are configured."
                : $"{jobs.Count(j => j.AllRetention().Any(r => r.GfsEnabled))} of {jobs.Count} jobs use " +
                  "grandfather-father-son retention; the rest keep a fixed number of copies.",
            new[] { "ISO/IEC 27001:2022 A.5.33", "DORA Article 12" }));

        return findings;
    }
    private static string Describe(TimeSpan span)
    {
        // For example, 0.4 s shows as "1s" so a short span is never printed as zero, 45 s shows as
        // "45s", 90 s as "1m 30s", 26 h as "1d 02h" and 3 h 5 m as "3h 05m".
        if (span < TimeSpan.FromMinutes(1)) return $"{Math.Max(1, (int)span.TotalSeconds)}s";
        if (span < TimeSpan.FromHours(1)) return $"{(int)span.TotalMinutes}m {span.Seconds:00}s";
        if (span < TimeSpan.FromDays(1)) return $"{(int)span.TotalHours}h {span.Minutes:00}m";
        return $"{(int)span.TotalDays}d {span.Hours:00}h";
    }

    private static string Describe(JobDto job)
    {
        // The job's own retention always comes first. Per-destination overrides follow in
        // destination order, separated by semicolons.
        var defs = Describe(job.Retention);
        // Destinations with their own retention are stated separately rather than quoting only the
        // job's retention.
        foreach (var d in job.Destinations.Where(d => d.Retention is not null))
            defs += "; " + d.DisplayName + ": " + Describe(d.Retention!);
        return defs;
    }

    private static string Describe(RetentionDto retention)
    {
        // A KeepLast of zero or less is shown as 1.
        var text = $"Keep the newest {Math.Max(1, retention.KeepLast)} of each kind (full, differential, log) per database";
        if (retention.GfsEnabled)
            text += $", plus GFS — {retention.KeepDaily} daily, {retention.KeepWeekly} weekly, {retention.KeepMonthly} monthly, {retention.KeepYearly} yearly";
        // The minimum age is mentioned only when it is positive.
        if (retention.MinimumAgeDays > 0)
            text += $"; nothing younger than {retention.MinimumAgeDays} days";
        return text;
    }

    private static string Fingerprint(EvidencePack pack)
    {
        // The period bounds and machine name are hashed, but the generation time and product
        // version are not. Two runs with the same nowUtc and the same data therefore get the same
        // id.
        var parts = new List<string> { pack.FromUtc.ToString("O"), pack.ToUtc.ToString("O"), pack.Machine };
        // Each list is hashed in the order it was built, so changing a sort order changes the id
        // even when the content is the same.
        parts.AddRange(pack.Databases.Select(d => $"{d.JobName}/{d.Database}/{d.LastGoodBackupUtc:O}/{d.Copies}"));
        parts.AddRange(pack.Drills.Select(d => $"{d.WhenUtc:O}/{d.JobName}/{d.Result}"));
        parts.AddRange(pack.Gaps.Select(g => $"{g.Level}/{g.Title}"));
        parts.AddRange(pack.Controls.Select(c => $"{c.Requirement}/{c.Status}"));
        var bytes = System.Text.Encoding.UTF8.GetBytes(string.Join('\n', parts));
        // Only the first 12 hex characters (48 bits) of the SHA-256 digest become the report id.
        // Convert.ToHexString emits uppercase, so the id is always 12 uppercase hex characters.
        return Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(bytes))[..12];
    }

    // A run counts as a restore drill when it is flagged as one or its destination summary says so.
    internal static bool IsDrillRun(RunDto r) => r.IsDrill || string.Equals(r.DestinationSummary, "restore drill", StringComparison.OrdinalIgnoreCase);
}
