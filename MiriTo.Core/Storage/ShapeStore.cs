using Microsoft.Data.Sqlite;
using MiriTo.Contracts;
using MiriTo.Core.Analytics;

namespace MiriTo.Core.Storage;

/// <summary>
/// The shape ledger: what each database held at each backup (db_shapes), and the findings noted
/// when one backup was compared with the last (shape_findings). The findings are what keeps a
/// run's warnings after a restart.
/// </summary>
public sealed class ShapeStore
{
    private readonly BrarevelDatabase _db;

    public ShapeStore(BrarevelDatabase db) => _db = db;

    /// <summary>The findings of each run that has any, in the order they were noted.</summary>
    public Dictionary<string, List<RunFindingDto>> ForRuns(IReadOnlyCollection<string> runIds)
    {
        var result = new Dictionary<string, List<RunFindingDto>>();
        if (runIds.Count == 0) return result;

        using var connection = _db.Open();
        using var cmd = connection.CreateCommand();
        // One parameter per id; the ids never become part of the statement text.
        var names = new List<string>();
        foreach (var id in runIds.Distinct())
        {
            var name = "$r" + names.Count;
            names.Add(name);
            cmd.Parameters.AddWithValue(name, id);
        }
        cmd.CommandText = $"""
            SELECT run_id, level, database_name, headline, detail
            FROM shape_findings WHERE run_id IN ({string.Join(", ", names)})
            ORDER BY run_id, seq
            """;
        using var r = cmd.ExecuteReader();
        while (r.Read())
        {
            var runId = r.GetString(0);
            if (!result.TryGetValue(runId, out var list)) result[runId] = list = new List<RunFindingDto>();
            list.Add(new RunFindingDto
            {
                Level = (FindingLevel)r.GetInt32(1),
                DatabaseName = r.GetString(2),
                Headline = r.GetString(3),
                Detail = r.GetString(4),
            });
        }
        return result;
    }

    /// <summary>
    /// The shape recorded at or before <paramref name="pointUtc"/>, the newest when no point is
    /// given; null when none was recorded by then.
    /// </summary>
    public DatabaseShape? AsOf(string jobId, string database, DateTime? pointUtc)
    {
        using var connection = _db.Open();
        using var cmd = connection.CreateCommand();
        cmd.CommandText = pointUtc is null
            ? """
              SELECT database_name, taken_utc, raw_bytes, archive_bytes, tables_json FROM db_shapes
              WHERE job_id = $job AND database_name = $db
              ORDER BY taken_utc DESC LIMIT 1
              """
            : """
              SELECT database_name, taken_utc, raw_bytes, archive_bytes, tables_json FROM db_shapes
              WHERE job_id = $job AND database_name = $db AND taken_utc <= $point
              ORDER BY taken_utc DESC LIMIT 1
              """;
        cmd.Parameters.AddWithValue("$job", jobId);
        cmd.Parameters.AddWithValue("$db", database);
        if (pointUtc is not null) cmd.Parameters.AddWithValue("$point", BrarevelDatabase.Utc(pointUtc));
        using var r = cmd.ExecuteReader();
        return r.Read() ? Read(r) : null;
    }

    /// <summary>The newest shape recorded by any run but <paramref name="excludingRunId"/>.</summary>
    public DatabaseShape? Latest(string jobId, string database, string excludingRunId)
    {
        using var connection = _db.Open();
        using var cmd = connection.CreateCommand();
        cmd.CommandText = """
            SELECT database_name, taken_utc, raw_bytes, archive_bytes, tables_json FROM db_shapes
            WHERE job_id = $job AND database_name = $db AND run_id <> $run
            ORDER BY taken_utc DESC LIMIT 1
            """;
        cmd.Parameters.AddWithValue("$job", jobId);
        cmd.Parameters.AddWithValue("$db", database);
        cmd.Parameters.AddWithValue("$run", excludingRunId);
        using var r = cmd.ExecuteReader();
        return r.Read() ? Read(r) : null;
    }

    /// <summary>Records the shape under its own database name; a second save by the same run replaces the first.</summary>
    public Task SaveAsync(string jobId, string runId, DatabaseShape shape, CancellationToken ct = default) =>
        _db.WriteAsync(async connection =>
        {
            await using var cmd = connection.CreateCommand();
            cmd.CommandText = """
                INSERT OR REPLACE INTO db_shapes (job_id, database_name, run_id, taken_utc, raw_bytes, archive_bytes, tables_json)
                VALUES ($job, $db, $run, $taken, $raw, $archive, $tables)
                """;
            cmd.Parameters.AddWithValue("$job", jobId);
            cmd.Parameters.AddWithValue("$db", shape.Database);
            cmd.Parameters.AddWithValue("$run", runId);
            cmd.Parameters.AddWithValue("$taken", BrarevelDatabase.Utc(shape.TakenUtc));
            cmd.Parameters.AddWithValue("$raw", shape.RawBytes);
            cmd.Parameters.AddWithValue("$archive", shape.ArchiveBytes);
            cmd.Parameters.AddWithValue("$tables", IpcJson.Serialize(shape.Tables));
            await cmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
        }, ct);

    /// <summary>
    /// Appends a run's findings for one database after any it already has. The level is stored as
    /// the run's finding level: a critical change is Critical, every other change a Warning, as
    /// the backup run reports them.
    /// </summary>
    public Task SaveFindingsAsync(string runId, string jobId, string database, IReadOnlyList<ShapeChange> changes,
        CancellationToken ct = default)
    {
        if (changes.Count == 0) return Task.CompletedTask;
        return _db.WriteAsync(async connection =>
        {
            await using var tx = (SqliteTransaction)await connection.BeginTransactionAsync(ct).ConfigureAwait(false);
            long next;
            await using (var max = connection.CreateCommand())
            {
                max.Transaction = tx;
                max.CommandText = "SELECT COALESCE(MAX(seq), -1) + 1 FROM shape_findings WHERE run_id = $run";
                max.Parameters.AddWithValue("$run", runId);
                next = Convert.ToInt64(await max.ExecuteScalarAsync(ct).ConfigureAwait(false));
            }
            var now = DateTime.UtcNow.ToString("O");
            foreach (var change in changes)
            {
                await using var cmd = connection.CreateCommand();
                cmd.Transaction = tx;
                cmd.CommandText = """
                    INSERT INTO shape_findings (run_id, seq, job_id, database_name, level, headline, detail, created_utc)
                    VALUES ($run, $seq, $job, $db, $level, $headline, $detail, $now)
                    """;
                cmd.Parameters.AddWithValue("$run", runId);
                cmd.Parameters.AddWithValue("$seq", next++);
                cmd.Parameters.AddWithValue("$job", jobId);
                cmd.Parameters.AddWithValue("$db", database);
                cmd.Parameters.AddWithValue("$level", (int)(change.Level == ChangeLevel.Critical ? FindingLevel.Critical : FindingLevel.Warning));
                cmd.Parameters.AddWithValue("$headline", change.Headline);
                cmd.Parameters.AddWithValue("$detail", change.Detail);
                cmd.Parameters.AddWithValue("$now", now);
                await cmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
            }
            await tx.CommitAsync(ct).ConfigureAwait(false);
        }, ct);
    }

    /// <summary>Columns by position: database_name, taken_utc, raw_bytes, archive_bytes, tables_json.</summary>
    private static DatabaseShape Read(SqliteDataReader r) => new(
        r.GetString(0),
        BrarevelDatabase.ParseUtc(r.GetString(1)) ?? DateTime.MinValue,
        r.GetInt64(2),
        r.GetInt64(3),
        IpcJson.Deserialize<List<TableShape>>(r.GetString(4)) ?? new List<TableShape>());
}
