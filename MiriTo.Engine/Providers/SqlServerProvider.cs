using System.Data;
using MiriTo.Contracts;
using MiriTo.Core.Util;
using Microsoft.Data.SqlClient;

namespace MiriTo.Engine.Providers;

/// <summary>
/// Microsoft SQL Server, through <c>BACKUP DATABASE … TO DISK</c> and
/// <c>RESTORE DATABASE … FROM DISK</c>.
///
/// The commands run on the server, so the server writes the backup file under a
/// staging path that the agent can also see, and the agent picks the file up from
/// there before it is packed up.
/// </summary>
public class SqlServerProvider : IBackupProvider
{
    public virtual DbEngine Engine => DbEngine.SqlServer;

    /// <summary>
    /// Every kind is accepted here. A differential or log that cannot be taken is turned into
    /// another kind at backup time by DowngradeIfNeededAsync.
    /// </summary>
    public virtual bool Supports(BackupKind kind) => true;

    // -------------------------------------------------------------------------
    // Connecting

    public static string BuildConnectionString(ConnectionDto c, string password, string? database = null)
    {
        // A server that already carries a port (comma) or an instance name (backslash) is used as
        // given, so no second port is appended. ConnectTimeout never drops below 5 seconds; a
        // configured 0 becomes 5.
        var builder = new SqlConnectionStringBuilder
        {
            // "Server,port" only when the port is off the default — a stray ",1433"
            // is harmless but makes connection strings needlessly ugly in logs.
            DataSource = c.Port > 0 && c.Port != 1433 && !c.Server.Contains(',') && !c.Server.Contains('\\')
                ? $"{c.Server},{c.Port}"
                : c.Server,
            InitialCatalog = database ?? "master",
            ConnectTimeout = Math.Max(5, c.TimeoutSeconds),
            Encrypt = (SqlConnectionEncryptOption)c.EncryptConnection,
            TrustServerCertificate = c.TrustServerCertificate,
            ApplicationName = "MiriTo Backup",
            MultipleActiveResultSets = false,
        };

        switch (c.Auth)
        {
            // The agent's own Windows identity signs in, so no user name or password is set.
            case AuthMode.WindowsAuthentication:
                builder.IntegratedSecurity = true;
                break;
            case AuthMode.EntraId:
                // An empty password means integrated Entra ID sign-in with the
                // identity the agent runs as; otherwise user name and password.
                builder.Authentication = string.IsNullOrEmpty(password)
                    ? SqlAuthenticationMethod.ActiveDirectoryIntegrated
                    : SqlAuthenticationMethod.ActiveDirectoryPassword;
                builder.UserID = c.User;
                if (!string.IsNullOrEmpty(password))
                {
                    builder.Password = password;
                }
                break;
            // SQL login. A null password is sent as an empty one.
            default:
                builder.UserID = c.User;
                builder.Password = password ?? "";
                break;
        }
        return builder.ConnectionString;
    }

    public virtual async Task<TestConnectionResultDto> TestConnectionAsync(
        ConnectionDto c, string password, CancellationToken ct)
    {
        var result = new TestConnectionResultDto();

        await using var sql = new SqlConnection(BuildConnectionString(c, password));
        await sql.OpenAsync(ct).ConfigureAwait(false);

        // Version.
        await using (var cmd = new SqlCommand("SELECT @@VERSION", sql))
        {
            // @@VERSION spans several lines, and only the first, which names the product and
            // build, is kept.
            var value = (string)(await cmd.ExecuteScalarAsync(ct).ConfigureAwait(false))!;
            result.ServerVersion = value.Split('\n')[0].Trim();
        }

        // Identity — worth surfacing because a failure to back up is almost always a
        // permissions failure, and "BACKUP DATABASE is denied" is unhelpful without
        // knowing which account was denied.
        await using (var cmd = new SqlCommand("SELECT SUSER_SNAME()", sql))
        {
            // SUSER_SNAME() can return NULL, which becomes an empty identity.
            result.Identity = (await cmd.ExecuteScalarAsync(ct).ConfigureAwait(false)) as string ?? "";
        }

        result.Databases = await ListDatabasesAsync(sql, ct).ConfigureAwait(false);
        result.Success = true;
        result.BackupableCount = result.Databases.Count(d => d.CanBackUp);
        var denied = result.Databases.Count - result.BackupableCount;
        // The account name appears only when some database is denied, since that is when it
        // matters.
        result.Message = denied == 0
            ? $"Connected — {result.ServerVersion} · {result.Databases.Count} databases found"
            : $"Connected as {result.Identity} — {result.ServerVersion} · {result.Databases.Count} " +
              $"databases found, but {denied} cannot be backed up by this account";
        return result;
    }

    /// <summary>
    /// Every database with its recovery model — which decides whether transaction
    /// log backups, and therefore point-in-time restore, are possible at all.
    ///
    /// The size is the sum of the database's pages in <c>sys.master_files</c>,
    /// counted as 64-bit values.
    /// </summary>
    protected virtual async Task<List<DatabaseInfoDto>> ListDatabasesAsync(SqlConnection connection, CancellationToken ct)
    {
        var list = new List<DatabaseInfoDto>();
        // Sizes are in 8 KB pages, cast to BIGINT before summing so large databases cannot
        // overflow int. For example, 131072 pages × 8192 = 1,073,741,824 bytes. The LEFT JOIN
        // keeps a database with no file rows, and COALESCE reports it as 0.
        const string sql =
            """
            SELECT d.name,
                   CAST(COALESCE(SUM(CAST(mf.size AS BIGINT)) * 8192, 0) AS BIGINT) AS size_bytes,
                   d.recovery_model_desc,
                   d.state_desc,
                   d.is_read_only,
                   COALESCE(HAS_PERMS_BY_NAME(QUOTENAME(d.name), 'DATABASE', 'BACKUP DATABASE'), 0) AS can_backup
            FROM sys.databases d
            LEFT JOIN sys.master_files mf ON mf.database_id = d.database_id
            GROUP BY d.name, d.recovery_model_desc, d.state_desc, d.is_read_only, d.database_id
            ORDER BY d.name
            """;
        await using var cmd = new SqlCommand(sql, connection) { CommandTimeout = 60 };
        await using var reader = await cmd.ExecuteReaderAsync(ct).ConfigureAwait(false);
        while (await reader.ReadAsync(ct).ConfigureAwait(false))
        {
            var name = reader.GetString(0);
            var size = reader.GetInt64(1);
            var recovery = reader.GetString(2);
            var isSystem = name is "master" or "model" or "msdb" or "tempdb";
            // Only an exact 1 counts as permitted; a NULL or 0 means the account lacks BACKUP
            // DATABASE.
            var canBackup = !reader.IsDBNull(5) && reader.GetInt32(5) == 1;
            // tempdb cannot be backed up — SQL Server refuses it as a system
            // database. That is not the account's fault, so it is not dressed up
            // as a permissions problem.
            var isTempDb = name == "tempdb";
            list.Add(new DatabaseInfoDto
            {
                Name = name,
                SizeBytes = size,
                SizeLabel = ByteSize.Format(size),
                RecoveryModel = recovery,
                CanBackUp = canBackup && !isTempDb,
                BackupBlockedReason = isTempDb
                    ? "tempdb is rebuilt every time SQL Server starts, so SQL Server does not back it up."
                    : canBackup
                    ? ""
                    : "The account the backup service runs as cannot back this database " +
                      "up. Grant it the db_backupoperator role on this database, or run " +
                      "the MiriTo service as an account that already has it.",
                IsSystem = isSystem,
                SupportsDifferential = name != "tempdb",
                SupportsLog = name != "tempdb" && !recovery.Equals("SIMPLE", StringComparison.OrdinalIgnoreCase) && !isSystem,
            });
        }
        return list;
    }

    // -------------------------------------------------------------------------
    // Backup

    public virtual async Task<BackupOutput> BackupAsync(BackupContext ctx, CancellationToken ct)
    {
        var output = new BackupOutput();

        // Kept only as a fallback for when the backup header yields no start time.
        var started = DateTime.UtcNow;

        await using var connection = new SqlConnection(BuildConnectionString(ctx.Connection, ctx.Password));
        await connection.OpenAsync(ct).ConfigureAwait(false);

        // A differential or a log backup needs a full backup to be based on. Ask
        // rather than let the server refuse — and say why, because silently
        // running something else would be far more confusing than a warning.
        var kind = await DowngradeIfNeededAsync(connection, ctx, output, ct).ConfigureAwait(false);

        // Named for the kind actually taken, which the downgrade above may have changed.
        var stagingFolder = ResolveStagingFolder(ctx);
        var fileName = $"{Paths.SafeFileName(ctx.DatabaseName)}_{DateTime.Now:yyyyMMdd_HHmmss}_{Suffix(kind)}.bak";
        // Built with a backslash because the server resolves this path on its own machine.
        var remotePath = CombineServerPath(stagingFolder, fileName);

        var compression = await SupportsCompressionAsync(connection, ct).ConfigureAwait(false);
        if (!compression)
        {
            ctx.Log(LogLevel.Info, "This edition of SQL Server cannot compress backups, " +
                "so the staging file is written uncompressed. MiriTo compresses it into " +
                "the archive either way.");
        }

        var options = BuildWithClause(kind, compression);
        var verb = kind == BackupKind.TransactionLog ? "BACKUP LOG" : "BACKUP DATABASE";
        // The database name is bracket-quoted into the text, while the path goes in as a
        // parameter, which BACKUP TO DISK accepts.
        var sql = $"{verb} {Quote(ctx.DatabaseName)} TO DISK = @path WITH {options}";

        ctx.Log(LogLevel.Info, $"{verb} {ctx.DatabaseName} → {remotePath}");

        // Attached before the BACKUP runs, so the STATS = 10 progress messages reach the log as
        // they arrive. Messages of severity 10 or lower that are not in the list are dropped.
        connection.InfoMessage += (_, e) =>
        {
            // The summary and progress messages (3014, 3211, 4035) are passed on
            // as information; anything else only when its severity marks a real
            // problem.
            foreach (SqlError error in e.Errors)
            {
                var benign = error.Number is 3014 or 3211 or 4035;
                if (benign)
                {
                    ctx.Log(LogLevel.Info, error.Message.Trim());
                }
                else if (error.Class > 10)
                {
                    // Severity above 10 is the server reporting a real problem,
                    // not ordinary introductory prose. Surface it — the command
                    // still either succeeds or throws, but these are the lines an
                    // operator needs when diagnosing a slow or stalled backup.
                    ctx.Log(LogLevel.Warning, error.Message.Trim());
                }
            }
        };

        // A timeout of 0 means no limit. A large backup can run for hours, and only the
        // cancellation token stops it.
        await using (var cmd = new SqlCommand(sql, connection) { CommandTimeout = 0 })
        {
            // The path parameter is capped at 512 characters.
            cmd.Parameters.Add("@path", SqlDbType.NVarChar, 512).Value = remotePath;
            await cmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
        }

        var finished = DateTime.UtcNow;

        // Bring the file home. The server named it on its filesystem; the agent has
        // to read the same path, which is what gets packed up — and, for a cloud
        // copy, uploaded.
        var localPath = ResolveLocalPath(ctx, stagingFolder, fileName);
        if (!File.Exists(localPath))
        {
            throw new FileNotFoundException(
                $"SQL Server reported success but '{localPath}' is not visible to the MiriTo agent. " +
                $"Set a staging path (Advanced connection settings) that both the SQL Server service " +
                $"account and this host can reach.", localPath);
        }

        var info = new FileInfo(localPath);

        // Everything the next backup in the chain — a differential, a log, or the
        // eventual RESTORE — needs to know about this backup: its times and its
        // LSNs. Read it now, while the file is still where the server wrote it.
        var meta = await ReadHeaderAsync(connection, remotePath, ctx, ct).ConfigureAwait(false);

        // The earlier output object only gathered the downgrade warnings, which move onto this
        // result. The header's own times win; the agent's clock readings are the fallback when the
        // header could not be read.
        return new BackupOutput
        {
            Kind = kind,
            StagedFile = localPath,
            UncompressedBytes = info.Length,
            SuggestedEntryName = fileName,
            BackupStartUtc = meta.Start ?? started,
            BackupFinishUtc = meta.Finish ?? finished,
            FirstLsn = meta.FirstLsn,
            LastLsn = meta.LastLsn,
            DifferentialBaseLsn = meta.DiffBaseLsn,
            CheckpointLsn = meta.CheckpointLsn,
        }.WithWarnings(output.Warnings);
    }

    /// <summary>
    /// A differential with no full, or a log backup against the SIMPLE model,
    /// cannot be taken — the server returns an error that helps nobody. Decide
    /// instead, log why, and record a warning in the result so the operator
    /// sees what actually happened rather than a file larger than expected.
    /// </summary>
    private async Task<BackupKind> DowngradeIfNeededAsync(
        SqlConnection connection, BackupContext ctx, BackupOutput output, CancellationToken ct)
    {
        if (ctx.Kind == BackupKind.Full)
        {
            return BackupKind.Full;
        }

        // Only full backups that are not copy-only count, because a copy-only full cannot serve as
        // a differential base. History is matched by database name.
        const string sql = """
            SELECT d.recovery_model_desc,
                   (SELECT COUNT_BIG(*) FROM msdb.dbo.backupset b
                     WHERE b.database_name = d.name AND b.type = 'D' AND b.is_copy_only = 0)
            FROM sys.databases d WHERE d.name = @db
            """;
        await using var cmd = new SqlCommand(sql, connection) { CommandTimeout = 60 };
        cmd.Parameters.Add("@db", SqlDbType.NVarChar, 128).Value = ctx.DatabaseName;

        // These defaults let the requested kind through unchanged when no row comes back, for
        // example when the name matches no database.
        var recovery = "FULL";
        long fullBackups = 1;
        try
        {
            await using var reader = await cmd.ExecuteReaderAsync(ct).ConfigureAwait(false);
            if (await reader.ReadAsync(ct).ConfigureAwait(false))
            {
                recovery = reader.GetString(0);
                fullBackups = reader.IsDBNull(1) ? 0 : reader.GetInt64(1);
            }
        }
        catch (SqlException)
        {
            // Cannot read msdb (common for a reader-only account). Trust what was
            // asked for and let the server say no if it disagrees.
            return ctx.Kind;
        }

        // This check runs before the recovery-model check, so a log request with no full at all
        // becomes a full backup, not a differential.
        if (fullBackups == 0)
        {
            var note = $"No full backup exists for {ctx.DatabaseName} yet — running a FULL " +
                       $"backup instead of {Describe(ctx.Kind)}.";
            ctx.Log(LogLevel.Warning, note);
            output.Warnings.Add(note);
            return BackupKind.Full;
        }

        // By this point a full exists, so a differential has a base to build on.
        if (ctx.Kind == BackupKind.TransactionLog && recovery.Equals("SIMPLE", StringComparison.OrdinalIgnoreCase))
        {
            var note = $"{ctx.DatabaseName} is in SIMPLE recovery — transaction log backups are " +
                       $"not possible. Running a DIFFERENTIAL instead.";
            ctx.Log(LogLevel.Warning, note);
            output.Warnings.Add(note);
            return BackupKind.Differential;
        }

        return ctx.Kind;
    }

    internal static string BuildWithClause(BackupKind kind, bool compression)
    {
        // INIT and FORMAT overwrite whatever media set already sits at the path, so each staging
        // file holds exactly one backup set. That is why the header read later needs only the
        // first row. With compression on, a differential gives "DIFFERENTIAL, INIT, FORMAT,
        // CHECKSUM, STATS = 10, COMPRESSION".
        var options = new List<string> { "INIT", "FORMAT", "CHECKSUM", "STATS = 10" };
        if (compression)
        {
            options.Add("COMPRESSION");
        }
        if (kind == BackupKind.Differential)
        {
            options.Insert(0, "DIFFERENTIAL");
        }
        return string.Join(", ", options);
    }

    /// <summary>
    /// Whether the server's edition can compress backups. When the edition cannot
    /// be read, compression is assumed.
    /// </summary>
    private static async Task<bool> SupportsCompressionAsync(SqlConnection connection, CancellationToken ct)
    {
        try
        {
            await using var cmd = new SqlCommand(
                "SELECT CAST(SERVERPROPERTY('EngineEdition') AS INT), CAST(SERVERPROPERTY('Edition') AS NVARCHAR(128))",
                connection)
            {
                CommandTimeout = 30,
            };
            await using var reader = await cmd.ExecuteReaderAsync(ct).ConfigureAwait(false);
            if (!await reader.ReadAsync(ct).ConfigureAwait(false))
            {
                return true;
            }

            var engineEdition = reader.IsDBNull(0) ? 0 : reader.GetInt32(0);
            var edition = reader.IsDBNull(1) ? "" : reader.GetString(1);
            return !NoBackupCompression(engineEdition, edition);
        }
        catch (SqlException)
        {
            return true;
        }
    }

    /// <summary>
    /// Express (engine edition 4) and the Express and Web editions cannot compress
    /// backups.
    /// </summary>
    internal static bool NoBackupCompression(int engineEdition, string edition)
        => engineEdition == 4
           || (edition ?? "").Contains("Express", StringComparison.OrdinalIgnoreCase)
           || (edition ?? "").Contains("Web", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// A column of the backup header as the string the server prints, or null when
    /// it is missing or empty.
    /// </summary>
    /// <remarks>
    /// The LSNs are <c>numeric(25,0)</c> — exact, and far too wide for a double, so
    /// they are read out as the string the server prints rather than parsed into
    /// something lossy. The columns are located by name, and a missing one comes
    /// back empty instead of failing.
    /// </remarks>
    private static string? ReadHeaderString(string col, SqlDataReader reader)
    {
        try
        {
            var i = reader.GetOrdinal(col);
            return reader.IsDBNull(i) ? null : Convert.ToString(reader.GetValue(i));
        }
        catch (IndexOutOfRangeException)
        {
            return null;
        }
    }

    private static DateTime? ReadHeaderUtc(string col, SqlDataReader reader)
    {
        try
        {
            var i = reader.GetOrdinal(col);
            // The header date comes back with an unspecified kind, and ToUniversalTime treats that
            // as the agent machine's local time.
            return reader.IsDBNull(i) ? null : reader.GetDateTime(i).ToUniversalTime();
        }
        catch (IndexOutOfRangeException)
        {
            return null;
        }
    }

    /// <summary>
    /// The backup header, read while the file is still where the server wrote it.
    ///
    /// Everything needed to build anything else off this backup travels with the
    /// file — the LSNs and the times — so a differential, a log, or the eventual
    /// restore does not have to ask the server what happened once the file has
    /// moved. When the header cannot be read, this returns an empty header rather
    /// than failing the backup it was trying to describe.
    /// </summary>
    private static async Task<HeaderMeta> ReadHeaderAsync(
        SqlConnection connection, string remotePath, BackupContext ctx, CancellationToken ct)
    {
        try
        {
            await using var cmd = new SqlCommand("RESTORE HEADERONLY FROM DISK = @path", connection)
            {
                CommandTimeout = 300,
            };
            cmd.Parameters.Add("@path", SqlDbType.NVarChar, 512).Value = remotePath;

            await using var reader = await cmd.ExecuteReaderAsync(ct).ConfigureAwait(false);
            // Only the first row is read; with INIT and FORMAT the file holds a single backup set.
            if (!await reader.ReadAsync(ct).ConfigureAwait(false))
            {
                return new HeaderMeta(null, null, null, null, null, null);
            }

            return new HeaderMeta(
                // Both times are converted to UTC before they are recorded.
                Start: ReadHeaderUtc("BackupStartDate", reader),
                Finish: ReadHeaderUtc("BackupFinishDate", reader),
                FirstLsn: ReadHeaderString("FirstLSN", reader),
                LastLsn: ReadHeaderString("LastLSN", reader),
                DiffBaseLsn: ReadHeaderString("DatabaseBackupLSN", reader),
                CheckpointLsn: ReadHeaderString("CheckpointLSN", reader));
        }
        catch (SqlException ex)
        {
            // Only a SqlException is absorbed here. The backup file is already written, so a
            // missing header leaves the LSNs null instead of failing the job.
            ctx.Log(LogLevel.Info, $"Could not read backup header ({ex.Number}): {ex.Message}");
            return new HeaderMeta(null, null, null, null, null, null);
        }
    }

    // -------------------------------------------------------------------------
    // Restore

    public virtual async Task RestoreAsync(RestoreContext ctx, CancellationToken ct)
    {
        await using var connection = new SqlConnection(BuildConnectionString(ctx.Connection, ctx.Password));
        await connection.OpenAsync(ct).ConfigureAwait(false);
        connection.InfoMessage += (_, e) =>
        {
            foreach (SqlError error in e.Errors)
            {
                ctx.Log(LogLevel.Info, error.Message.Trim());
            }
        };

        var target = ctx.TargetDatabaseName;

        try
        {
            await RestoreStepsAsync(connection, ctx, target, ct).ConfigureAwait(false);
        }
        catch (SqlException ex) when (ex.Number is 3201 or 3403 || ex.Message.Contains("Operating system error"))
        {
            // "The file specified cannot be opened or created" (3201) and
            // "the backup file path specified is invalid or is on a
            // non-existent network location" (3403): nearly always the
            // staging folder the agent wrote to, read by a service account
            // that cannot see it — because it is on a share, or a drive the
            // account never mapped. Say which folder and which account,
            // because both have an obvious fix and the raw message does not
            // point at either.
            var account = await ServiceAccountAsync(connection, ct).ConfigureAwait(false);
            // The folder comes from the first step's file, the one the server was asked to open
            // first.
            var folder = ctx.Steps.Count > 0
                ? Path.GetDirectoryName(ctx.Steps[0].LocalFile) ?? ""
                : "";
            throw new InvalidOperationException(
                $"SQL Server could not read the backup file MiriTo prepared for it. The agent wrote " +
                $"it to {folder}, but SQL Server{(account.Length == 0 ? "" : $", running as {account},")} " +
                $"cannot open it. Grant that account read access to this folder — or, if SQL Server is " +
                $"on another machine, give the job a staging path on a share both can reach, because a " +
                $"local path on this machine means nothing to a server somewhere else. " +
                $"SQL Server's own words: {ex.Message.Trim()}",
                ex);
        }

        // Undoes the SINGLE_USER set in RestoreStepsAsync, so other connections can use the
        // restored database.
        if (ctx.Mode == RestoreMode.OverOriginal)
        {
            await ExecAsync(connection, $"ALTER DATABASE {Quote(target)} SET MULTI_USER", ct)
                .ConfigureAwait(false);
        }

        ctx.Log(LogLevel.Success, $"{target} is online and ready.");
    }

    /// <summary>
    /// Every restore the plan includes, in order, ended in whichever way it was meant
    /// to end.
    /// </summary>
    private static async Task RestoreStepsAsync(SqlConnection connection, RestoreContext ctx, string target, CancellationToken ct)
    {
        // Refuse rather than silently overwrite. Overwriting is a deliberate,
        // visible choice — it is a restore mode of its own — and an unasked-for
        // overwrite of a live database is not one to be making, ever.
        if (ctx.Mode == RestoreMode.AsNewDatabase)
        {
            await using var check = new SqlCommand($"SELECT DB_ID({Literal(target)})", connection);
            var existing = await check.ExecuteScalarAsync(ct).ConfigureAwait(false);
            // A null or DBNull from DB_ID means no database has that name.
            if (existing is not null and not DBNull)
            {
                throw new InvalidOperationException(
                    $"A database named {target} already exists. Choose another name, or " +
                    $"restore over it deliberately.");
            }
        }

        // ROLLBACK IMMEDIATE rolls back and disconnects every other session. The IF keeps this
        // from erroring when the target does not exist yet.
        if (ctx.Mode == RestoreMode.OverOriginal)
        {
            ctx.Log(LogLevel.Warning, $"Switching {target} to SINGLE_USER to take exclusive access.");
            await ExecAsync(connection,
                $"IF DB_ID({Literal(target)}) IS NOT NULL ALTER DATABASE {Quote(target)} " +
                $"SET SINGLE_USER WITH ROLLBACK IMMEDIATE",
                ct).ConfigureAwait(false);
        }

        for (var i = 0; i < ctx.Steps.Count; i++)
        {
            var step = ctx.Steps[i];
            var lastStep = i == ctx.Steps.Count - 1;

            var options = new List<string>
            {
                // Middle steps of a chain must leave the database able to accept the
                // next link. The final step brings it online — unless a point in time
                // was asked for, in which case it must stay open to take the stop.
                lastStep && ctx.StopAtUtc is null ? "RECOVERY" : "NORECOVERY",
                "STATS = 10",
            };

            // REPLACE goes on the first step only, so the restore may write over an existing
            // database. In Alongside mode, an existing name has already been refused above.
            if (i == 0)
            {
                options.Add("REPLACE");
                if (ctx.Mode == RestoreMode.AsNewDatabase)
                {
                    // Without explicit MOVE clauses, a restore onto a second
                    // database tries to put its files over the first database's
                    // files — and fails. Read the backup's own logical names and
                    // relocate each one under the new name, in the instance's
                    // default data and log directories.
                    options.AddRange(await BuildMoveClausesAsync(connection, step.LocalFile, target, ct)
                        .ConfigureAwait(false));
                }
            }

            // STOPAT is added only when the final step is a log backup. For full, diff, log with a
            // stop time, the options run NORECOVERY, NORECOVERY, then RECOVERY with STOPAT. If the
            // final step is not a log, it stays NORECOVERY and the closing statement below brings
            // the database online.
            if (lastStep && ctx.StopAtUtc is not null && step.Kind == BackupKind.TransactionLog)
            {
                options[0] = "RECOVERY"; // STOPAT is only meaningful with recovery
                // The stop time is turned into the agent's local time and sent with no offset, so
                // the server reads it as a plain date-time.
                options.Add($"STOPAT = {Literal(ctx.StopAtUtc.Value.ToLocalTime().ToString("yyyy-MM-ddTHH:mm:ss"))}");
            }

            var verb = step.Kind == BackupKind.TransactionLog ? "RESTORE LOG" : "RESTORE DATABASE";
            ctx.Log(LogLevel.Info, $"{verb} {target} FROM {Path.GetFileName(step.LocalFile)} ({string.Join(", ", options)})");

            await ExecAsync(connection,
                $"{verb} {Quote(target)} FROM DISK = {Literal(step.LocalFile)} WITH {string.Join(", ", options)}",
                ct).ConfigureAwait(false);
        }

        // Bring it online if it is still left restoring.
        await ExecAsync(connection,
            $"IF DATABASEPROPERTYEX({Literal(target)}, 'Status') = 'RESTORING' " +
            $"RESTORE DATABASE {Quote(target)} WITH RECOVERY",
            ct).ConfigureAwait(false);
    }

    private static async Task<string> ServiceAccountAsync(SqlConnection connection, CancellationToken ct)
    {
        try
        {
            await using var cmd = new SqlCommand(
                "SELECT TOP 1 service_account FROM sys.dm_server_services WHERE servicename LIKE 'SQL Server%'",
                connection)
            {
                CommandTimeout = 15,
            };
            return (await cmd.ExecuteScalarAsync(ct).ConfigureAwait(false)) as string ?? "";
        }
        catch (SqlException)
        {
            // The DMV needs VIEW SERVER STATE. Losing the account name only
            // loses a hint; the real error is already being reported.
            return "";
        }
    }

    /// <summary>
    /// Every data file and log file in the backup, each given a fresh name on the
    /// destination's own directories. The target database name leads the physical
    /// name so two restored copies coexisting on one instance cannot collide.
    /// </summary>
    private static async Task<List<string>> BuildMoveClausesAsync(
        SqlConnection connection, string backupFile, string target, CancellationToken ct)
    {
        var moves = new List<string>();

        var dataFolder = await ScalarStringAsync(connection,
            "SELECT CAST(SERVERPROPERTY('InstanceDefaultDataPath') AS NVARCHAR(512))", ct)
            .ConfigureAwait(false) ?? "";
        // With no default log path, log files go to the data folder.
        var logFolder = await ScalarStringAsync(connection,
            "SELECT CAST(SERVERPROPERTY('InstanceDefaultLogPath') AS NVARCHAR(512))", ct)
            .ConfigureAwait(false) ?? dataFolder;

        // Without a default data path, no MOVE clauses are built and the restore falls back to the
        // file locations recorded in the backup.
        if (string.IsNullOrEmpty(dataFolder))
        {
            return moves;
        }

        await using var cmd = new SqlCommand(
            $"RESTORE FILELISTONLY FROM DISK = {Literal(backupFile)}", connection)
        {
            CommandTimeout = 300,
        };
        await using var reader = await cmd.ExecuteReaderAsync(ct).ConfigureAwait(false);

        var dataFiles = 0;
        while (await reader.ReadAsync(ct).ConfigureAwait(false))
        {
            var logicalName = reader.GetString(reader.GetOrdinal("LogicalName"));
            var type = reader.GetString(reader.GetOrdinal("Type"));
            // Every type other than "L" goes to the data folder and counts as a data file.
            var isLog = type.Equals("L", StringComparison.OrdinalIgnoreCase);

            // The first data file conventionally keeps the ".mdf" shape and later
            // ones ".ndf"; the logical name is what actually disambiguates.
            var extension = isLog ? ".ldf" : dataFiles == 0 ? ".mdf" : ".ndf";
            // For target "Sales_copy" and logical name "Sales", the first data file becomes "<data
            // folder>\Sales_copy_Sales.mdf".
            var physical = CombineServerPath(
                isLog ? logFolder : dataFolder,
                Paths.SafeFileName(target) + "_" + Paths.SafeFileName(logicalName) + extension);

            moves.Add($"MOVE {Literal(logicalName)} TO {Literal(physical)}");
            if (!isLog)
            {
                dataFiles++;
            }
        }
        return moves;
    }

    // -------------------------------------------------------------------------
    // Verification and housekeeping

    public virtual async Task<(VerificationResult, string)> VerifyBackupFileAsync(
        ConnectionDto connection, string password, string localFile, Action<LogLevel, string> log, CancellationToken ct)
    {
        try
        {
            await using var sql = new SqlConnection(BuildConnectionString(connection, password));
            await sql.OpenAsync(ct).ConfigureAwait(false);
            sql.InfoMessage += (_, e) =>
            {
                foreach (SqlError error in e.Errors)
                {
                    log(LogLevel.Info, error.Message.Trim());
                }
            };
            // The connection opens inside the try, so a failure to connect also comes back as
            // Failed instead of being thrown. CHECKSUM here checks the page checksums the backup
            // wrote with its own CHECKSUM option.
            await ExecAsync(sql, $"RESTORE VERIFYONLY FROM DISK = {Literal(localFile)} WITH CHECKSUM", ct)
                .ConfigureAwait(false);
            return (VerificationResult.Passed, "RESTORE VERIFYONLY passed with CHECKSUM.");
        }
        catch (SqlException ex)
        {
            return (VerificationResult.Failed, $"RESTORE VERIFYONLY failed: {ex.Message}");
        }
    }

    /// <summary>
    /// Does nothing when the database does not exist.
    /// </summary>
    public virtual async Task DropDatabaseAsync(ConnectionDto connection, string password, string databaseName, CancellationToken ct)
    {
        await using var sql = new SqlConnection(BuildConnectionString(connection, password));
        await sql.OpenAsync(ct).ConfigureAwait(false);

        // SINGLE_USER with rollback first — otherwise the drop is refused while
        // any other connection to the database is open.
        await ExecAsync(sql,
            $"IF DB_ID({Literal(databaseName)}) IS NOT NULL\r\n" +
            $"BEGIN\r\n" +
            $"    ALTER DATABASE {Quote(databaseName)} SET SINGLE_USER WITH ROLLBACK IMMEDIATE;\r\n" +
            $"    DROP DATABASE {Quote(databaseName)};\r\n" +
            $"END",
            ct).ConfigureAwait(false);
    }

    // -------------------------------------------------------------------------
    // Plumbing

    protected static async Task ExecAsync(SqlConnection connection, string sql, CancellationToken ct)
    {
        // No command timeout; restores and verifies run until finished or cancelled.
        await using var cmd = new SqlCommand(sql, connection) { CommandTimeout = 0 };
        await cmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
    }

    protected static async Task<string?> ScalarStringAsync(SqlConnection connection, string sql, CancellationToken ct)
    {
        await using var cmd = new SqlCommand(sql, connection) { CommandTimeout = 60 };
        // A NULL or non-string result comes back as null.
        return (await cmd.ExecuteScalarAsync(ct).ConfigureAwait(false)) as string;
    }

    /// <summary>
    /// A closing bracket is doubled, so "a]b" becomes "[a]]b]".
    /// </summary>
    public static string Quote(string identifier) => "[" + identifier.Replace("]", "]]") + "]";

    /// <summary>
    /// The N prefix keeps Unicode text intact, and a quote is doubled, so "O'Brien" becomes
    /// N'O''Brien'.
    /// </summary>
    public static string Literal(string value) => "N'" + value.Replace("'", "''") + "'";

    private static string Suffix(BackupKind kind) => kind switch
    {
        BackupKind.Differential => "diff",
        BackupKind.TransactionLog => "log",
        _ => "full",
    };

    private static string Describe(BackupKind kind) => kind switch
    {
        BackupKind.Differential => "a differential",
        BackupKind.TransactionLog => "a transaction log backup",
        _ => "a full backup",
    };

    private static string ResolveStagingFolder(BackupContext ctx)
    {
        var configured = ctx.Connection.StagingPath;
        // With no staging path set, the server is told to write into the agent's own work folder.
        // That only lines up when both see that path the same way.
        return !string.IsNullOrWhiteSpace(configured) ? configured.TrimEnd('\\', '/') : ctx.WorkFolder;
    }

    private static string ResolveLocalPath(BackupContext ctx, string stagingFolder, string fileName)
    {
        var configured = ctx.Connection.StagingPath;
        // Both branches give the same folder that ResolveStagingFolder chose, joined with this
        // OS's separator. The server is handed the same folder joined with a backslash, so a
        // configured staging path has to name one location on both machines, such as a share.
        return string.IsNullOrWhiteSpace(configured)
            ? Path.Combine(stagingFolder, fileName)
            : Path.Combine(configured.TrimEnd('\\', '/'), fileName);
    }

    /// <summary>
    /// Paths are written the Windows way regardless of which OS the agent runs on —
    /// they are resolved on the SQL Server machine, whose path syntax this is.
    /// </summary>
    private static string CombineServerPath(string folder, string file)
        => folder.TrimEnd('\\', '/') + "\\" + file;

    /// <summary>
    /// What the backup header said about the backup, read at the point the file was
    /// produced — and everything a later differential, log, or restore needs to know
    /// about it.
    /// </summary>
    private sealed record HeaderMeta(
        DateTime? Start,
        DateTime? Finish,
        string? FirstLsn,
        string? LastLsn,
        string? DiffBaseLsn,
        string? CheckpointLsn);
}
