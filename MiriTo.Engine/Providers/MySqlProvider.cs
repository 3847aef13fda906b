using System.Text;
using MiriTo.Contracts;
using MiriTo.Core.Util;
using MySqlConnector;

namespace MiriTo.Engine.Providers;

/// <summary>
/// MySQL and MariaDB, through their own command-line tools: mysqldump (mariadb-dump) writes the
/// database as SQL into the archive as <c>&lt;name&gt;.sql</c>, and the mysql (mariadb) client plays
/// it back. Where the server keeps binary logs, a full records the log position it was taken at,
/// and a transaction log backup copies the binary logs written since the last backup; they are
/// replayed into the original database on top of the dump, up to a point in time if one is asked.
/// Connections for testing, listing and dropping go through MySqlConnector; every one of them,
/// tools included, goes through the SSH tunnel when the connection has one.
/// </summary>
public sealed class MySqlProvider : IBackupProvider
{
    public DbEngine Engine => DbEngine.MySql;

    /// <summary>
    /// A dump is always a whole database, and the binary logs are the log backups; there is no
    /// differential, and a log backup on a server without binary logs is taken as a full.
    /// </summary>
    public bool Supports(BackupKind kind) => kind is BackupKind.Full or BackupKind.TransactionLog;

    // --- Connections -------------------------------------------------------

    public static string BuildConnectionString(ConnectionDto c, string? password, string host, int port, string? database)
    {
        var builder = new MySqlConnectionStringBuilder
        {
            Server = host,
            Port = (uint)port,
            UserID = c.User,
            Password = password ?? "",
            ConnectionTimeout = (uint)Math.Max(5, c.TimeoutSeconds),
            // Encryption when asked for; a trusted certificate is then not checked against a CA.
            SslMode = !c.EncryptConnection ? MySqlSslMode.Preferred
                : c.TrustServerCertificate ? MySqlSslMode.Required : MySqlSslMode.VerifyFull,
            ApplicationName = "MiriTo Backup",
        };
        if (!string.IsNullOrWhiteSpace(database)) builder.Database = database;
        return builder.ConnectionString;
    }

    public async Task<TestConnectionResultDto> TestConnectionAsync(ConnectionDto c, string password, CancellationToken ct)
    {
        using var tunnel = SshTunnel.OpenIfConfigured(c, c.SshPassword, (_, _) => { });
        await using var connection = new MySqlConnection(BuildConnectionString(c, password, tunnel.Host, tunnel.Port, null));
        await connection.OpenAsync(ct).ConfigureAwait(false);

        var result = new TestConnectionResultDto();
        var binlog = false;
        await using (var cmd = new MySqlCommand("SELECT VERSION(), CURRENT_USER(), @@log_bin", connection))
        await using (var reader = await cmd.ExecuteReaderAsync(ct).ConfigureAwait(false))
        {
            await reader.ReadAsync(ct).ConfigureAwait(false);
            var version = reader.GetString(0);
            result.ServerVersion = (version.Contains("MariaDB", StringComparison.OrdinalIgnoreCase) ? "MariaDB " : "MySQL ") + version;
            result.Identity = reader.IsDBNull(1) ? c.User : reader.GetString(1);
            // Log backups copy the binary logs, so they are offered only where the server keeps them.
            binlog = Convert.ToInt64(reader.GetValue(2)) == 1;
        }

        // information_schema and performance_schema are views of the server, not data: the dump
        // tools skip them, so they are listed but not offered.
        const string sql =
            """
            SELECT s.schema_name, CAST(COALESCE(SUM(t.data_length + t.index_length), 0) AS SIGNED)
            FROM information_schema.schemata s
            LEFT JOIN information_schema.tables t ON t.table_schema = s.schema_name
            GROUP BY s.schema_name
            ORDER BY s.schema_name
            """;
        await using (var cmd = new MySqlCommand(sql, connection) { CommandTimeout = 60 })
        await using (var reader = await cmd.ExecuteReaderAsync(ct).ConfigureAwait(false))
        {
            while (await reader.ReadAsync(ct).ConfigureAwait(false))
            {
                var name = reader.GetString(0);
                var size = reader.GetInt64(1);
                var virtualSchema = name.Equals("information_schema", StringComparison.OrdinalIgnoreCase)
                                    || name.Equals("performance_schema", StringComparison.OrdinalIgnoreCase);
                result.Databases.Add(new DatabaseInfoDto
                {
                    Name = name,
                    SizeBytes = size,
                    SizeLabel = ByteSize.Format(size),
                    IsSystem = virtualSchema || name is "mysql" or "sys",
                    CanBackUp = !virtualSchema,
                    BackupBlockedReason = virtualSchema ? $"{name} is the server's own view of itself, not stored data, so it is not backed up." : "",
                    SupportsDifferential = false,
                    SupportsLog = binlog && !virtualSchema,
                });
            }
        }

        result.Success = true;
        result.BackupableCount = result.Databases.Count(d => d.CanBackUp);
        result.Message = $"Connected — {result.ServerVersion} · {result.Databases.Count} databases found";
        return result;
    }

    // --- Backup ------------------------------------------------------------

    public async Task<BackupOutput> BackupAsync(BackupContext ctx, CancellationToken ct)
    {
        var output = new BackupOutput { Kind = BackupKind.Full };
        using var tunnel = SshTunnel.OpenIfConfigured(ctx.Connection, ctx.Connection.SshPassword, ctx.Log);
        bool binlog;
        string positionOption;
        await using (var connection = new MySqlConnection(BuildConnectionString(ctx.Connection, ctx.Password, tunnel.Host, tunnel.Port, null)))
        {
            await connection.OpenAsync(ct).ConfigureAwait(false);
            binlog = Convert.ToInt64(await ScalarAsync(connection, "SELECT @@log_bin", ct).ConfigureAwait(false)) == 1;
            // MySQL 8.0.26 renamed the option that writes the log position into the dump; MariaDB kept it.
            positionOption = !connection.ServerVersion.Contains("MariaDB", StringComparison.OrdinalIgnoreCase)
                             && Version.TryParse(connection.ServerVersion.Split('-')[0], out var v) && v >= new Version(8, 0, 26)
                ? "--source-data=2" : "--master-data=2";

            string? note = null;
            if (ctx.Kind == BackupKind.Differential)
                note = $"MySQL and MariaDB have no differential backup — taking a full backup of {ctx.DatabaseName} instead.";
            else if (ctx.Kind == BackupKind.TransactionLog && !binlog)
                note = $"Binary logging is off on this server, so there is no log to back up — taking a full backup of {ctx.DatabaseName} instead. Turn on log_bin for log backups.";
            else if (ctx.Kind == BackupKind.TransactionLog && !TryPosition(ctx.ChainCheckpoint, out _, out _))
                note = $"No backup of {ctx.DatabaseName} records a binary log position to go on from — taking a full backup instead.";
            else if (ctx.Kind == BackupKind.TransactionLog)
            {
                var logs = await BackupLogsAsync(ctx, connection, tunnel, ct).ConfigureAwait(false);
                if (logs is not null) return logs;
                note = $"The binary log the last backup of {ctx.DatabaseName} ended in ({ctx.ChainCheckpoint}) is no longer on the server — taking a full backup instead.";
            }
            if (note is not null)
            {
                ctx.Log(LogLevel.Warning, note);
                output.Warnings.Add(note);
            }
        }

        var dump = ResolveTool(ctx.Connection.BinPath, "mysqldump", "mariadb-dump");
        var fileName = $"{Paths.SafeFileName(ctx.DatabaseName)}_{DateTime.Now:yyyyMMdd_HHmmss}_full.sql";
        var staged = Path.Combine(ctx.WorkFolder, fileName);

        // One consistent snapshot for InnoDB tables without locking them; routines, triggers and
        // events come along. The database is named alone (no --databases), so the dump carries no
        // CREATE DATABASE or USE and can be restored under any name.
        var arguments = new List<string>
        {
            "--single-transaction", "--quick", "--routines", "--triggers", "--events", "--hex-blob",
            "--default-character-set=utf8mb4", ctx.DatabaseName,
        };
        // The log position the dump is consistent with, written into it as a comment: where
        // the next log backup starts.
        if (binlog) arguments.Insert(0, positionOption);
        ctx.Log(LogLevel.Info, $"{Path.GetFileName(dump)} {ctx.DatabaseName} → {fileName}");
        async Task<ProcessResult> DumpAsync()
        {
            using var access = ClientAccess.Open(ctx.Connection, ctx.Password, tunnel, arguments);
            await using var file = new FileStream(staged, FileMode.Create, FileAccess.Write, FileShare.None, 65536);
            return await ProcessRunner.RunToStreamAsync(dump, access.Arguments, file, access.Environment,
                line => ctx.Log(LogLevel.Trace, line), ctx.Progress, ct).ConfigureAwait(false);
        }

        output.BackupStartUtc = DateTime.UtcNow;
        var result = await DumpAsync().ConfigureAwait(false);
        // Recording the log position briefly locks the tables, which needs the RELOAD privilege;
        // without it the dump is still taken, only without a position for log backups to go on from.
        if (!result.Success && binlog && (result.StdErr.Contains("privilege", StringComparison.OrdinalIgnoreCase)
                                          || result.StdErr.Contains("Access denied", StringComparison.OrdinalIgnoreCase)))
        {
            var note = $"The account may not record the binary log position (it needs RELOAD), so {ctx.DatabaseName} is dumped without one and log backups cannot follow it.";
            ctx.Log(LogLevel.Warning, note);
            output.Warnings.Add(note);
            arguments.Remove(positionOption);
            binlog = false;
            result = await DumpAsync().ConfigureAwait(false);
        }
        output.BackupFinishUtc = DateTime.UtcNow;
        if (!result.Success)
        {
            TryDelete(staged);
            throw new InvalidOperationException(
                $"{Path.GetFileName(dump)} failed for {ctx.DatabaseName} (exit code {result.ExitCode}): {LastLines(result.StdErr)}");
        }

        output.StagedFile = staged;
        output.SuggestedEntryName = fileName;
        output.UncompressedBytes = new FileInfo(staged).Length;
        if (binlog)
        {
            await using var head = new FileStream(staged, FileMode.Open, FileAccess.Read, FileShare.Read);
            var match = DumpPosition.Match(await ReadTextAsync(head, 0, ct).ConfigureAwait(false));
            if (match.Success)
                output.LastLsn = output.CheckpointLsn = match.Groups[1].Value + ":" + match.Groups[2].Value;
        }
        return output;
    }

    private static readonly System.Text.RegularExpressions.Regex DumpPosition = new(
        @"(?:MASTER|SOURCE)_LOG_FILE='([^']+)',\s*(?:MASTER|SOURCE)_LOG_POS=(\d+)");

    /// <summary>
    /// The binary logs written since the last backup: the server starts a new log, and every log
    /// from the one the last backup ended in up to that new one is copied as it is, into one
    /// file. Null when the log the last backup ended in is no longer on the server.
    /// </summary>
    private static async Task<BackupOutput?> BackupLogsAsync(BackupContext ctx, MySqlConnection connection, SshTunnel tunnel, CancellationToken ct)
    {
        TryPosition(ctx.ChainCheckpoint, out var firstFile, out var firstPosition);
        var started = DateTime.UtcNow;
        await using (var flush = new MySqlCommand("FLUSH BINARY LOGS", connection))
            await flush.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
        string current;
        try { current = (string)(await ScalarAsync(connection, "SHOW MASTER STATUS", ct).ConfigureAwait(false))!; }
        // MySQL 8.4 knows the statement only by its new name.
        catch (MySqlException) { current = (string)(await ScalarAsync(connection, "SHOW BINARY LOG STATUS", ct).ConfigureAwait(false))!; }
        var all = new List<string>();
        await using (var list = new MySqlCommand("SHOW BINARY LOGS", connection))
        await using (var reader = await list.ExecuteReaderAsync(ct).ConfigureAwait(false))
            while (await reader.ReadAsync(ct).ConfigureAwait(false))
                all.Add(reader.GetString(0));
        var from = all.IndexOf(firstFile);
        var to = all.IndexOf(current);
        if (from < 0 || to < from) return null;

        var tool = ResolveTool(ctx.Connection.BinPath, "mysqlbinlog", "mariadb-binlog");
        var fileName = $"{Paths.SafeFileName(ctx.DatabaseName)}_{DateTime.Now:yyyyMMdd_HHmmss}_log.binlog";
        var staged = Path.Combine(ctx.WorkFolder, fileName);
        var fetched = Path.Combine(ctx.WorkFolder, "binlog-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(fetched);
        try
        {
            await using var container = new FileStream(staged, FileMode.Create, FileAccess.Write, FileShare.None, 65536);
            container.Write("MIRITO-BINLOG 1\n"u8);
            for (var i = from; i < to; i++)
            {
                var name = all[i];
                var arguments = new List<string> { "--read-from-remote-server", "--raw", "--result-file=" + fetched + Path.DirectorySeparatorChar, name };
                using var access = ClientAccess.Open(ctx.Connection, ctx.Password, tunnel, arguments);
                ctx.Log(LogLevel.Info, $"{Path.GetFileName(tool)} {name}");
                var result = await ProcessRunner.RunAsync(tool, access.Arguments, access.Environment, ct: ct).ConfigureAwait(false);
                var local = Path.Combine(fetched, name);
                if (!result.Success || !File.Exists(local))
                    throw new InvalidOperationException($"{Path.GetFileName(tool)} could not copy {name} (exit code {result.ExitCode}): {LastLines(result.StdErr)}");
                // Each log with the position replay starts at: the checkpoint in the first, the
                // start of every later one.
                var length = new FileInfo(local).Length;
                container.Write(Encoding.UTF8.GetBytes($"{name}\t{(i == from ? firstPosition : 4)}\t{length}\n"));
                await using (var log = File.OpenRead(local))
                    await log.CopyToAsync(container, ct).ConfigureAwait(false);
            }
        }
        catch
        {
            TryDelete(staged);
            throw;
        }
        finally
        {
            try { Directory.Delete(fetched, true); } catch (IOException) { }
        }

        return new BackupOutput
        {
            Kind = BackupKind.TransactionLog,
            StagedFile = staged,
            SuggestedEntryName = fileName,
            UncompressedBytes = new FileInfo(staged).Length,
            BackupStartUtc = started,
            BackupFinishUtc = DateTime.UtcNow,
            FirstLsn = ctx.ChainCheckpoint,
            LastLsn = current + ":4",
            CheckpointLsn = current + ":4",
        };
    }

    /// <summary>"mariadb-bin.000003:1234" → the log's name and the position in it.</summary>
    private static bool TryPosition(string? checkpoint, out string file, out long position)
    {
        var colon = checkpoint?.LastIndexOf(':') ?? -1;
        file = colon > 0 ? checkpoint![..colon] : "";
        position = 0;
        return colon > 0 && long.TryParse(checkpoint![(colon + 1)..], out position);
    }

    // --- Restore -----------------------------------------------------------

    /// <summary>
    /// Plays the newest dump of the chain into the target with the mysql client, then the binary
    /// logs after it. A new database must not exist yet; restoring over the original drops it
    /// first, so it comes back as it was.
    /// </summary>
    public async Task RestoreAsync(RestoreContext ctx, CancellationToken ct)
    {
        var step = ctx.Steps.LastOrDefault(s => s.Kind != BackupKind.TransactionLog)
            ?? throw new InvalidOperationException("No dump was supplied to restore: binary logs are replayed on top of one.");
        var logs = ctx.Steps.SkipWhile(s => s != step).Skip(1).ToList();
        // The logs name the database they were written in, so they replay only into that one.
        if (logs.Count > 0 && ctx.Mode != RestoreMode.OverOriginal)
            throw new InvalidOperationException(
                "Binary logs can only be replayed into the original database, not into a new name. Restore over the original, " +
                "or restore the dump alone (an earlier point) as a new database.");
        var target = ctx.Mode == RestoreMode.OverOriginal ? ctx.SourceDatabaseName : ctx.TargetDatabaseName;
        if (string.IsNullOrWhiteSpace(target))
            throw new InvalidOperationException("No target database name was supplied.");
        var client = ResolveTool(ctx.Connection.BinPath, "mysql", "mariadb");

        using var tunnel = SshTunnel.OpenIfConfigured(ctx.Connection, ctx.Connection.SshPassword, ctx.Log);
        await using (var connection = new MySqlConnection(BuildConnectionString(ctx.Connection, ctx.Password, tunnel.Host, tunnel.Port, null)))
        {
            await connection.OpenAsync(ct).ConfigureAwait(false);
            var exists = await ExistsAsync(connection, target, ct).ConfigureAwait(false);
            if (exists && ctx.Mode != RestoreMode.OverOriginal)
                throw new InvalidOperationException(
                    $"A database named {target} already exists. Choose another name, or restore over it deliberately.");
            if (exists)
            {
                ctx.Log(LogLevel.Warning, $"Dropping {target} so it is restored exactly as it was backed up.");
                await ExecAsync(connection, $"DROP DATABASE {Quote(target)}", ct).ConfigureAwait(false);
            }
            await ExecAsync(connection, $"CREATE DATABASE {Quote(target)}", ct).ConfigureAwait(false);
        }

        var arguments = new List<string> { "--default-character-set=utf8mb4", "--database=" + target };
        using var access = ClientAccess.Open(ctx.Connection, ctx.Password, tunnel, arguments);
        ctx.Log(LogLevel.Info, $"{Path.GetFileName(client)} {target} < {Path.GetFileName(step.LocalFile)}");
        await using var input = new FileStream(step.LocalFile, FileMode.Open, FileAccess.Read, FileShare.Read, 65536, FileOptions.SequentialScan);
        var result = await ProcessRunner.RunFromStreamAsync(client, access.Arguments, input, access.Environment,
            line => ctx.Log(LogLevel.Trace, line), null, ct).ConfigureAwait(false);
        if (!result.Success)
            throw new InvalidOperationException(
                $"{Path.GetFileName(client)} could not restore {target} (exit code {result.ExitCode}): {LastLines(result.StdErr)}");

        foreach (var log in logs)
            await ReplayLogsAsync(ctx, log, client, tunnel, ct).ConfigureAwait(false);
        ctx.Log(LogLevel.Success, $"{target} is restored.");
    }

    /// <summary>
    /// Replays one log backup: each binary log in it is turned back into statements for this
    /// database alone (up to the point in time, when one is asked), and those are played in.
    /// </summary>
    private static async Task ReplayLogsAsync(RestoreContext ctx, RestoreStep step, string client, SshTunnel tunnel, CancellationToken ct)
    {
        var tool = ResolveTool(ctx.Connection.BinPath, "mysqlbinlog", "mariadb-binlog");
        var folder = Path.Combine(Path.GetDirectoryName(step.LocalFile)!, "binlog-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        try
        {
            var logs = new List<(string File, long Start)>();
            await using (var container = File.OpenRead(step.LocalFile))
            {
                if (ReadLine(container) != "MIRITO-BINLOG 1")
                    throw new InvalidDataException(Path.GetFileName(step.LocalFile) + " is not a MiriTo binary log backup.");
                while (ReadLine(container) is { Length: > 0 } header)
                {
                    var parts = header.Split('\t');
                    var local = Path.Combine(folder, Path.GetFileName(parts[0]));
                    await using (var output = File.Create(local))
                        await CopyBytesAsync(container, output, long.Parse(parts[2]), ct).ConfigureAwait(false);
                    logs.Add((local, long.Parse(parts[1])));
                }
            }

            foreach (var (file, start) in logs)
            {
                var arguments = new List<string> { "--database=" + ctx.SourceDatabaseName, "--start-position=" + start };
                // The tool reads the stop time in this machine's local time.
                if (ctx.StopAtUtc is { } stop)
                    arguments.Add("--stop-datetime=" + stop.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss"));
                arguments.Add(file);
                var statements = file + ".sql";
                ProcessResult decoded;
                await using (var output = File.Create(statements))
                    decoded = await ProcessRunner.RunToStreamAsync(tool, arguments, output, null, null, null, ct).ConfigureAwait(false);
                if (!decoded.Success)
                    throw new InvalidOperationException($"{Path.GetFileName(tool)} could not read {Path.GetFileName(file)}: {LastLines(decoded.StdErr)}");

                using var access = ClientAccess.Open(ctx.Connection, ctx.Password, tunnel, ["--default-character-set=utf8mb4"]);
                ctx.Log(LogLevel.Info, $"Replaying {Path.GetFileName(file)} from position {start}");
                await using var input = File.OpenRead(statements);
                var result = await ProcessRunner.RunFromStreamAsync(client, access.Arguments, input, access.Environment,
                    line => ctx.Log(LogLevel.Trace, line), null, ct).ConfigureAwait(false);
                if (!result.Success)
                    throw new InvalidOperationException(
                        $"{Path.GetFileName(client)} could not replay {Path.GetFileName(file)} (exit code {result.ExitCode}): {LastLines(result.StdErr)}");
            }
        }
        finally
        {
            try { Directory.Delete(folder, true); } catch (IOException) { }
        }
    }

    private static string? ReadLine(Stream stream)
    {
        var bytes = new List<byte>();
        int b;
        while ((b = stream.ReadByte()) >= 0 && b != '\n') bytes.Add((byte)b);
        return b < 0 && bytes.Count == 0 ? null : Encoding.UTF8.GetString(bytes.ToArray());
    }

    private static async Task CopyBytesAsync(Stream from, Stream to, long count, CancellationToken ct)
    {
        var buffer = new byte[65536];
        while (count > 0)
        {
            var read = await from.ReadAsync(buffer.AsMemory(0, (int)Math.Min(buffer.Length, count)), ct).ConfigureAwait(false);
            if (read == 0) throw new InvalidDataException("The binary log backup ends early.");
            await to.WriteAsync(buffer.AsMemory(0, read), ct).ConfigureAwait(false);
            count -= read;
        }
    }

    // --- Verification and housekeeping -------------------------------------

    /// <summary>
    /// A dump the tool finished begins with its "-- MySQL dump" / "-- MariaDB dump" header and ends
    /// with "-- Dump completed"; a dump cut short lacks the end.
    /// </summary>
    public async Task<(VerificationResult, string)> VerifyBackupFileAsync(
        ConnectionDto connection, string password, string localFile, Action<LogLevel, string> log, CancellationToken ct)
    {
        await using var stream = new FileStream(localFile, FileMode.Open, FileAccess.Read, FileShare.Read);
        var head = await ReadTextAsync(stream, 0, ct).ConfigureAwait(false);
        if (head.StartsWith("MIRITO-BINLOG 1\n", StringComparison.Ordinal))
            return VerifyLogs(stream, log);
        if (!head.Contains("-- MySQL dump", StringComparison.Ordinal) && !head.Contains("-- MariaDB dump", StringComparison.Ordinal))
            return (VerificationResult.Failed, "The file does not begin like a mysqldump or mariadb-dump file, so it is not a usable backup.");
        var tail = await ReadTextAsync(stream, Math.Max(0, stream.Length - 4096), ct).ConfigureAwait(false);
        if (!tail.Contains("-- Dump completed", StringComparison.Ordinal))
            return (VerificationResult.Failed, "The dump does not end with the tool's \"Dump completed\" line, so it was cut short.");
        log(LogLevel.Trace, "Dump header and completion line found.");
        return (VerificationResult.Passed, "The dump is complete: its header and its \"Dump completed\" line are both there.");
    }

    /// <summary>A log backup holds each binary log whole: the lengths add up and every one begins with the log's magic bytes.</summary>
    private static (VerificationResult, string) VerifyLogs(Stream stream, Action<LogLevel, string> log)
    {
        stream.Position = 0;
        ReadLine(stream);
        var count = 0;
        while (ReadLine(stream) is { Length: > 0 } header)
        {
            var parts = header.Split('\t');
            if (parts.Length != 3 || !long.TryParse(parts[2], out var length) || stream.Position + length > stream.Length)
                return (VerificationResult.Failed, "The binary log backup is cut short.");
            var magic = new byte[4];
            stream.ReadExactly(magic);
            if (magic[0] != 0xFE || magic[1] != 'b' || magic[2] != 'i' || magic[3] != 'n')
                return (VerificationResult.Failed, parts[0] + " in the backup is not a binary log.");
            stream.Position += length - 4;
            count++;
        }
        log(LogLevel.Trace, $"{count} binary log(s) found whole.");
        return (VerificationResult.Passed, $"Every binary log in the backup is whole ({count}).");
    }

    public async Task DropDatabaseAsync(ConnectionDto connection, string password, string databaseName, CancellationToken ct)
    {
        using var tunnel = SshTunnel.OpenIfConfigured(connection, connection.SshPassword, (_, _) => { });
        await using var sql = new MySqlConnection(BuildConnectionString(connection, password, tunnel.Host, tunnel.Port, null));
        await sql.OpenAsync(ct).ConfigureAwait(false);
        await ExecAsync(sql, $"DROP DATABASE IF EXISTS {Quote(databaseName)}", ct).ConfigureAwait(false);
    }

    // --- Plumbing ----------------------------------------------------------

    /// <summary>A backtick is doubled, so "a`b" becomes "`a``b`".</summary>
    public static string Quote(string identifier) => "`" + identifier.Replace("`", "``") + "`";

    private static async Task<bool> ExistsAsync(MySqlConnection connection, string database, CancellationToken ct)
    {
        await using var cmd = new MySqlCommand("SELECT COUNT(*) FROM information_schema.schemata WHERE schema_name = @name", connection);
        cmd.Parameters.AddWithValue("@name", database);
        return Convert.ToInt64(await cmd.ExecuteScalarAsync(ct).ConfigureAwait(false)) > 0;
    }

    private static async Task<object?> ScalarAsync(MySqlConnection connection, string sql, CancellationToken ct)
    {
        await using var cmd = new MySqlCommand(sql, connection);
        return await cmd.ExecuteScalarAsync(ct).ConfigureAwait(false);
    }

    private static async Task ExecAsync(MySqlConnection connection, string sql, CancellationToken ct)
    {
        await using var cmd = new MySqlCommand(sql, connection) { CommandTimeout = 0 };
        await cmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
    }

    /// <summary>
    /// The first of the tool's names that the job's tools folder holds, else the first found on
    /// PATH or in a discovered install: MySQL ships only the mysql names, newer MariaDB only the
    /// mariadb ones.
    /// </summary>
    private static string ResolveTool(string? binFolder, params string[] names)
    {
        if (!string.IsNullOrWhiteSpace(binFolder))
            foreach (var name in names)
            {
                var inFolder = Path.Combine(binFolder, OperatingSystem.IsWindows() ? name + ".exe" : name);
                if (File.Exists(inFolder)) return ToolDiscovery.ResolveTool(DbEngine.MySql, binFolder, name);
            }
        FileNotFoundException? first = null;
        foreach (var name in names)
        {
            try { return ToolDiscovery.ResolveTool(DbEngine.MySql, binFolder, name); }
            catch (FileNotFoundException ex) { first ??= ex; }
        }
        throw first!;
    }

    private static async Task<string> ReadTextAsync(Stream stream, long offset, CancellationToken ct)
    {
        stream.Position = offset;
        var buffer = new byte[4096];
        var read = await stream.ReadAtLeastAsync(buffer, buffer.Length, false, ct).ConfigureAwait(false);
        return Encoding.UTF8.GetString(buffer, 0, read);
    }

    internal static string LastLines(string text)
    {
        var lines = text.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        return lines.Length == 0 ? "it gave no reason." : string.Join(" ", lines.TakeLast(5));
    }

    private static void TryDelete(string path)
    {
        try { File.Delete(path); } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    /// <summary>
    /// How the tools reach the server and sign in: host, port and user as arguments, the password
    /// in MYSQL_PWD ("env") or in an option file only this process can read ("file"), deleted
    /// when disposed.
    /// </summary>
    private sealed class ClientAccess : IDisposable
    {
        public List<string> Arguments { get; } = new();
        public Dictionary<string, string> Environment { get; } = new();
        private string? _optionFile;

        public static ClientAccess Open(ConnectionDto c, string? password, SshTunnel tunnel, IEnumerable<string> arguments)
        {
            var access = new ClientAccess();
            if (string.Equals(c.PasswordMode, "file", StringComparison.OrdinalIgnoreCase))
            {
                access._optionFile = Path.Combine(Path.GetTempPath(), "mirito-" + Guid.NewGuid().ToString("N") + ".cnf");
                using (var stream = new FileStream(access._optionFile, FileMode.CreateNew, FileAccess.Write))
                {
                    if (!OperatingSystem.IsWindows())
                        File.SetUnixFileMode(access._optionFile, UnixFileMode.UserRead | UnixFileMode.UserWrite);
                    using var writer = new StreamWriter(stream, new UTF8Encoding(false));
                    writer.Write("[client]\npassword=\"" + (password ?? "").Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"\n");
                }
                // The option file must come first, before any other argument.
                access.Arguments.Add("--defaults-extra-file=" + access._optionFile);
            }
            else
            {
                access.Environment["MYSQL_PWD"] = password ?? "";
            }
            access.Arguments.Add("--protocol=TCP");
            access.Arguments.Add("--host=" + tunnel.Host);
            access.Arguments.Add("--port=" + tunnel.Port);
            access.Arguments.Add("--user=" + c.User);
            access.Arguments.AddRange(arguments);
            return access;
        }

        public void Dispose()
        {
            if (_optionFile is not null) TryDelete(_optionFile);
        }
    }
}
