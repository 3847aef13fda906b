/*
 * Works out readiness findings from data already in the store: jobs, recent readiness checks and
 * per-server database inventory. Unprotected matches inventory against the databases each job
 * selects on the same server and returns the non-system databases no job claims. Each is listed
 * once per server, sorted by server then name. Findings turns each recent check into attentions
 * about connection, selection, permission, write access and free space, then adds one finding per
 * server for unprotected databases that can be backed up. Unprotected's output is the list
 * Findings expects as its third argument.
 */
using MiriTo.Contracts;
namespace MiriTo.Core.Analytics;

/// <summary>
/// What a green last run leaves unsaid. Every input is data already in
/// the store, and nothing is written.
///
/// The findings are about absence rather than failure, which is why an
/// execution history cannot produce them: a renamed database is simply
/// not the job's business any more, a server it connects to but never
/// reads is never looked at, and space only runs out after the last
/// nightly that would have shown it.
/// </summary>
public static class ReadinessAnalyzer
{
    /// <summary>A check older than this stops being evidence about the job.</summary>
    public const int CheckStaleDays = 2;

    /// <summary>
    /// A writable destination with fewer nights of space than this, at the job's nightlyBytes rate,
    /// raises a finding.
    /// </summary>
    private const int LowSpaceNights = 7;

    public static List<UnprotectedDatabaseDto> Unprotected(
        IReadOnlyList<JobDto>? jobs,
        IReadOnlyList<(string JobId, string Server, DatabaseInfoDto Database, DateTime SeenUtc)>? inventory)
    {
        jobs ??= [];
        inventory ??= [];

        // Jobs are grouped by server name, ignoring case. Jobs with a null server share the ""
        // key, and jobs on the same server merge into one set.
        var claimed = new Dictionary<string, HashSet<string>>(StringComparer.OrdinalIgnoreCase);
        foreach (var job in jobs)
        {
            var server = job.Connection.Server ?? "";
            if (!claimed.TryGetValue(server, out var set))
                claimed[server] = set = new(StringComparer.OrdinalIgnoreCase);
            foreach (var db in job.Databases)
                set.Add(db);
        }

        // ToDictionary throws ArgumentException if two jobs share an Id.
        var names = jobs.ToDictionary(j => j.Id, j => j.Name, StringComparer.Ordinal);

        var found = new List<UnprotectedDatabaseDto>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var (jobId, server, db, seenUtc) in inventory)
        {
            if (db.IsSystem) continue;
            // A database is protected if any job selects it on a server of the same name, ignoring
            // case. The server strings are compared as written, so two spellings of one instance
            // do not match.
            if (claimed.TryGetValue(server, out var chosen) && chosen.Contains(db.Name))
                continue;
            // The NUL separator keeps pairs like ("ab","c") and ("a","bc") apart. The first
            // inventory row for a pair wins, so SeenByJobId and SeenUtc come from that row.
            if (!seen.Add(server + "\0" + db.Name))
                continue;

            found.Add(new UnprotectedDatabaseDto
            {
                Server = server,
                DatabaseName = db.Name,
                SeenByJobId = jobId,
                SeenByJobName = names.GetValueOrDefault(jobId, ""),
                SeenUtc = seenUtc,
                CanBackUp = db.CanBackUp,
                BlockedReason = db.BackupBlockedReason,
            });
        }

        // Sorting makes the output independent of inventory order, since deduplication keeps
        // whichever row came first.
        return found.OrderBy(d => d.Server, StringComparer.OrdinalIgnoreCase)
                    .ThenBy(d => d.DatabaseName, StringComparer.OrdinalIgnoreCase)
                    .ToList();
    }

    public static List<Attention> Findings(
        IReadOnlyList<JobDto>? jobs,
        IReadOnlyList<ReadinessCheckDto>? checks,
        IReadOnlyList<UnprotectedDatabaseDto>? unprotected,
        DateTime nowUtc,
        IReadOnlyDictionary<string, long>? nightlyBytes = null)
    {
        jobs ??= [];
        checks ??= [];
        unprotected ??= [];

        var list = new List<Attention>();

        var names = jobs.ToDictionary(j => j.Id, j => j.Name, StringComparer.Ordinal);
        var fileJobs = jobs.Where(j => j.IsFileJob).Select(j => j.Id).ToHashSet(StringComparer.Ordinal);

        foreach (var c in checks)
        {
            // The comparison is strictly greater, so a check exactly 48 hours old is kept and one
            // 2.5 days old is dropped. A check dated after nowUtc gives a negative span and is
            // kept.
            if ((nowUtc - c.WhenUtc).TotalDays > CheckStaleDays) continue;
            // Uses the job's current name and falls back to the name stored on the check if the
            // job no longer exists.
            var name = names.GetValueOrDefault(c.JobId, c.JobName);

            if (!c.ConnectionOk)
            {
                var what = fileJobs.Contains(c.JobId) ? "cannot find the files it backs up" : "cannot reach its database server";
                list.Add(new Attention(AttentionLevel.Critical,
                    $"{name} {what}",
                    $"Checked {Ago(nowUtc - c.WhenUtc)} as {Identity(c.Identity)} and it failed: {c.ConnectionMessage} "
                    + "Tonight's backup will fail the same way unless this is fixed.", c.JobId));
                // After a failed connection the rest of the check's results are not reported,
                // because they could not have been measured.
                continue;
            }

            if (c.Missing.Count > 0)
                list.Add(new Attention(AttentionLevel.Critical,
                    $"{name} is set to back up databases the server no longer has",
                    $"{string.Join(", ", c.Missing)} {(c.Missing.Count == 1 ? "is" : "are")} selected on this job but not on the server. "
                    + "Either it was renamed or dropped, or the job is pointed at the wrong instance.", c.JobId));

            if (c.NotBackupable.Count > 0)
                list.Add(new Attention(AttentionLevel.Critical,
                    $"{name} may not back up every database it is set to",
                    $"{Identity(c.Identity)} can see {string.Join(", ", c.NotBackupable)} but is not permitted to back "
                    + $"{(c.NotBackupable.Count == 1 ? "it" : "them")} up. "
                    + "Seeing a database name proves nothing — SQL Server shows every name to every login. "
                    + "Grant that account db_backupoperator on it.", c.JobId));

            foreach (var d in c.Destinations.Where(d => !d.Ok))
                list.Add(new Attention(AttentionLevel.Critical,
                    $"{name} cannot write to {d.Label}",
                    $"{d.Message} {(d.Remedy.Length > 0 ? d.Remedy + " " : "")}This was checked in daylight so it can be fixed before tonight."
                    , c.JobId));

            if (nightlyBytes != null)
            {
                // A job with no entry gets 0, which skips the space finding for it.
                var need = nightlyBytes.GetValueOrDefault(c.JobId);
                if (need > 0)
                    foreach (var d in c.Destinations.Where(d => d.Ok && d.FreeBytes > 0))
                    {
                        // This is integer division. With 50 GB free and 20 GB a night, nights is
                        // 2, which gives Needs. A value of 1 or 0 gives Critical, and 7 or more
                        // gives nothing. Destinations reporting 0 free bytes never reach this
                        // line.
                        long nights = d.FreeBytes / need;
                        if (nights >= LowSpaceNights) continue;
                        list.Add(new Attention(
                            nights <= 1 ? AttentionLevel.Critical : AttentionLevel.Needs,
                            $"{name} is running out of room on {d.Label}",
                            nights <= 1
                                ? "There is not enough free space for another backup of this job. The next run will fail on a full destination."
                                : $"About {nights} more night(s) of backups will fit at the current rate. "
                                  + "Retention will not free space fast enough once it runs out.", c.JobId));
                    }
            }
        }

        if (unprotected.Count > 0)
        {
            // This is the finding that justifies using every database on a
            // server rather than only the ones someone remembered to select:
            // a database with nothing backing it up is invisible to every run.
            foreach (var server in unprotected.Where(d => d.CanBackUp)
                                              .GroupBy(d => d.Server, StringComparer.OrdinalIgnoreCase))
            {
                // The finding is attributed to the job that saw the first database in the group.
                var dbs = server.ToList();
                list.Add(new Attention(AttentionLevel.Critical,
                    $"{server.Key} has {dbs.Count} database(s) in no backup job",
                    $"{string.Join(", ", dbs.Select(d => d.DatabaseName))} "
                    + $"{(dbs.Count == 1 ? "is" : "are")} on a server MiriTo connects to and {(dbs.Count == 1 ? "is" : "are")} backed up by nothing. "
                    + "No run fails when this happens, so nothing else would ever tell you.", dbs[0].SeenByJobId));
            }
        }

        // Sorts by the numeric value of AttentionLevel. OrderBy is stable, so findings at the same
        // level keep the order they were added in.
        return list.OrderBy(a => a.Level).ToList();
    }

    /// <summary>
    /// A blank identity is shown as the service account rather than as an empty name.
    /// </summary>
    private static string Identity(string identity) =>
        string.IsNullOrWhiteSpace(identity) ? "the backup service" : identity;

    /// <summary>
    /// Values are truncated. For example, 90 minutes gives "1 hour(s) ago" and 47 hours gives "1
    /// day(s) ago".
    /// </summary>
    private static string Ago(TimeSpan span) =>
        span.TotalHours < 1 ? "less than an hour ago"
        : span.TotalHours < 24 ? $"{(int)span.TotalHours} hour(s) ago"
        : $"{(int)span.TotalDays} day(s) ago";
}
