using MiriTo.Core.Util;
using Microsoft.Data.Sqlite;

namespace MiriTo.Core.Storage;

/// <summary>
/// The SQLite store. Concurrency above SQLite's single writer is serialized with a process-local
/// semaphore, which is also what makes write transactions safe to hold open across awaits.
/// </summary>
public sealed class BrarevelDatabase
{
    /// <summary>
    /// Built once in the constructor; every connection from Open, including the one used for
    /// migration, is made from it.
    /// </summary>
    private readonly string _connectionString;
    /// <summary>
    /// One slot, so WriteAsync callers on this instance run their delegates one at a time. Other
    /// processes are not covered by it and rely on the busy_timeout set in Open.
    /// </summary>
    private readonly SemaphoreSlim _writeLock = new(1, 1);
    /// <summary>
    /// A stored user_version above this makes ApplyVersionedMigrations throw. A new Migrations
    /// entry needs this raised to its number, or the next start finds user_version above it and
    /// refuses.
    /// </summary>
    public const int LatestSchemaVersion = 6;
    /// <summary>
    /// Each entry names the user_version it produces. Its delegate runs inside the transaction
    /// passed in by ApplyVersionedMigrations, and every command it issues must use that
    /// transaction. Steps use IF NOT EXISTS or AddColumnIfMissing, so running a step again over a
    /// partly changed file does not fail.
    /// </summary>
    private static readonly (int Version, Action<SqliteConnection, SqliteTransaction> Apply)[] Migrations =
    {
        (2, (c, tx) =>
        {
            // Provenance columns for the life of the store: which build wrote the schema and
            // when.
            AddColumnIfMissing(c, tx, "schema_version", "app_version", "TEXT");
            // Both columns land on the single schema_version row, and StampAppVersion fills them
            // once migrations finish.
            AddColumnIfMissing(c, tx, "schema_version", "migrated_utc", "TEXT");
        }),
        (3, (c, tx) =>
        {
            // The shape ledger: what each database looks like over time, plus the findings
            // noted about it. Two tables, no foreign key to runs.
            Exec(c, tx, @"CREATE TABLE IF NOT EXISTS db_shapes (
    job_id        TEXT NOT NULL,
    database_name TEXT NOT NULL,
    run_id        TEXT NOT NULL,
    taken_utc     TEXT NOT NULL,
    raw_bytes     INTEGER NOT NULL DEFAULT 0,
    archive_bytes INTEGER NOT NULL DEFAULT 0,
    tables_json   TEXT NOT NULL DEFAULT '[]',
    PRIMARY KEY (job_id, database_name, run_id)
);
CREATE INDEX IF NOT EXISTS ix_shapes_recent
    ON db_shapes (job_id, database_name, taken_utc DESC);

CREATE TABLE IF NOT EXISTS shape_findings (
    run_id        TEXT NOT NULL,
    seq           INTEGER NOT NULL,
    job_id        TEXT NOT NULL,
    database_name TEXT NOT NULL,
    level         INTEGER NOT NULL,
    headline      TEXT NOT NULL,
    detail        TEXT NOT NULL,
    created_utc   TEXT NOT NULL,
    PRIMARY KEY (run_id, seq)
);
CREATE INDEX IF NOT EXISTS ix_findings_job ON shape_findings (job_id, created_utc DESC);");
            // A pin marks an artifact that must be kept, with the reason for it.
            AddColumnIfMissing(c, tx, "artifacts", "pinned", "INTEGER NOT NULL DEFAULT 0");
            // SQLite can only add a NOT NULL column that has a default, so existing artifacts read
            // back unpinned, with an empty reason.
            AddColumnIfMissing(c, tx, "artifacts", "pin_reason", "TEXT NOT NULL DEFAULT ''");
        }),
        (4, (c, tx) =>
        {
            // Drill results, one row per job, database and run.
            Exec(c, tx, @"CREATE TABLE IF NOT EXISTS drill_results (
    job_id        TEXT NOT NULL,
    database_name TEXT NOT NULL,
    run_id        TEXT NOT NULL,
    when_utc      TEXT NOT NULL,
    result        INTEGER NOT NULL,
    duration_ms   INTEGER NOT NULL DEFAULT 0,
    archive_bytes INTEGER NOT NULL DEFAULT 0,
    message       TEXT NOT NULL DEFAULT '',
    PRIMARY KEY (job_id, database_name, run_id)
);
CREATE INDEX IF NOT EXISTS ix_drills_recent
    ON drill_results (job_id, database_name, when_utc DESC);");
        }),
        (5, (c, tx) =>
        {
            // Readiness check results, one row per check, and the databases last seen on
            // each job's server.
            Exec(c, tx, @"CREATE TABLE IF NOT EXISTS readiness_checks (
    job_id         TEXT NOT NULL,
    when_utc       TEXT NOT NULL,
    ok             INTEGER NOT NULL DEFAULT 0,
    connection_ok  INTEGER NOT NULL DEFAULT 0,
    identity       TEXT NOT NULL DEFAULT '',
    message        TEXT NOT NULL DEFAULT '',
    payload        TEXT NOT NULL DEFAULT '{}',
    PRIMARY KEY (job_id, when_utc)
);
CREATE INDEX IF NOT EXISTS ix_readiness_job
    ON readiness_checks (job_id, when_utc DESC);

CREATE TABLE IF NOT EXISTS server_inventory (
    job_id         TEXT NOT NULL,
    server         TEXT NOT NULL,
    database_name  TEXT NOT NULL,
    seen_utc       TEXT NOT NULL,
    can_back_up    INTEGER NOT NULL DEFAULT 1,
    blocked_reason TEXT NOT NULL DEFAULT '',
    is_system      INTEGER NOT NULL DEFAULT 0,
    PRIMARY KEY (job_id, database_name)
);
CREATE INDEX IF NOT EXISTS ix_inventory_server
    ON server_inventory (server, database_name);");
        }),
        (6, (c, tx) =>
        {
            // Drill rows written before this step read back with an empty artifact_id.
            AddColumnIfMissing(c, tx, "drill_results", "artifact_id", "TEXT NOT NULL DEFAULT ''");
        })
    };

    /// <summary>
    /// A null path falls back to Paths.DatabaseFile. Migration runs synchronously here and throws
    /// on a newer schema or a failed step, so a constructed instance always has a schema at
    /// LatestSchemaVersion.
    /// </summary>
    public BrarevelDatabase(string? filePath = null)
    {
        Paths.EnsureCreated();
        var file = filePath ?? Paths.DatabaseFile;
        // Pooling makes the open-and-dispose per write in WriteAsync cheap. Shared cache lets
        // connections in this process use one page cache.
        _connectionString = new SqliteConnectionStringBuilder
        {
            DataSource = file,
            Mode = SqliteOpenMode.ReadWriteCreate,
            Cache = SqliteCacheMode.Shared,
            Pooling = true
        }.ToString();

        Migrate();
    }

    /// <summary>Open a connection with WAL, a busy timeout and foreign keys enabled.</summary>
    public SqliteConnection Open()
    {
        var connection = new SqliteConnection(_connectionString);
        connection.Open();
        using var pragma = connection.CreateCommand();
        pragma.CommandText = "PRAGMA journal_mode=WAL; PRAGMA synchronous=NORMAL; PRAGMA busy_timeout=15000; PRAGMA foreign_keys=ON;";
        pragma.ExecuteNonQuery();
        // The caller owns the returned connection and must dispose it.
        return connection;
    }

    /// <summary>Run a repository write under the in-process writer lock.</summary>
    public async Task<T> WriteAsync<T>(Func<SqliteConnection, Task<T>> action, CancellationToken ct = default)
    {
        // If the token cancels while waiting, the exception is thrown before try, so Release is
        // never called for a slot that was not taken.
        await _writeLock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // Declared inside try, so the connection is disposed before the lock is released and
            // the next writer never overlaps it.
            await using var connection = Open();
            // The token is not passed to the delegate; it only bounds the wait for the lock.
            return await action(connection).ConfigureAwait(false);
        }
        finally
        {
            _writeLock.Release();
        }
    }

    public Task WriteAsync(Func<SqliteConnection, Task> action, CancellationToken ct = default)
        => WriteAsync(async c => { await action(c).ConfigureAwait(false); return (object?)null; }, ct);

    private void Migrate()
    {
        using var connection = Open();
        // The baseline tables and the seed row appear together or not at all.
        using var tx = connection.BeginTransaction();
        // Every statement is IF NOT EXISTS, so running this on each start against an existing file
        // changes nothing.
        Exec(connection, tx, """
            CREATE TABLE IF NOT EXISTS schema_version (version INTEGER NOT NULL);

            CREATE TABLE IF NOT EXISTS settings (
                key   TEXT PRIMARY KEY,
                value TEXT
            );

            CREATE TABLE IF NOT EXISTS secrets (
                scope TEXT NOT NULL,
                key   TEXT NOT NULL,
                value TEXT,
                PRIMARY KEY (scope, key)
            );

            CREATE TABLE IF NOT EXISTS jobs (
                id            TEXT PRIMARY KEY,
                name          TEXT NOT NULL,
                enabled       INTEGER NOT NULL DEFAULT 1,
                payload       TEXT NOT NULL,
                last_run_utc  TEXT,
                last_status   INTEGER NOT NULL DEFAULT 2,
                next_run_utc  TEXT,
                next_kind     INTEGER NOT NULL DEFAULT 0,
                sort_order    INTEGER NOT NULL DEFAULT 0,
                created_utc   TEXT NOT NULL,
                updated_utc   TEXT NOT NULL
            );

            CREATE TABLE IF NOT EXISTS runs (
                id            TEXT PRIMARY KEY,
                job_id        TEXT NOT NULL,
                job_name      TEXT NOT NULL,
                kind          INTEGER NOT NULL,
                status        INTEGER NOT NULL,
                percent       INTEGER NOT NULL DEFAULT 0,
                started_utc   TEXT NOT NULL,
                finished_utc  TEXT,
                size_bytes    INTEGER NOT NULL DEFAULT 0,
                dest_summary  TEXT NOT NULL DEFAULT '',
                primary_db    TEXT NOT NULL DEFAULT '',
                manual        INTEGER NOT NULL DEFAULT 0,
                verification  INTEGER NOT NULL DEFAULT 0
            );
            CREATE INDEX IF NOT EXISTS ix_runs_started ON runs (started_utc DESC);
            CREATE INDEX IF NOT EXISTS ix_runs_job ON runs (job_id, started_utc DESC);

            CREATE TABLE IF NOT EXISTS run_log (
                run_id  TEXT NOT NULL,
                seq     INTEGER NOT NULL,
                ts_utc  TEXT NOT NULL,
                level   INTEGER NOT NULL,
                text    TEXT NOT NULL,
                PRIMARY KEY (run_id, seq)
            );

            CREATE TABLE IF NOT EXISTS artifacts (
                id                  TEXT PRIMARY KEY,
                run_id              TEXT NOT NULL,
                job_id              TEXT NOT NULL,
                destination_id      TEXT NOT NULL,
                dest_label          TEXT NOT NULL DEFAULT '',
                database_name       TEXT NOT NULL,
                kind                INTEGER NOT NULL,
                remote_path         TEXT NOT NULL,
                size_bytes          INTEGER NOT NULL DEFAULT 0,
                sha256              TEXT NOT NULL DEFAULT '',
                created_utc         TEXT NOT NULL,
                immutable_until_utc TEXT,
                first_lsn           TEXT,
                last_lsn            TEXT,
                diff_base_lsn       TEXT,
                checkpoint_lsn      TEXT,
                backup_start_utc    TEXT,
                backup_finish_utc   TEXT,
                encrypted           INTEGER NOT NULL DEFAULT 0,
                deleted             INTEGER NOT NULL DEFAULT 0
            );
            CREATE INDEX IF NOT EXISTS ix_artifacts_job_db ON artifacts (job_id, database_name, created_utc DESC);
            CREATE INDEX IF NOT EXISTS ix_artifacts_dest ON artifacts (destination_id, created_utc DESC);
            CREATE INDEX IF NOT EXISTS ix_artifacts_run ON artifacts (run_id);
            """);

        // The schema_version table holds a single row.
        using var get = connection.CreateCommand();
        get.Transaction = tx;
        get.CommandText = "SELECT COUNT(*) FROM schema_version";
        var has = Convert.ToInt64(get.ExecuteScalar()) > 0;
        if (!has)
            Exec(connection, tx, "INSERT INTO schema_version (version) VALUES (1)");

        // Committed first because each versioned step opens its own transaction on this same
        // connection, and a connection can hold only one transaction at a time.
        tx.Commit();
        ApplyVersionedMigrations(connection);
    }

    /// <summary>
    /// Apply any migration past the stored <c>user_version</c>.
    ///
    /// A database this build does not recognise is refused outright rather than rewritten: an
    /// older binary pointed at a newer database would otherwise quietly strip columns it does
    /// not know about. A database that needs migrating is backed up first, on the same
    /// connection (<c>VACUUM INTO</c>), so a migration that turns out to be wrong can be
    /// undone by hand; each step runs in its own transaction and a failure names the step and
    /// the snapshot.
    /// </summary>
    private void ApplyVersionedMigrations(SqliteConnection connection)
    {
        // A brand-new file also reads 0 here and, having just received the baseline tables, is
        // treated as v1. For example, 0 becomes 1, the pending steps are 2 to 6, one snapshot is
        // taken, and user_version ends at 6.
        var current = ReadUserVersion(connection);
        if (current == 0)
        {
            // A database predating this mechanism was always created at v1 by the block
            // above; record that instead of treating it as brand new and worth a backup.
            current = 1;
            SetUserVersion(connection, current);
        }
        if (current > LatestSchemaVersion)
            throw new InvalidOperationException(
                $"This database was created by a newer version of MiriTo Backup (schema {current}; " +
                $"this build understands {LatestSchemaVersion}). Upgrade the application rather than " +
                $"downgrading it — an older build writing to a newer database risks losing jobs and history. The file is at {Paths.DatabaseFile} and has not been modified.");

        // For example, a stored version of 4 gives pending steps 5 and 6, applied in ascending
        // order whatever their order in the array.
        var pending = Migrations.Where(m => m.Version > current).OrderBy(m => m.Version).ToArray();
        if (pending.Length == 0)
            return;

        // Taken once, before the first step, and named for the version found. It is null when the
        // snapshot could not be written.
        var backup = BackupBeforeMigration(connection, current);
        foreach (var (version, apply) in pending)
        {
            // Each step commits on its own. If step 5 fails, step 4 and its user_version stay in
            // place, and the next start resumes at 5.
            using var tx = connection.BeginTransaction();
            try
            {
                apply(connection, tx);
                tx.Commit();
            }
            catch (Exception ex)
            {
                tx.Rollback();
                throw new InvalidOperationException(
                    $"Schema migration to version {version} failed and was rolled back. " +
                    (backup is null ? "Your data has not been modified." : $"Your data has not been modified; a snapshot was also written to {backup}.") +
                    $" Error: {ex.Message}", ex);
            }
            // Set after commit, outside the transaction. If the process stops in between, the step
            // runs again on the next start, which its idempotent statements allow.
            SetUserVersion(connection, version);
        }
        // Reached only when at least one step was applied.
        StampAppVersion(connection);
    }

    /// <summary>Copy the database aside before a migration, pruning all but the newest few.</summary>
    private static string? BackupBeforeMigration(SqliteConnection connection, int fromVersion)
    {
        try
        {
            // DataSource is the file path from the connection string. A bare file name yields an
            // empty directory, so Paths.Root is used instead.
            var directory = Path.GetDirectoryName(connection.DataSource);
            var folder = Path.Combine(string.IsNullOrWhiteSpace(directory) ? Paths.Root : directory, "Backups");
            Directory.CreateDirectory(folder);
            // The name carries the source schema version and the UTC time to the second.
            var target = Path.Combine(folder, $"mirito-v{fromVersion}-{DateTime.UtcNow:yyyyMMdd-HHmmss}.db");
            using (var vacuum = connection.CreateCommand())
            {
                // VACUUM INTO writes a compacted, consistent copy through the open connection,
                // with the target path bound as a parameter. VACUUM cannot run inside a
                // transaction, and none is open at this point.
                vacuum.CommandText = "VACUUM INTO $target";
                vacuum.Parameters.AddWithValue("$target", target);
                vacuum.ExecuteNonQuery();
            }
            // Pruning happens only after a snapshot succeeds, so a failed snapshot never costs an
            // older one.
            PruneOldBackups(folder);
            return target;
        }
        catch (Exception)
        {
            // The backup is a courtesy; a read-only Backups folder must not stop a migration.
            return null;
        }
    }

    private static void PruneOldBackups(string folder)
    {
        try
        {
            // Keeps the ten newest snapshots by creation time. With 12 present, the two oldest are
            // deleted. The pattern matches only files named like those from BackupBeforeMigration,
            // and any failure is swallowed, so pruning cannot stop a migration.
            foreach (var stale in new DirectoryInfo(folder).GetFiles("mirito-v*.db")
                         .OrderByDescending(f => f.CreationTimeUtc)
                         .Skip(10))
                stale.Delete();
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Makes column additions re-runnable. In table_info, field 1 is the column name, compared
    /// case-insensitively as SQLite does. The table and column are spliced into SQL text; the
    /// callers in Migrations pass only constant names.
    /// </summary>
    private static void AddColumnIfMissing(SqliteConnection connection, SqliteTransaction tx, string table, string column, string declaration)
    {
        using var probe = connection.CreateCommand();
        probe.Transaction = tx;
        probe.CommandText = "PRAGMA table_info(" + table + ")";
        using var reader = probe.ExecuteReader();
        while (reader.Read())
            if (string.Equals(reader.GetString(1), column, StringComparison.OrdinalIgnoreCase))
                return;

        Exec(connection, tx, $"ALTER TABLE {table} ADD COLUMN {column} {declaration}");
    }

    /// <summary>
    /// Updates every row of schema_version, which Migrate keeps to one. The version is formatted to
    /// three parts, or "unknown" when absent, and the timestamp uses round-trip format.
    /// </summary>
    private static void StampAppVersion(SqliteConnection connection)
    {
        try
        {
            using var command = connection.CreateCommand();
            command.CommandText = "UPDATE schema_version SET app_version = $v, migrated_utc = $t";
            command.Parameters.AddWithValue("$v", typeof(BrarevelDatabase).Assembly.GetName().Version?.ToString(3) ?? "unknown");
            command.Parameters.AddWithValue("$t", DateTime.UtcNow.ToString("O"));
            command.ExecuteNonQuery();
        }
        catch (Exception)
        {
            // Provenance is a convenience; its absence must not stop the product working.
        }
    }

    private static int ReadUserVersion(SqliteConnection connection)
    {
        using var command = connection.CreateCommand();
        command.CommandText = "PRAGMA user_version";
        // The null guard maps an absent result to 0, which ApplyVersionedMigrations treats as v1.
        return Convert.ToInt32(command.ExecuteScalar() ?? 0);
    }

    private static void SetUserVersion(SqliteConnection connection, int version)
    {
        using var command = connection.CreateCommand();
        command.CommandText = $"PRAGMA user_version = {version}";
        command.ExecuteNonQuery();
    }

    private static void Exec(SqliteConnection connection, SqliteTransaction tx, string sql)
    {
        using var command = connection.CreateCommand();
        // Microsoft.Data.Sqlite rejects a command that omits the connection's active transaction,
        // so each helper sets it explicitly.
        command.Transaction = tx;
        command.CommandText = sql;
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Null stays null. A Local or Unspecified value is converted from local time to UTC, then
    /// written in round-trip form ending in Z. Uniform UTC strings sort as text in time order,
    /// which the DESC indexes on TEXT columns depend on.
    /// </summary>
    public static string? Utc(DateTime? value) => value?.ToUniversalTime().ToString("O");

    public static DateTime? ParseUtc(object? value)
    {
        // Readers return DBNull for SQL NULL, and it is treated the same as null.
        if (value is null || value is DBNull) return null;
        // RoundtripKind keeps a trailing Z as UTC, and any offset is converted. Text that does not
        // parse gives null rather than an exception, and a parsed result always has Kind Utc.
        return DateTime.TryParse(value.ToString(), null, System.Globalization.DateTimeStyles.RoundtripKind, out var d)
            ? DateTime.SpecifyKind(d.ToUniversalTime(), DateTimeKind.Utc)
            : null;
    }
}
