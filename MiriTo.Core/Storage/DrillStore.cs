/*
 * Records restore-drill outcomes in the drill_results table and chooses which database of a job to
 * drill next. RecordAsync inserts one result and then, in the same WriteAsync callback, prunes
 * that job and database down to the rows whose run_id is among the newest KeepPerDatabase by
 * when_utc. ForJob and All read rows back newest first through Read, which relies on the fixed
 * column order of their SELECT lists. NextDatabase combines a job's database list with its drill
 * history to pick the least recently drilled database.
 */
using MiriTo.Contracts;
using Microsoft.Data.Sqlite;

namespace MiriTo.Core.Storage
{
    /// <summary>Most-recent restore-drill results; keeps only the newest
    /// <see cref="KeepPerDatabase"/> per database per job.</summary>
    public sealed class DrillStore
    {
        private readonly BrarevelDatabase _database;
        /// <summary>
        /// Sets the row limit applied per job and database after each RecordAsync. A row survives
        /// when its run_id appears among the 20 newest rows.
        /// </summary>
        private const int KeepPerDatabase = 20;

        public DrillStore(BrarevelDatabase db) { _database = db; }

        /// <summary>
        /// The insert runs before the prune so the new result counts toward the limit. For example,
        /// with 20 rows stored, a 21st insert pushes the oldest row's run_id outside the LIMIT and
        /// that row is deleted, unless a kept row shares its run_id.
        /// </summary>
        public Task RecordAsync(DrillCoverageDto result, CancellationToken ct = default) =>
            _database.WriteAsync(async c =>
            {
                using (var insert = c.CreateCommand())
                {
                    insert.CommandText = @"INSERT OR REPLACE INTO drill_results
    (job_id, database_name, run_id, when_utc, result, duration_ms, archive_bytes, message, artifact_id)
VALUES ($job, $db, $run, $when, $result, $ms, $bytes, $message, $artifact)";
                    insert.Parameters.AddWithValue("$job", result.JobId);
                    insert.Parameters.AddWithValue("$db", result.DatabaseName);
                    insert.Parameters.AddWithValue("$run", result.RunId);
                    insert.Parameters.AddWithValue("$when", BrarevelDatabase.Utc(result.WhenUtc));
                    insert.Parameters.AddWithValue("$result", (int)result.Result);
                    // Duration is stored as whole milliseconds; the cast drops fractions, so
                    // 1500.7 ms is read back as 1500 ms.
                    insert.Parameters.AddWithValue("$ms", (long)result.Duration.TotalMilliseconds);
                    insert.Parameters.AddWithValue("$bytes", result.ArchiveBytes);
                    // A null message or artifact id is written as empty text, and Read takes both
                    // columns with GetString.
                    insert.Parameters.AddWithValue("$message", result.Message ?? "");
                    insert.Parameters.AddWithValue("$artifact", result.ArtifactId ?? "");
                    await insert.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
                }
                using (var prune = c.CreateCommand())
                {
                    // The prune is scoped to the recorded job and database, so history for other
                    // databases is left untouched.
                    prune.CommandText = @"DELETE FROM drill_results
 WHERE job_id = $job AND database_name = $db
   AND run_id NOT IN (
       SELECT run_id FROM drill_results
        WHERE job_id = $job AND database_name = $db
        ORDER BY when_utc DESC LIMIT $keep)";
                    prune.Parameters.AddWithValue("$job", result.JobId);
                    prune.Parameters.AddWithValue("$db", result.DatabaseName);
                    prune.Parameters.AddWithValue("$keep", KeepPerDatabase);
                    await prune.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
                }
            }, ct);

        /// <summary>
        /// Returns all drill results for one job across its databases, newest first. Drill rows
        /// have no deleted flag, so nothing is filtered out.
        /// </summary>
        public List<DrillCoverageDto> ForJob(string jobId)
        {
            var list = new List<DrillCoverageDto>();
            using var connection = _database.Open();
            using var cmd = connection.CreateCommand();
            cmd.CommandText = @"SELECT job_id, database_name, run_id, when_utc, result, duration_ms, archive_bytes, message, artifact_id
  FROM drill_results
 WHERE job_id = $job
 ORDER BY when_utc DESC";
            cmd.Parameters.AddWithValue("$job", jobId);
            using var reader = cmd.ExecuteReader();
            while (reader.Read())
                list.Add(Read(reader));
            return list;
        }

        public List<DrillCoverageDto> All()
        {
            var list = new List<DrillCoverageDto>();
            using var connection = _database.Open();
            using var cmd = connection.CreateCommand();
            cmd.CommandText = @"SELECT job_id, database_name, run_id, when_utc, result, duration_ms, archive_bytes, message, artifact_id
  FROM drill_results
 ORDER BY when_utc DESC";
            using var reader = cmd.ExecuteReader();
            while (reader.Read())
                list.Add(Read(reader));
            return list;
        }

        /// <summary>
        /// Loads the job's history through ForJob and passes it to the static overload.
        /// </summary>
        public string? NextDatabase(JobDto job) => NextDatabase(job.Databases, ForJob(job.Id));

        /// <summary>Never-drilled databases first (in job order), then the one whose
        /// newest drill is oldest; ties go to the earlier
        /// job database.</summary>
        public static string? NextDatabase(IReadOnlyList<string> databases, IReadOnlyList<DrillCoverageDto> history)
        {
            // A null or empty database list gives null; otherwise exactly one name is returned.
            if (databases == null || databases.Count == 0) return null;
            // Names compare case-insensitively, so history recorded for "Sales" counts for a job
            // database listed as "sales".
            var newest = new Dictionary<string, DateTime>(StringComparer.OrdinalIgnoreCase);
            foreach (var d in history ?? Array.Empty<DrillCoverageDto>())
                if (!newest.TryGetValue(d.DatabaseName, out var when) || d.WhenUtc > when)
                    newest[d.DatabaseName] = d.WhenUtc;
            // Never-drilled names sort as DateTime.MinValue, ahead of any real drill. Example:
            // databases [A, B, C] whose newest drills are A at 10:00 and B at 09:00 gives C; once
            // C is drilled at 11:00, B is chosen next.
            return databases
                .Select((name, index) => (Name: name, Index: index))
                .OrderBy(d => newest.TryGetValue(d.Name, out var when) ? when : DateTime.MinValue)
                .ThenBy(d => d.Index)
                .First().Name;
        }

        /// <summary>
        /// Columns are read by position, so this order must match the SELECT lists in ForJob and
        /// All. If ParseUtc returns null for when_utc, the current time is used instead.
        /// </summary>
        private static DrillCoverageDto Read(Microsoft.Data.Sqlite.SqliteDataReader reader) => new()
        {
            JobId = reader.GetString(0),
            DatabaseName = reader.GetString(1),
            RunId = reader.GetString(2),
            WhenUtc = BrarevelDatabase.ParseUtc(reader.GetString(3)) ?? DateTime.UtcNow,
            Result = (VerificationResult)reader.GetInt32(4),
            Duration = TimeSpan.FromMilliseconds(reader.GetInt64(5)),
            ArchiveBytes = reader.GetInt64(6),
            Message = reader.GetString(7),
            ArtifactId = reader.GetString(8),
        };
    }
}
