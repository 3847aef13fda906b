using System.Text.Json;
using Microsoft.Data.Sqlite;
using MiriTo.Contracts;

namespace MiriTo.Core.Storage;

/// <summary>
/// Records the result of a readiness check so the dashboard can show "last checked …" without
/// re-running the checks on every paint.
/// </summary>
public sealed class ReadinessStore
{
    private readonly BrarevelDatabase _db;
    private const int KeepPerJob = 30;

    public ReadinessStore(BrarevelDatabase db) => _db = db;

    /// <summary>
    /// Saving and pruning run inside one WriteAsync callback, so the prune always runs right after
    /// this job's insert.
    /// </summary>
    public Task SaveAsync(ReadinessCheckDto check, CancellationToken ct = default) =>
        _db.WriteAsync(async connection =>
        {
            await using (var cmd = connection.CreateCommand())
            {
                // INSERT OR REPLACE means a second check that hits an existing key overwrites the
                // earlier row instead of failing. The payload column holds the full DTO, and that
                // payload is what Latest reads back.
                cmd.CommandText = """
                    INSERT OR REPLACE INTO readiness_checks
                        (job_id, when_utc, ok, connection_ok, identity, message, payload)
                    VALUES ($job, $when, $ok, $conn, $identity, $message, $payload)
                    """;
                cmd.Parameters.AddWithValue("$job", check.JobId);
                cmd.Parameters.AddWithValue("$when", BrarevelDatabase.Utc(check.WhenUtc));
                cmd.Parameters.AddWithValue("$ok", check.Ok ? 1 : 0);
                cmd.Parameters.AddWithValue("$conn", check.ConnectionOk ? 1 : 0);
                // Null identity and message are stored as empty strings, so these columns never
                // hold NULL.
                cmd.Parameters.AddWithValue("$identity", check.Identity ?? "");
                cmd.Parameters.AddWithValue("$message", check.ConnectionMessage ?? "");
                cmd.Parameters.AddWithValue("$payload", IpcJson.Serialize(check));
                await cmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
            }

            // only the latest few checks are kept per job
            await using var prune = connection.CreateCommand();
            // Keeps the newest 30 when_utc values for this job and deletes the rest. Two checks
            // stored with the same when_utc count as one slot, so the number of rows left can be
            // more than 30.
            prune.CommandText = """
                DELETE FROM readiness_checks
                 WHERE job_id = $job AND when_utc NOT IN (
                     SELECT when_utc FROM readiness_checks
                      WHERE job_id = $job ORDER BY when_utc DESC LIMIT $keep)
                """;
            prune.Parameters.AddWithValue("$job", check.JobId);
            prune.Parameters.AddWithValue("$keep", KeepPerJob);
            await prune.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
        }, ct);

    public List<ReadinessCheckDto> Latest()
    {
        var latestPerJob = new Dictionary<string, ReadinessCheckDto>(StringComparer.Ordinal);

        using var connection = _db.Open();
        using var cmd = connection.CreateCommand();
        cmd.CommandText = "SELECT job_id, payload FROM readiness_checks ORDER BY when_utc DESC";
        using var r = cmd.ExecuteReader();
        while (r.Read())
        {
            var jobId = r.GetString(0);
            // The reader is ordered by when_utc descending, so the first row seen for each job is
            // its newest. Later rows for a job that is already in the map are skipped without
            // being deserialised.
            if (latestPerJob.ContainsKey(jobId)) continue;   // rows are newest-first; keep the first per job
            var dto = Deserialise(r.GetString(1));
            // A payload that fails to deserialise leaves the job out of the map, and that job's
            // older rows are then tried. A job can therefore show an older check than its newest
            // stored one.
            if (dto is not null) latestPerJob[jobId] = dto;
        }
        var all = new List<ReadinessCheckDto>();
        // The map's order is lost, so the result is sorted again with the most recently checked
        // job first.
        all.AddRange(latestPerJob.Values.OrderByDescending(d => d.WhenUtc));
        return all;
    }

    /// <summary>When one job was last checked, or <c>null</c>.</summary>
    public DateTime? LastCheckedUtc(string jobId)
    {
        using var connection = _db.Open();
        using var cmd = connection.CreateCommand();
        cmd.CommandText = "SELECT MAX(when_utc) FROM readiness_checks WHERE job_id = $job";
        cmd.Parameters.AddWithValue("$job", jobId);
        // MAX over no rows returns NULL, and ParseUtc turns that into the null this method
        // returns.
        return BrarevelDatabase.ParseUtc(cmd.ExecuteScalar());
    }

    /// <summary>
    /// Records everything one readiness check saw on a server - every database on it and whether
    /// each can be backed up, including the ones BRAREVEL wouldn't. This is what answers "my job is
    /// backing up 3 databases, but the server holds 9": a backup job only ever walks the databases
    /// it is configured with, so the other six would otherwise be invisible.
    /// <para>Composite-addressed to <c>(server, database)</c>; the whole set lands under one
    /// <paramref name="jobId"/>, which is also what lets one job's inventory be replaced without
    /// touching anyone else's (see <see cref="SaveInventoryAsync"/>).</para>
    /// </summary>
    public Task SaveInventoryAsync(string jobId, string server,
        IReadOnlyList<DatabaseInfoDto> databases, CancellationToken ct = default) =>
        _db.WriteAsync(async connection =>
        {
            // Deletes every earlier row for this job before inserting, so a database that has left
            // the server does not linger. An empty list leaves the job with no inventory at all.
            await using (var clear = connection.CreateCommand())
            {
                clear.CommandText = "DELETE FROM server_inventory WHERE job_id = $job";
                clear.Parameters.AddWithValue("$job", jobId);
                await clear.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
            }

            // One timestamp is taken for the whole batch, so every row from this check has the
            // same seen_utc.
            var now = DateTime.UtcNow.ToString("O");
            foreach (var database in databases)
            {
                await using var add = connection.CreateCommand();
                // INSERT OR REPLACE: if the list names the same database twice, the later entry
                // takes the place of the earlier one.
                add.CommandText = """
                    INSERT OR REPLACE INTO server_inventory
                        (job_id, server, database_name, seen_utc, can_back_up, blocked_reason, is_system)
                    VALUES ($job, $server, $db, $seen, $can, $why, $sys)
                    """;
                add.Parameters.AddWithValue("$job", jobId);
                // A null server is stored as an empty string. Inventory reads this column with
                // GetString, which would not accept a NULL.
                add.Parameters.AddWithValue("$server", server ?? "");
                add.Parameters.AddWithValue("$db", database.Name);
                add.Parameters.AddWithValue("$seen", now);
                add.Parameters.AddWithValue("$can", database.CanBackUp ? 1 : 0);
                add.Parameters.AddWithValue("$why", database.BackupBlockedReason ?? "");
                add.Parameters.AddWithValue("$sys", database.IsSystem ? 1 : 0);
                await add.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
            }
        }, ct);

    /// <summary>Every remembered per-database finding, across all jobs and servers.</summary>
    public List<(string JobId, string Server, DatabaseInfoDto Database, DateTime SeenUtc)> Inventory()
    {
        var results = new List<(string, string, DatabaseInfoDto, DateTime)>();
        using var connection = _db.Open();
        using var cmd = connection.CreateCommand();
        cmd.CommandText = """
            SELECT job_id, server, database_name, seen_utc, can_back_up, blocked_reason, is_system
              FROM server_inventory
             ORDER BY server, database_name
            """;
        using var r = cmd.ExecuteReader();
        while (r.Read())
        {
            results.Add((r.GetString(0), r.GetString(1),
                new DatabaseInfoDto
                {
                    Name = r.GetString(2),
                    CanBackUp = r.GetInt32(4) != 0,
                    BackupBlockedReason = r.GetString(5),
                    IsSystem = r.GetInt32(6) != 0
                },
                BrarevelDatabase.ParseUtc(r.GetString(3)) ?? DateTime.UtcNow));
        }
        return results;
    }

    /// <summary>Forget everything learned for one job - its inventory as well as its checks.</summary>
    public Task ForgetAsync(string jobId, CancellationToken ct = default) =>
        _db.WriteAsync(async connection =>
        {
            // The table names come from this fixed array only, so building the SQL from them with
            // interpolation cannot inject anything from the caller. jobId is still bound as a
            // parameter.
            foreach (var table in new[] { "readiness_checks", "server_inventory" })
            {
                await using var cmd = connection.CreateCommand();
                cmd.CommandText = $"DELETE FROM {table} WHERE job_id = $job";
                cmd.Parameters.AddWithValue("$job", jobId);
                await cmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
            }
        }, ct);

    private static ReadinessCheckDto? Deserialise(string json)
    {
        // Any exception during deserialisation is swallowed and becomes null, which Latest treats
        // as a row to skip.
        try { return IpcJson.Deserialize<ReadinessCheckDto>(json); }
        catch (Exception) { return null; }
    }
}
