/*
 * Keeps the catalogue of backup artifacts in the SQLite artifacts table. Each write (add, pin,
 * unpin, soft delete) runs one parameterised command inside BrarevelDatabase.WriteAsync. Each read
 * goes through Query, which opens its own connection, appends a WHERE/ORDER BY fragment to SELECT
 * * and maps each row to an ArtifactDto by column name. Deletion is only a flag: MarkDeletedAsync
 * sets deleted = 1, the listing methods filter those rows out, and Get still returns them.
 * Timestamps pass through BrarevelDatabase.Utc on write and ParseUtc on read, and absent optional
 * values are stored as SQL NULL.
 */
using MiriTo.Contracts;
using Microsoft.Data.Sqlite;

namespace MiriTo.Core.Storage
{
    /// <summary>Persistence for <see cref="ArtifactDto"/>: the catalogue of produced backup files.</summary>
    public sealed class ArtifactStore
    {
        /// <summary>
        /// Shared database handle: writes are routed through its WriteAsync and reads open a
        /// connection with Open.
        /// </summary>
        private readonly BrarevelDatabase _database;

        public ArtifactStore(BrarevelDatabase db) { _database = db; }

        /// <summary>
        /// Upserts one artifact row. Because deleted is the literal 0, a row that replaces an
        /// existing one is visible to the listing queries again. The pinned flag and pin reason
        /// come from the DTO and are not carried over from the replaced row.
        /// </summary>
        public Task AddAsync(ArtifactDto a, CancellationToken ct = default) =>
            _database.WriteAsync(async c =>
            {
                using var cmd = c.CreateCommand();
                cmd.CommandText = @"INSERT OR REPLACE INTO artifacts
    (id, run_id, job_id, destination_id, dest_label, database_name, kind, remote_path,
     size_bytes, sha256, created_utc, immutable_until_utc, first_lsn, last_lsn,
     diff_base_lsn, checkpoint_lsn, backup_start_utc, backup_finish_utc, encrypted, deleted,
     pinned, pin_reason)
VALUES ($id, $run, $job, $dest, $label, $db, $kind, $path, $size, $sha, $created,
        $immutable, $first, $last, $diff, $chk, $bstart, $bfinish, $enc, 0,
        $pinned, $pinreason)";
                cmd.Parameters.AddWithValue("$id", a.Id);
                cmd.Parameters.AddWithValue("$run", a.RunId);
                cmd.Parameters.AddWithValue("$job", a.JobId);
                cmd.Parameters.AddWithValue("$dest", a.DestinationId);
                cmd.Parameters.AddWithValue("$label", a.DestinationLabel);
                cmd.Parameters.AddWithValue("$db", a.DatabaseName);
                // Kind is stored as its integer value and cast back to BackupKind in Query, so
                // renumbering enum members changes the meaning of stored rows.
                cmd.Parameters.AddWithValue("$kind", (int)a.Kind);
                cmd.Parameters.AddWithValue("$path", a.RemotePath);
                cmd.Parameters.AddWithValue("$size", a.SizeBytes);
                cmd.Parameters.AddWithValue("$sha", a.Sha256);
                cmd.Parameters.AddWithValue("$created", BrarevelDatabase.Utc(a.CreatedUtc));
                // The cast to object? lets ?? fall back to DBNull.Value when the value is null, so
                // optional columns receive SQL NULL rather than a null parameter value.
                cmd.Parameters.AddWithValue("$immutable", (object?)BrarevelDatabase.Utc(a.ImmutableUntilUtc) ?? DBNull.Value);
                cmd.Parameters.AddWithValue("$first", (object?)a.FirstLsn ?? DBNull.Value);
                cmd.Parameters.AddWithValue("$last", (object?)a.LastLsn ?? DBNull.Value);
                cmd.Parameters.AddWithValue("$diff", (object?)a.DifferentialBaseLsn ?? DBNull.Value);
                cmd.Parameters.AddWithValue("$chk", (object?)a.CheckpointLsn ?? DBNull.Value);
                cmd.Parameters.AddWithValue("$bstart", (object?)BrarevelDatabase.Utc(a.BackupStartUtc) ?? DBNull.Value);
                cmd.Parameters.AddWithValue("$bfinish", (object?)BrarevelDatabase.Utc(a.BackupFinishUtc) ?? DBNull.Value);
                // Booleans are stored as 1 or 0, and Query reads any non-zero value back as true.
                cmd.Parameters.AddWithValue("$enc", a.Encrypted ? 1 : 0);
                cmd.Parameters.AddWithValue("$pinned", a.Pinned ? 1 : 0);
                // A null reason is stored as empty text, which is the same value UnpinAsync writes
                // and the value TextOrEmpty returns for NULL.
                cmd.Parameters.AddWithValue("$pinreason", a.PinReason ?? "");
                await cmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
            }, ct);

        /// <summary>
        /// Lists the live artifacts of one database within one job, oldest first by created_utc.
        /// </summary>
        public List<ArtifactDto> ForDatabase(string jobId, string databaseName) =>
            Query("WHERE job_id = $job AND database_name = $db AND deleted = 0 ORDER BY created_utc",
                  ("$job", jobId), ("$db", databaseName));

        /// <summary>
        /// Lists the live artifacts held at one destination, newest first.
        /// </summary>
        public List<ArtifactDto> ForDestination(string destinationId) =>
            Query("WHERE destination_id = $dest AND deleted = 0 ORDER BY created_utc DESC", ("$dest", destinationId));

        /// <summary>Every artifact produced by one backup run (non-deleted), oldest
        /// first.</summary>
        public List<ArtifactDto> ForRun(string runId) =>
            Query("WHERE run_id = $run AND deleted = 0 ORDER BY created_utc", ("$run", runId));

        /// <summary>The artifact with the given id, deleted or not; null when unknown.</summary>
        public ArtifactDto? Get(string id) =>
            Query("WHERE id = $id", ("$id", id)).FirstOrDefault();

        /// <summary>Every artifact a job produced, across all its databases (newest first).</summary>
        public List<ArtifactDto> ForJob(string jobId) =>
            Query("WHERE job_id = $job AND deleted = 0 ORDER BY created_utc DESC", ("$job", jobId));

        /// <summary>
        /// Pins one artifact and records a reason. An unknown id updates no rows and raises no
        /// error, and the deleted flag is left unchanged.
        /// </summary>
        public Task PinAsync(string id, string reason, CancellationToken ct = default) =>
            _database.WriteAsync(async c =>
            {
                using var cmd = c.CreateCommand();
                cmd.CommandText = "UPDATE artifacts SET pinned = 1, pin_reason = $reason WHERE id = $id";
                cmd.Parameters.AddWithValue("$id", id);
                cmd.Parameters.AddWithValue("$reason", reason);
                await cmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
            }, ct);

        /// <summary>
        /// Clears the pin and resets the reason to empty text, so a later read shows no reason
        /// instead of a stale one.
        /// </summary>
        public Task UnpinAsync(string id, CancellationToken ct = default) =>
            _database.WriteAsync(async c =>
            {
                using var cmd = c.CreateCommand();
                cmd.CommandText = "UPDATE artifacts SET pinned = 0, pin_reason = '' WHERE id = $id";
                cmd.Parameters.AddWithValue("$id", id);
                await cmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
            }, ct);

        /// <summary>
        /// Soft delete: the row stays, so Get still finds it, while ForDatabase, ForDestination,
        /// ForRun and ForJob skip it. Nothing here touches the remote file.
        /// </summary>
        public Task MarkDeletedAsync(string id, CancellationToken ct = default) =>
            _database.WriteAsync(async c =>
            {
                using var cmd = c.CreateCommand();
                cmd.CommandText = "UPDATE artifacts SET deleted = 1 WHERE id = $id";
                cmd.Parameters.AddWithValue("$id", id);
                await cmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
            }, ct);

        /// <summary><paramref name="whereAndOrder"/> takes a TRUSTED internal
        /// fragment (callers build it); all values travel as
        /// <see cref="SqliteParameter"/>s. Columns are read by name.</summary>
        private List<ArtifactDto> Query(string whereAndOrder, params (string N, object V)[] parameters)
        {
            var list = new List<ArtifactDto>();
            // Each query opens and disposes its own connection and runs synchronously, outside
            // WriteAsync.
            using var connection = _database.Open();
            using var cmd = connection.CreateCommand();
            cmd.CommandText = "SELECT * FROM artifacts " + whereAndOrder;
            // Values bind as named parameters, so each tuple name must match a placeholder in the
            // fragment, for example ("$job", jobId) for job_id = $job.
            foreach (var (name, value) in parameters) cmd.Parameters.AddWithValue(name, value);
            using var r = cmd.ExecuteReader();
            // Every row is mapped by column name. Encrypted is read without a NULL check, while
            // pinned goes through Flag, which treats NULL as false. If ParseUtc returns null for
            // created_utc, the current time is used instead.
            while (r.Read())
                list.Add(new ArtifactDto
                {
                    Id = r.GetString(r.GetOrdinal("id")),
                    RunId = r.GetString(r.GetOrdinal("run_id")),
                    JobId = r.GetString(r.GetOrdinal("job_id")),
                    DestinationId = r.GetString(r.GetOrdinal("destination_id")),
                    DestinationLabel = r.GetString(r.GetOrdinal("dest_label")),
                    DatabaseName = r.GetString(r.GetOrdinal("database_name")),
                    Kind = (BackupKind)r.GetInt32(r.GetOrdinal("kind")),
                    RemotePath = r.GetString(r.GetOrdinal("remote_path")),
                    SizeBytes = r.GetInt64(r.GetOrdinal("size_bytes")),
                    Sha256 = r.GetString(r.GetOrdinal("sha256")),
                    CreatedUtc = BrarevelDatabase.ParseUtc(r.GetString(r.GetOrdinal("created_utc"))) ?? DateTime.UtcNow,
                    ImmutableUntilUtc = Nullable(r, "immutable_until_utc"),
                    FirstLsn = NullableString(r, "first_lsn"),
                    LastLsn = NullableString(r, "last_lsn"),
                    DifferentialBaseLsn = NullableString(r, "diff_base_lsn"),
                    CheckpointLsn = NullableString(r, "checkpoint_lsn"),
                    BackupStartUtc = Nullable(r, "backup_start_utc"),
                    BackupFinishUtc = Nullable(r, "backup_finish_utc"),
                    Encrypted = r.GetInt32(r.GetOrdinal("encrypted")) != 0,
                    Pinned = Flag(r, "pinned"),
                    // a NULL here reads as an empty label.
                    PinReason = TextOrEmpty(r, "pin_reason"),
                });
            return list;
        }

        /// <summary>
        /// Reads an optional timestamp column: NULL gives null; otherwise the result is whatever
        /// ParseUtc returns, which may itself be null.
        /// </summary>
        private static DateTime? Nullable(SqliteDataReader r, string column)
        {
            var i = r.GetOrdinal(column);
            return r.IsDBNull(i) ? null : BrarevelDatabase.ParseUtc(r.GetString(i));
        }

        /// <summary>
        /// Reads an optional text column such as an LSN. NULL maps to null, not empty text, so
        /// callers can tell a missing LSN from a blank one.
        /// </summary>
        private static string? NullableString(SqliteDataReader r, string column)
        {
            var i = r.GetOrdinal(column);
            return r.IsDBNull(i) ? null : r.GetString(i);
        }

        /// <summary>Flag column read; SQL NULL counts as false.</summary>
        private static bool Flag(SqliteDataReader r, string column)
        {
            var i = r.GetOrdinal(column);
            return !r.IsDBNull(i) && r.GetInt32(i) != 0;
        }

        /// <summary>Text column read; SQL NULL counts as empty.</summary>
        private static string TextOrEmpty(SqliteDataReader r, string column)
        {
            var i = r.GetOrdinal(column);
            return r.IsDBNull(i) ? "" : r.GetString(i);
        }
    }
}
