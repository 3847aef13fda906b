using System.Text;
using MiriTo.Contracts;
using MiriTo.Core.Util;
using MySqlConnector;

namespace MiriTo.Engine.Providers;

/// <summary>
/// MySQL and MariaDB, through their own command-line tools: mysqldump (mariadb-dump) writes the
/// database as SQL into the archive as <c>&lt;name&gt;.sql</c>, and the mysql (mariadb) client plays
/// it back. Connections for testing, listing and dropping go through MySqlConnector; every one of
/// them, tools included, goes through the SSH tunnel when the connection has one.
/// </summary>
public sealed class MySqlProvider : IBackupProvider
{
    public DbEngine Engine => DbEngine.MySql;

    /// <summary>
    /// A dump is always a whole database; a differential or log request is taken as a full.
    /// </summary>
    public bool Supports(BackupKind kind) => kind == BackupKind.Full;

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
        await using (var cmd = new MySqlCommand("SELECT VERSION(), CURRENT_USER(), @@log_bin", connection))
        await using (var reader = await cmd.ExecuteReaderAsync(ct).ConfigureAwait(false))
        {
            await reader.ReadAsync(ct).ConfigureAwait(false);
            var version = reader.GetString(0);
            result.ServerVersion = (version.Contains("MariaDB", StringComparison.OrdinalIgnoreCase) ? "MariaDB " : "MySQL ") + version;
            result.Identity = reader.IsDBNull(1) ? c.User : reader.GetString(1);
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
                    SupportsLog = false,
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
        if (ctx.Kind != BackupKind.Full)
        {
            var note = $"MySQL and MariaDB dumps are always whole databases — taking a full backup of {ctx.DatabaseName} instead.";
            ctx.Log(LogLevel.Warning, note);
            output.Warnings.Add(note);
        }

        var dump = ResolveTool(ctx.Connection.BinPath, "mysqldump", "mariadb-dump");
        using var tunnel = SshTunnel.OpenIfConfigured(ctx.Connection, ctx.Connection.SshPassword, ctx.Log);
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
        using var access = ClientAccess.Open(ctx.Connection, ctx.Password, tunnel, arguments);
        ctx.Log(LogLevel.Info, $"{Path.GetFileName(dump)} {ctx.DatabaseName} → {fileName}");

        output.BackupStartUtc = DateTime.UtcNow;
        ProcessResult result;
        await using (var file = new FileStream(staged, FileMode.Create, FileAccess.Write, FileShare.None, 65536))
        {
            result = await ProcessRunner.RunToStreamAsync(dump, access.Arguments, file, access.Environment,
                line => ctx.Log(LogLevel.Trace, line), ctx.Progress, ct).ConfigureAwait(false);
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
        return output;
    }

    // --- Restore -----------------------------------------------------------

    /// <summary>
    /// Plays the dump of the last step into the target with the mysql client. A new database must
    /// not exist yet; restoring over the original drops it first, so it comes back as it was.
    /// </summary>
    public async Task RestoreAsync(RestoreContext ctx, CancellationToken ct)
    {
        var step = ctx.Steps.LastOrDefault()
            ?? throw new InvalidOperationException("No backup file was supplied to restore.");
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
        ctx.Log(LogLevel.Success, $"{target} is restored.");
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
        if (!head.Contains("-- MySQL dump", StringComparison.Ordinal) && !head.Contains("-- MariaDB dump", StringComparison.Ordinal))
            return (VerificationResult.Failed, "The file does not begin like a mysqldump or mariadb-dump file, so it is not a usable backup.");
        var tail = await ReadTextAsync(stream, Math.Max(0, stream.Length - 4096), ct).ConfigureAwait(false);
        if (!tail.Contains("-- Dump completed", StringComparison.Ordinal))
            return (VerificationResult.Failed, "The dump does not end with the tool's \"Dump completed\" line, so it was cut short.");
        log(LogLevel.Trace, "Dump header and completion line found.");
        return (VerificationResult.Passed, "The dump is complete: its header and its \"Dump completed\" line are both there.");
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
                if (File.Exists(inFolder)) return inFolder;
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
