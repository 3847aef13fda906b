/*
 * Turns job definitions and run history into the figures for an overview screen: counts, a success
 * rate, sizes, a per-day activity chart, per-job summary lines and a sorted list of things that
 * need attention. Compute is the entry point. It replaces null lists with empty ones, keeps only
 * backup runs, and passes that filtered list to the builder methods. BuildAttention merges three
 * sources: findings recorded by runs, per-job checks of settings and restore drills, and
 * ReadinessAnalyzer findings, which receive the median sizes from NightlyBytes. The class holds no
 * state, and nowUtc is its only clock.
 */
using MiriTo.Contracts;
namespace MiriTo.Core.Analytics;

/// <summary>
/// The numbers <see cref="OverviewStats" /> is built from.
/// </summary>
public static class OverviewCalculator
{
    /// <summary>
    /// A job is flagged once this many whole days have passed since its last good run. Days are
    /// truncated, so 2.9 days counts as 2 and is not flagged.
    /// </summary>
    private const int StaleDays = 3;

    /// <summary>
    /// Every kind except LocalFolder counts as off-machine, so any other destination kind is
    /// treated as leaving the machine.
    /// </summary>
    private static bool LeavesTheMachine(DestinationKind kind) => kind != DestinationKind.LocalFolder;

    // The reference a size is measured against: the median of a job's last fourteen successful
    // runs that wrote anything, and deliberately not the previous run.
    private static Dictionary<string, long> NightlyBytes(IReadOnlyList<JobDto> jobs, IReadOnlyList<RunDto> runs)
    {
        // Jobs with no qualifying run get no entry at all, rather than an entry of zero.
        var sizes = new Dictionary<string, long>(StringComparer.Ordinal);
        foreach (var job in jobs)
        {
            // Takes the newest fourteen runs by start time, then re-sorts them by size ascending
            // so the middle index holds the median.
            var recent = runs.Where(r => r.JobId == job.Id && r.SizeBytes > 0
                                         && r.Status is RunStatus.Succeeded or RunStatus.Warning)
                .OrderByDescending(r => r.StartedUtc).Take(14).Select(r => r.SizeBytes).OrderBy(b => b).ToList();
            // For an even count this picks the upper middle value. With sizes [10, 20, 30, 40], 4
            // / 2 = 2 selects 30. With a single run, its own size is used.
            if (recent.Count != 0) sizes[job.Id] = recent[recent.Count / 2];
        }
        return sizes;
    }

    /// <summary>Join names for a sentence. The cap keeps a line from ending in a paragraph.</summary>
    private static string NameList(IReadOnlyList<string> names, int cap = 3) =>
        names.Count switch
        {
            0 => "",
            1 => names[0],
            _ when names.Count <= cap => string.Join(", ", names.Take(names.Count - 1))
                                       + " and " + names[names.Count - 1],
            _ => $"{string.Join(", ", names.Take(cap))} and {names.Count - cap} other"
               + (names.Count - cap == 1 ? "" : "s"),
        };

    /// <summary>
    /// windowDays only shapes the window counts and the activity chart. Last success, on-file
    /// bytes, job lines and attention all use the full backup-run history. When posture is null it
    /// is computed here from artifacts and drills.
    /// </summary>
    public static OverviewStats Compute(
        IReadOnlyList<JobDto> jobs,
        IReadOnlyList<RunDto> runs,
        DateTime nowUtc,
        int windowDays = 14,
        bool archivesEncrypted = true,
        bool archivePasswordSaved = true,
        IReadOnlyList<ArtifactDto>? artifacts = null,
        IReadOnlyList<DrillCoverageDto>? drills = null,
        IReadOnlyList<RecoveryPostureDto>? posture = null,
        IReadOnlyList<ReadinessCheckDto>? readiness = null,
        IReadOnlyList<UnprotectedDatabaseDto>? unprotected = null)
    {
        // The lists are declared non-nullable but are still coalesced, so a null from a caller
        // yields empty results instead of an exception.
        jobs ??= Array.Empty<JobDto>();
        runs ??= Array.Empty<RunDto>();
        artifacts ??= Array.Empty<ArtifactDto>();
        drills ??= Array.Empty<DrillCoverageDto>();
        // Keeps the window between 1 and 90 days, so 0 becomes 1 and 365 becomes 90.
        windowDays = Math.Clamp(windowDays, 1, 90);

        // Only runs that moved data are counted.
        runs = runs.Where(r => r.IsBackupRun).ToList();

        // The window counts calendar days at UTC midnight. With windowDays 14, from is 13 days
        // before today's midnight, which covers today and the 13 days before it.
        var to = nowUtc.Date;
        var from = to.AddDays(-(windowDays - 1));

        // No upper bound is applied. The window keeps Running runs, which are counted separately
        // in the stats.
        var window = runs.Where(r => r.StartedUtc >= from).ToList();
        // Only these three statuses are finished. Any other status is left out of the success rate
        // and the byte total.
        var finished = window.Where(r => r.Status is RunStatus.Succeeded or RunStatus.Warning
                                                     or RunStatus.Failed).ToList();

        var succeeded = finished.Count(r => r.Status is RunStatus.Succeeded or RunStatus.Warning);
        var failed = finished.Count(r => r.Status == RunStatus.Failed);
        // Warning counts as success. For example, 9 succeeded or warned and 1 failed gives 90.0.
        // With nothing finished the result is 0 rather than a division by zero.
        var successPercent = finished.Count == 0 ? 0.0 : (double)succeeded / finished.Count * 100.0;

        // Runs with no finish time, and spans of zero or less, are dropped so they cannot pull the
        // average down.
        var durations = finished.Where(r => r.FinishedUtc.HasValue)
                                .Select(r => r.FinishedUtc!.Value - r.StartedUtc)
                                .Where(d => d > TimeSpan.Zero)
                                .ToList();

        // Picks the earliest scheduled run among enabled jobs. OrderBy is stable, so ties go to
        // the job listed first.
        var nextRun = jobs.Where(j => j.Enabled && j.NextRunUtc.HasValue).OrderBy(j => j.NextRunUtc).FirstOrDefault();
        // Looks across all backup runs, not just the window. Runs are ordered by finish time,
        // falling back to start time when no finish is recorded.
        var lastSuccess = runs.Where(r => r.Status is RunStatus.Succeeded or RunStatus.Warning)
                              .OrderByDescending(r => r.FinishedUtc ?? r.StartedUtc).FirstOrDefault();

        // The newest successful run of each job, summed.
        var onFileBytes = runs.Where(r => r.Status is RunStatus.Succeeded or RunStatus.Warning)
                              .GroupBy(r => r.JobId)
                              .Sum(g => g.OrderByDescending(r => r.StartedUtc).First().SizeBytes);

        // The average is zero when no run has a usable duration.
        var avgDuration = durations.Count != 0
            ? TimeSpan.FromSeconds(durations.Average(d => d.TotalSeconds))
            : TimeSpan.Zero;

        // The arguments are positional, so their order must match OverviewStats exactly. The
        // database count is passed twice. The tested count uses the same 90-day drill horizon as
        // BuildAttention.
        return new OverviewStats(
            jobs.Count,
            jobs.Count(j => j.Enabled),
            jobs.Where(j => !j.IsFileJob).Sum(j => j.Databases.Count),
            jobs.Sum(j => j.Destinations.Count),
            window.Count,
            succeeded,
            failed,
            window.Count(r => r.Status == RunStatus.Running),
            successPercent,
            finished.Sum(r => r.SizeBytes),
            avgDuration,
            nextRun?.NextRunUtc, nextRun?.Name,
            lastSuccess?.FinishedUtc ?? lastSuccess?.StartedUtc,
            onFileBytes,
            BuildActivity(window, nowUtc, windowDays),
            BuildAttention(jobs, runs, nowUtc, archivesEncrypted, archivePasswordSaved, drills, readiness, unprotected),
            BuildJobLines(jobs, runs),
            posture ?? RecoveryPostureCalculator.Build(jobs, artifacts, drills, nowUtc),
            jobs.Sum(j => RecoveryPostureCalculator.Coverage(j, drills, nowUtc, 90).Tested),
            jobs.Where(j => !j.IsFileJob).Sum(j => j.Databases.Count),
            jobs.Count(j => j.IsFileJob));
    }

    /// Successes and failures per day, oldest first.
    private static IReadOnlyList<DayBar> BuildActivity(IReadOnlyList<RunDto> window, DateTime nowUtc, int days)
    {
        // There is always exactly one bar per day, including days with no runs.
        var bars = new List<DayBar>(days);
        // Counting d down from days-1 to 0 puts the oldest day first and today last, so the first
        // bar falls on the window's from date.
        for (var d = days - 1; d >= 0; d--)
        {
            var day = nowUtc.Date.AddDays(-d);
            // Runs are matched by the UTC calendar date of their start, so a run that crosses
            // midnight lands on the day it began.
            var day0 = window.Where(r => r.StartedUtc.Date == day).ToList();
            bars.Add(new DayBar(day,
                day0.Count(r => r.Status is RunStatus.Succeeded or RunStatus.Warning),
                day0.Count(r => r.Status == RunStatus.Failed)));
        }
        return bars;
    }

    /// <summary>
    /// LastSizeBytes comes from the newest run that is not running, whatever its status. LastRunUtc
    /// and LastStatus come from the job record instead, so these fields can describe different
    /// runs.
    /// </summary>
    private static IReadOnlyList<JobLine> BuildJobLines(IReadOnlyList<JobDto> jobs, IReadOnlyList<RunDto> runs) =>
        jobs.Select(job =>
        {
            var last = runs.Where(r => r.JobId == job.Id && r.Status != RunStatus.Running)
                           .OrderByDescending(r => r.StartedUtc).FirstOrDefault();

            return new JobLine(
                JobId: job.Id,
                Name: job.Name,
                Engine: job.EngineLabel,
                Server: job.Connection.Server,
                Databases: job.Databases.Count,
                Destinations: job.Destinations.Count,
                LastRunUtc: job.LastRunUtc,
                LastStatus: job.LastStatus,
                NextRunUtc: job.NextRunUtc,
                LastSizeBytes: last?.SizeBytes ?? 0,
                Enabled: job.Enabled);
        }).ToList();

    /// <summary>
    /// Only what needs a human, ordered by how much it matters.
    ///
    /// <para>A job with nothing wrong contributes nothing.</para>
    /// </summary>
    private static IReadOnlyList<Attention> BuildAttention(
        IReadOnlyList<JobDto> jobs,
        IReadOnlyList<RunDto> runs,
        DateTime nowUtc, bool archivesEncrypted = true, bool archivePasswordSaved = true,
        IReadOnlyList<DrillCoverageDto>? drills = null,
        IReadOnlyList<ReadinessCheckDto>? readiness = null,
        IReadOnlyList<UnprotectedDatabaseDto>? unprotected = null)
    {
        // Defaulting drills keeps the Any and Coverage calls below from seeing null.
        drills ??= Array.Empty<DrillCoverageDto>();
        var items = new List<Attention>();

        // The missing-password item is only added when jobs exist, so with no jobs the no-jobs
        // item is the only one returned.
        if (archivesEncrypted && !archivePasswordSaved && jobs.Count > 0)
            items.Add(new Attention(AttentionLevel.Critical, "Your archive password has never been saved",
                "Backups are AES-256 encrypted, and the password is stored only on this machine. If this server is lost, every archive it has written becomes unopenable — by you, and by us. Open Settings and choose \"Show the archive password\", then keep the sheet somewhere else: a password manager, or paper in a different building."));

        // Returning early skips the run findings and the readiness findings, since neither has a
        // job to attach to.
        if (jobs.Count == 0)
        {
            items.Add(new Attention(AttentionLevel.Critical, "Nothing is being backed up",
                "No backup jobs exist yet. Create one and nothing on this machine is protected until you do."));
            return items;
        }

        items.AddRange(DataChangeFindings(jobs, runs));

        foreach (var job in jobs)
        {
            // A job that has never run and is not ready produces this one warning and nothing
            // else, because continue skips every later check.
            if (!job.LastRunUtc.HasValue && !job.IsReadyToRun)
            {
                items.Add(new Attention(AttentionLevel.Warning,
                    $"{job.Name} is not finished",
                    $"It will not run until {job.SetupGap}, and nothing is protected by it until it does.",
                    job.Id));
                continue;
            }

            // File jobs are checked for chosen sources, and database jobs for selected databases.
            // At most one of these two items can appear.
            if (job.IsFileJob && job.Files.Sources.Count == 0)
                items.Add(new Attention(AttentionLevel.Critical, $"{job.Name} has no files or folders chosen",
                    "It backed up before and cannot now: with nothing chosen the job no longer runs at all. Choose the folders to protect.",
                    job.Id));
            else if (!job.IsFileJob && job.Databases.Count == 0)
                items.Add(new Attention(AttentionLevel.Critical, $"{job.Name} has no databases selected",
                    "It backed up before and cannot now: with nothing selected the job no longer runs at all. Choose the databases to protect.",
                    job.Id));

            if (job.Destinations.Count == 0)
                items.Add(new Attention(AttentionLevel.Critical, $"{job.Name} has nowhere to store backups",
                    "With no destination there is nothing to upload an archive to, so the job no longer runs.",
                    job.Id));

            // The else-if means a never-run enabled job is not also judged on LastStatus. A
            // disabled job that never ran falls through to the LastStatus check.
            if (!job.LastRunUtc.HasValue && job.Enabled)
                items.Add(new Attention(AttentionLevel.Critical, $"{job.Name} has never run",
                    "Run it once by hand and watch it finish. Permissions and destination credentials fail on the first run, and it is better to find out now than at 2am.",
                    job.Id));
            else if (job.LastStatus == RunStatus.Failed)
                items.Add(new Attention(AttentionLevel.Critical, $"{job.Name} last failed",
                    "The most recent backup did not complete. Open the run to see the engine's own error.",
                    job.Id));

            var lastGood = runs.Where(r => r.JobId == job.Id
                                           && r.Status is RunStatus.Succeeded or RunStatus.Warning)
                               .OrderByDescending(r => r.StartedUtc).FirstOrDefault();
            // When a job has no successful run, no staleness item is raised. A job that only ever
            // failed is covered by the LastStatus check above.
            if (job.Enabled && job.LastRunUtc.HasValue && lastGood is not null)
            {
                // The count is truncated, so 3.9 days gives 3, which meets StaleDays and is
                // flagged, while 2.99 gives 2 and is not.
                var days = (int)(nowUtc - lastGood.StartedUtc).TotalDays;
                if (days >= StaleDays)
                    items.Add(new Attention(AttentionLevel.Critical, $"{job.Name} has no recent backup",
                        $"The last successful backup was {days} days ago. Anything changed since then "
                        + "is not recoverable.",
                        job.Id));
            }

            if (!job.Enabled)
                items.Add(new Attention(AttentionLevel.Warning, $"{job.Name} is turned off",
                    "It will not run on its schedule until it is enabled again.",
                    job.Id));

            // Off-machine destination names are de-duplicated and joined with " and ", and the
            // wording depends on whether the job backs up files or databases.
            if (!archivesEncrypted && job.Destinations.Any(d => LeavesTheMachine(d.Kind)))
                items.Add(new Attention(AttentionLevel.Warning, $"{job.Name} sends unencrypted copies off this machine",
                    "Archives are written without a password, and this job uploads them to "
                  + string.Join(" and ", job.Destinations.Where(d => LeavesTheMachine(d.Kind))
                                     .Select(d => d.DisplayName).Distinct())
                  + (job.IsFileJob
                        ? ". Anyone who obtains one can open every file in it. Turn on AES-256 "
                        : ". Anyone who obtains one can read every row in the database. Turn on AES-256 ")
                  + "encryption under Settings, or keep this job's copies on storage you control.",
                    job.Id));

            // An empty destination list is excluded here because it already raised the critical
            // item above.
            if (job.Destinations.Count > 0 && !job.Destinations.Any(d => LeavesTheMachine(d.Kind)))
                items.Add(new Attention(AttentionLevel.Warning, $"{job.Name} keeps every copy on this machine",
                    "A local folder protects you from a bad UPDATE and from nothing else — not a failed disk, not ransomware, not a fire. Add one destination somewhere else.",
                    job.Id));

            var isSqlJob = !job.IsFileJob;
            // Database jobs go down one branch only: drills off gives one of two warnings, a
            // failed last drill gives a critical item, and otherwise each database's coverage is
            // checked.
            if (isSqlJob && !job.Drill.Enabled)
            {
                // Only a past Passed result counts as proof. A Failed or other result leaves the job in
                // the never-test-restored wording.
                var hadProof = drills.Any(d => d.JobId == job.Id && d.Result == VerificationResult.Passed);
                items.Add(hadProof
                    ? new Attention(AttentionLevel.Warning, $"{job.Name} has stopped test-restoring",
                        "Its backups have been restored before, but restore drills are switched off, so nothing is renewing that proof. It goes stale from here.", job.Id)
                    : new Attention(AttentionLevel.Warning, $"{job.Name} is never test-restored",
                        "A backup nobody has restored is a hypothesis. Turn on restore drills and it becomes a fact, on a schedule, without anyone remembering to check.", job.Id));
            }
            else if (isSqlJob && job.Drill.LastResult == VerificationResult.Failed)
                items.Add(new Attention(AttentionLevel.Critical, $"{job.Name} failed its restore drill",
                    "The backup exists but did not restore. This is the one failure that matters most.", job.Id));
            else if (isSqlJob)
            {
                // The 90-day horizon matches the one used in Compute and the number shown in the
                // overdue message.
                var drill = RecoveryPostureCalculator.Coverage(job, drills, nowUtc, 90);

                // Unless the job has at least one drill record, the per-database items below are
                // not raised.
                bool asked = drills.Any(d => d.JobId == job.Id);
                if (asked && drill.Failing.Count > 0)
                    items.Add(new Attention(AttentionLevel.Critical,
                        $"{job.Name} has databases that failed to restore",
                        "The most recent drill of " + NameList(drill.Failing)
                        + " did not restore. Other databases in this job are passing, so the job as a whole looks healthy — these do not.",
                        job.Id));

                if (asked && drill.NeverTested.Count > 0)
                    items.Add(new Attention(AttentionLevel.Warning,
                        $"{job.Name} has databases that have never been test-restored",
                        $"{drill.Tested} of {drill.Total} are proven. Nothing has ever restored "
                        + $"{NameList(drill.NeverTested)}. Drills rotate through a job's databases, so "
                        + "this clears by itself as they come round — sooner if you run one by hand.",
                        job.Id));

                if (asked && drill.Overdue.Count > 0)
                    items.Add(new Attention(AttentionLevel.Warning,
                        $"{job.Name} has proof that has expired",
                        $"{NameList(drill.Overdue)} last restored successfully more than {90} days ago. A restore proven that long "
                        + "ago says little about the database as it is now.",
                        job.Id));
            }

            // Every job that reaches this point is checked, including disabled ones.
            if (!job.Email.Enabled)
                items.Add(new Attention(AttentionLevel.Warning, $"{job.Name} sends no email reports",
                    "If it starts failing tonight, nothing will tell you. Turn on failure reports.",
                    job.Id));
        }

        // Readiness findings receive median sizes built from the backup-only runs that Compute
        // filtered.
        var readinessFindings = ReadinessAnalyzer.Findings(jobs, readiness ?? Array.Empty<ReadinessCheckDto>(),
            unprotected ?? Array.Empty<UnprotectedDatabaseDto>(), nowUtc,
            NightlyBytes(jobs, runs));
        items.AddRange(readinessFindings);

        // Items are sorted by the numeric order of AttentionLevel, then by title ignoring case, so
        // the order of insertion above does not survive.
        return items.OrderBy(a => a.Level).ThenBy(a => a.Title, StringComparer.OrdinalIgnoreCase).ToList();
    }

    /// <summary>
    /// Findings recorded by a job's newest finished run that has any.
    ///
    /// <para>Only while nothing has finished since: a run that recorded discoveries and was then
    /// followed by another finished run reports nothing.</para>
    /// </summary>
    private static IEnumerable<Attention> DataChangeFindings(
        IReadOnlyList<JobDto> jobs, IReadOnlyList<RunDto> runs)
    {
        // Duplicate job ids make ToDictionary throw.
        var names = jobs.ToDictionary(j => j.Id, j => j.Name, StringComparer.Ordinal);

        // For each job, takes the newest run that has finished and recorded at least one finding.
        var newest = runs.Where(r => r.Status != RunStatus.Running && r.Findings.Count > 0)
                         .GroupBy(r => r.JobId, StringComparer.Ordinal)
                         .Select(g => g.OrderByDescending(r => r.StartedUtc).First());

        foreach (var run in newest)
        {
            // Any later finished run, even a failed one or one with no findings, hides the older
            // run's findings.
            if (runs.Any(r => r.JobId == run.JobId && r.Status != RunStatus.Running
                                                   && r.StartedUtc > run.StartedUtc))
            {
                continue;
            }

            // Falls back to the name stored on the run when the job is no longer in the list.
            var job = names.GetValueOrDefault(run.JobId, run.JobName);
            foreach (var f in run.Findings)
            {
                // A Critical finding stays critical and every other level becomes a warning. Only
                // critical findings get the note about the held-back backup appended to their
                // detail.
                yield return new Attention(f.Level == FindingLevel.Critical
                                               ? AttentionLevel.Critical : AttentionLevel.Warning,
                    $"{job}: {f.Headline}",
                    f.Detail + (f.Level == FindingLevel.Critical
                        ? " The backup taken beforehand has been held back from retention so it is still there when you need it."
                        : ""),
                    run.JobId);
            }
        }
    }
}
