/*
 * Stores backup runs, their log lines and their shape findings in SQLite through BrarevelDatabase.
 * Every write goes through _db.WriteAsync, and every read opens its own connection with _db.Open.
 * A run row is first inserted by CreateAsync and later rewritten by UpdateAsync, which matches on
 * the run id. Log lines hang off the run id with a caller-chosen sequence number, and findings are
 * fetched by run id from a ShapeStore built over the same database. RecoverInterruptedAsync and
 * PruneAsync both act across all jobs at once.
 */
using Microsoft.Data.Sqlite;
using MiriTo.Contracts;

namespace MiriTo.Core.Storage;

/// <summary>Run history, run logs and logged shape findings.</summary>
public sealed class RunStore
{
    private readonly BrarevelDatabase _db;
    private readonly ShapeStore _shapes;

    public RunStore(BrarevelDatabase db)
    {
        _db = db;
        // The ShapeStore shares this store's database, so findings read here come from the same
        // file that holds the runs.
        _shapes = new ShapeStore(db);
    }

    /// <summary>
    /// CreateAsync must come first for each run, because UpdateAsync only rewrites an existing row;
    /// with no matching id its UPDATE changes nothing and raises no error.
    /// </summary>
    public Task CreateAsync(RunDto run, CancellationToken ct = default) =>
        _db.WriteAsync(async connection =>
        {
            await using var cmd = connection.CreateCommand();
            cmd.CommandText = """
                INSERT INTO runs (id, job_id, job_name, kind, status, percent, started_utc, finished_utc,
                                  size_bytes, dest_summary, primary_db, manual, verification)
                VALUES ($id, $job, $name, $kind, $status, $pct, $started, $finished, $size, $dest, $db, $manual, $ver)
                """;
            Bind(cmd, run);
            await cmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
        }, ct);

    /// <summary>
    /// Only the columns listed here change, so job_id, kind, started_utc and manual keep their
    /// values from CreateAsync even though Bind also supplies them.
    /// </summary>
    public Task UpdateAsync(RunDto run, CancellationToken ct = default) =>
        _db.WriteAsync(async connection =>
        {
            await using var cmd = connection.CreateCommand();
            cmd.CommandText = """
                UPDATE runs SET status = $status, percent = $pct, finished_utc = $finished,
                                size_bytes = $size, dest_summary = $dest, primary_db = $db,
                                verification = $ver, job_name = $name
                WHERE id = $id
                """;
            Bind(cmd, run);
            await cmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
        }, ct);

    /// <summary>
    /// Both CreateAsync and UpdateAsync use this. Enums are stored as their int values and booleans
    /// as 1/0. A null FinishedUtc is bound as DBNull, so the column holds NULL, which is the case
    /// Read checks with IsDBNull.
    /// </summary>
    private static void Bind(SqliteCommand cmd, RunDto run)
    {
        cmd.Parameters.AddWithValue("$id", run.Id);
        cmd.Parameters.AddWithValue("$job", run.JobId);
        cmd.Parameters.AddWithValue("$name", run.JobName);
        cmd.Parameters.AddWithValue("$kind", (int)run.Kind);
        cmd.Parameters.AddWithValue("$status", (int)run.Status);
        cmd.Parameters.AddWithValue("$pct", run.PercentComplete);
        cmd.Parameters.AddWithValue("$started", BrarevelDatabase.Utc(run.StartedUtc));
        cmd.Parameters.AddWithValue("$finished", (object?)BrarevelDatabase.Utc(run.FinishedUtc) ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$size", run.SizeBytes);
        cmd.Parameters.AddWithValue("$dest", run.DestinationSummary);
        cmd.Parameters.AddWithValue("$db", run.PrimaryDatabase);
        cmd.Parameters.AddWithValue("$manual", run.Manual ? 1 : 0);
        cmd.Parameters.AddWithValue("$ver", (int)run.Verification);
    }

    /// <summary>
    /// GetLog orders lines by seq, so the seq the caller passes here decides where the line
    /// appears.
    /// </summary>
    public Task AppendLogAsync(string runId, int seq, LogLineDto line, CancellationToken ct = default) =>
        _db.WriteAsync(async connection =>
        {
            await using var cmd = connection.CreateCommand();
            cmd.CommandText = "INSERT OR REPLACE INTO run_log (run_id, seq, ts_utc, level, text) VALUES ($r, $s, $t, $l, $x)";
            cmd.Parameters.AddWithValue("$r", runId);
            cmd.Parameters.AddWithValue("$s", seq);
            cmd.Parameters.AddWithValue("$t", BrarevelDatabase.Utc(line.TimestampUtc));
            cmd.Parameters.AddWithValue("$l", (int)line.Level);
            cmd.Parameters.AddWithValue("$x", line.Text);
            await cmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
        }, ct);

    /// <summary>
    /// Returns null when no run has this id. Findings are always set, to an empty list when the run
    /// has none; the log is read only when includeLog is true.
    /// </summary>
    public RunDto? Get(string runId, bool includeLog = true)
    {
        using var connection = _db.Open();
        using var cmd = connection.CreateCommand();
        cmd.CommandText = "SELECT * FROM runs WHERE id = $id";
        cmd.Parameters.AddWithValue("$id", runId);
        using var r = cmd.ExecuteReader();
        if (!r.Read()) return null;

        var run = Read(r);
        if (includeLog) run.Log = GetLog(runId);
        // ForRuns returns a map keyed by run id; a run with no findings is absent from it, so
        // GetValueOrDefault yields null and the empty list is used.
        run.Findings = _shapes.ForRuns([runId]).GetValueOrDefault(runId) ?? new List<RunFindingDto>();
        return run;
    }

    /// <summary>
    /// A null or empty jobId lists runs from every job. Rows come newest first by started_utc,
    /// capped at limit.
    /// </summary>
    public List<RunDto> GetHistory(string? jobId, int limit)
    {
        var results = new List<RunDto>();
        using (var connection = _db.Open())
        using (var cmd = connection.CreateCommand())
        {
            cmd.CommandText = string.IsNullOrEmpty(jobId)
                ? "SELECT * FROM runs ORDER BY started_utc DESC LIMIT $n"
                : "SELECT * FROM runs WHERE job_id = $job ORDER BY started_utc DESC LIMIT $n";
            if (!string.IsNullOrEmpty(jobId)) cmd.Parameters.AddWithValue("$job", jobId);
            cmd.Parameters.AddWithValue("$n", limit);
            using var r = cmd.ExecuteReader();
            while (r.Read()) results.Add(Read(r));
        }

        // Findings for all returned runs are fetched in one batch after the run query's connection
        // has been disposed.
        var findingsForRuns = _shapes.ForRuns([.. results.Select(r => r.Id)]);
        // Runs with no entry in the map keep the Findings value RunDto already had.
        if (findingsForRuns.Count > 0)
            foreach (var run in results)
                if (findingsForRuns.TryGetValue(run.Id, out var list)) run.Findings = list;

        return results;
    }

    public List<LogLineDto> GetLog(string runId)
    {
        var lines = new List<LogLineDto>();
        using var connection = _db.Open();
        using var cmd = connection.CreateCommand();
        cmd.CommandText = "SELECT ts_utc, level, text FROM run_log WHERE run_id = $id ORDER BY seq";
        cmd.Parameters.AddWithValue("$id", runId);
        using var r = cmd.ExecuteReader();
        while (r.Read())
        {
            lines.Add(new LogLineDto
            {
                TimestampUtc = BrarevelDatabase.ParseUtc(r.GetString(0)) ?? DateTime.UtcNow,
                Level = (LogLevel)r.GetInt32(1),
                Text = r.GetString(2)
            });
        }
        return lines;
    }

    /// <summary>Mark any run left "Running" as Failed - the service was stopped or crashed mid-run.</summary>
    public Task RecoverInterruptedAsync(CancellationToken ct = default) =>
        _db.WriteAsync(async connection =>
        {
            // Every run still marked Running, in any job, becomes Failed with finished_utc set to
            // the current time.
            await using var cmd = connection.CreateCommand();
            cmd.CommandText = """
                UPDATE runs SET status = $failed, finished_utc = $now
                WHERE status = $running
                """;
            cmd.Parameters.AddWithValue("$failed", (int)RunStatus.Failed);
            cmd.Parameters.AddWithValue("$running", (int)RunStatus.Running);
            cmd.Parameters.AddWithValue("$now", DateTime.UtcNow.ToString("O"));
            await cmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
        }, ct);

    public Task PruneAsync(int keepPerJob, CancellationToken ct = default) =>
        _db.WriteAsync(async connection =>
        {
            // keep only the most recent N runs per job
            await using var cmd = connection.CreateCommand();
            // A run is removed when at least $keep runs of the same job started strictly later.
            // For example, with keep = 3 and five runs t1 to t5, t1 has four later runs and t2 has
            // three, so both go, while t3 has two and stays. Runs that share a started_utc do not
            // count each other, so ties can leave more than $keep runs. A keep of 0 removes every
            // run. Log lines and findings are deleted first, while their runs still exist for the
            // subquery to find; deleting runs first would leave those rows behind.
            cmd.CommandText = """
                DELETE FROM run_log WHERE run_id IN (
                    SELECT id FROM runs r WHERE (
                        SELECT COUNT(*) FROM runs x WHERE x.job_id = r.job_id AND x.started_utc > r.started_utc
                    ) >= $keep);
                DELETE FROM shape_findings WHERE run_id IN (
                    SELECT id FROM runs r WHERE (
                        SELECT COUNT(*) FROM runs x WHERE x.job_id = r.job_id AND x.started_utc > r.started_utc
                    ) >= $keep);
                DELETE FROM runs WHERE id IN (
                    SELECT id FROM runs r WHERE (
                        SELECT COUNT(*) FROM runs x WHERE x.job_id = r.job_id AND x.started_utc > r.started_utc
                    ) >= $keep);
                """;
            cmd.Parameters.AddWithValue("$keep", keepPerJob);
            await cmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
        }, ct);

    /// <summary>
    /// Columns are looked up by name, which lets the SELECT * queries here feed it. An unparseable
    /// started_utc falls back to the current time, and a NULL finished_utc becomes null.
    /// </summary>
    private static RunDto Read(SqliteDataReader r) => new()
    {
        Id = r.GetString(r.GetOrdinal("id")),
        JobId = r.GetString(r.GetOrdinal("job_id")),
        JobName = r.GetString(r.GetOrdinal("job_name")),
        Kind = (BackupKind)r.GetInt32(r.GetOrdinal("kind")),
        Status = (RunStatus)r.GetInt32(r.GetOrdinal("status")),
        PercentComplete = r.GetInt32(r.GetOrdinal("percent")),
        StartedUtc = BrarevelDatabase.ParseUtc(r.GetString(r.GetOrdinal("started_utc"))) ?? DateTime.UtcNow,
        FinishedUtc = r.IsDBNull(r.GetOrdinal("finished_utc")) ? null : BrarevelDatabase.ParseUtc(r.GetString(r.GetOrdinal("finished_utc"))),
        SizeBytes = r.GetInt64(r.GetOrdinal("size_bytes")),
        DestinationSummary = r.GetString(r.GetOrdinal("dest_summary")),
        PrimaryDatabase = r.GetString(r.GetOrdinal("primary_db")),
        Manual = r.GetInt32(r.GetOrdinal("manual")) != 0,
        Verification = (VerificationResult)r.GetInt32(r.GetOrdinal("verification")),
    };
}
