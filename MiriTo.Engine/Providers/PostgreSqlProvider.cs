using System.Text;
using MiriTo.Contracts;
using MiriTo.Core.Util;
using Npgsql;

namespace MiriTo.Engine.Providers;

/// <summary>
/// PostgreSQL, and managed PostgreSQL endpoints such as Amazon RDS, through PostgreSQL's own tools:
/// <c>pg_dump -Fc</c> writes the database in the custom format into the archive as
/// <c>&lt;name&gt;.dump</c>, and <c>createdb</c> plus <c>pg_restore --no-owner</c> bring it back.
/// Connections for testing, listing and dropping go through Npgsql; every one of them, tools
/// included, goes through the SSH tunnel when the connection has one.
/// </summary>
public sealed class PostgreSqlProvider(DbEngine engine = DbEngine.PostgreSql) : IBackupProvider
{
    public DbEngine Engine => engine;

    /// <summary>A dump is always a whole database; a differential or log request is taken as a full.</summary>
    public bool Supports(BackupKind kind) => kind == BackupKind.Full;

    // --- Connections -------------------------------------------------------

    public static string BuildConnectionString(ConnectionDto c, string? password, string host, int port, string? database)
    {
        var builder = new NpgsqlConnectionStringBuilder
        {
            Host = host,
            Port = port,
            Username = c.User,
            Password = password ?? "",
            Database = !string.IsNullOrWhiteSpace(database) ? database : MaintenanceDatabase(c),
            Timeout = Math.Max(5, c.TimeoutSeconds),
            SslMode = Enum.TryParse<SslMode>(c.SslMode, true, out var mode) ? mode : SslMode.Prefer,
            ApplicationName = "MiriTo Backup",
            // A pooled connection would keep a database busy that is about to be dropped or replaced.
            Pooling = false,
        };
        return builder.ConnectionString;
    }

    /// <summary>The database connected to when no particular one is meant.</summary>
    private static string MaintenanceDatabase(ConnectionDto c) =>
        string.IsNullOrWhiteSpace(c.DefaultDatabase) ? "postgres" : c.DefaultDatabase;

    public async Task<TestConnectionResultDto> TestConnectionAsync(ConnectionDto c, string password, CancellationToken ct)
    {
        using var tunnel = SshTunnel.OpenIfConfigured(c, c.SshPassword, (_, _) => { });
        await using var connection = new NpgsqlConnection(BuildConnectionString(c, password, tunnel.Host, tunnel.Port, null));
        await connection.OpenAsync(ct).ConfigureAwait(false);

        var result = new TestConnectionResultDto();
        await using (var cmd = new NpgsqlCommand("SELECT version(), current_user", connection))
        await using (var reader = await cmd.ExecuteReaderAsync(ct).ConfigureAwait(false))
        {
            await reader.ReadAsync(ct).ConfigureAwait(false);
            // "PostgreSQL 15.4 (Debian 15.4-1) on x86_64-pc-linux-gnu, compiled by …" keeps its
            // part before the first comma.
            result.ServerVersion = reader.GetString(0).Split(',')[0].Trim();
            result.Identity = reader.GetString(1);
        }

        // Templates cannot be connected to and are not data; a database the account may not
        // connect to is listed but cannot be dumped. One dropped while this runs has no size.
        const string sql =
            """
            SELECT datname,
                   has_database_privilege(datname, 'CONNECT') AS can_connect,
                   CASE WHEN has_database_privilege(datname, 'CONNECT') THEN COALESCE(pg_database_size(datname), 0) ELSE 0 END
            FROM pg_database
            WHERE datallowconn AND NOT datistemplate
            ORDER BY datname
            """;
        await using (var cmd = new NpgsqlCommand(sql, connection) { CommandTimeout = 60 })
        await using (var reader = await cmd.ExecuteReaderAsync(ct).ConfigureAwait(false))
        {
            while (await reader.ReadAsync(ct).ConfigureAwait(false))
            {
                var name = reader.GetString(0);
                var canConnect = reader.GetBoolean(1);
                var size = reader.GetInt64(2);
                result.Databases.Add(new DatabaseInfoDto
                {
                    Name = name,
                    SizeBytes = size,
                    SizeLabel = canConnect ? ByteSize.Format(size) : "size unknown",
                    IsSystem = name == "postgres",
                    CanBackUp = canConnect,
                    BackupBlockedReason = canConnect ? "" :
                        $"The account {result.Identity} may not connect to {name}. Grant it CONNECT on the database and SELECT on its tables.",
                    SupportsDifferential = false,
                    SupportsLog = false,
                });
            }
        }

        result.Success = true;
        result.BackupableCount = result.Databases.Count(d => d.CanBackUp);
        var denied = result.Databases.Count - result.BackupableCount;
        result.Message = denied == 0
            ? $"Connected — {result.ServerVersion} · {result.Databases.Count} databases found"
            : $"Connected as {result.Identity} — {result.ServerVersion} · {result.Databases.Count} " +
              $"databases found, but {denied} cannot be backed up by this account";
        return result;
    }

    // --- Backup ------------------------------------------------------------

    public async Task<BackupOutput> BackupAsync(BackupContext ctx, CancellationToken ct)
    {
        var output = new BackupOutput { Kind = BackupKind.Full };
        if (ctx.Kind != BackupKind.Full)
        {
            var note = $"PostgreSQL dumps are always whole databases — taking a full backup of {ctx.DatabaseName} instead.";
            ctx.Log(LogLevel.Warning, note);
            output.Warnings.Add(note);
        }

        var dump = ToolDiscovery.ResolveTool(Engine, ctx.Connection.BinPath, "pg_dump");
        using var tunnel = SshTunnel.OpenIfConfigured(ctx.Connection, ctx.Connection.SshPassword, ctx.Log);
        var fileName = $"{Paths.SafeFileName(ctx.DatabaseName)}_{DateTime.Now:yyyyMMdd_HHmmss}_full.dump";
        var staged = Path.Combine(ctx.WorkFolder, fileName);

        using var access = ToolAccess.Open(ctx.Connection, ctx.Password, tunnel, ["--format=custom", "--dbname=" + ctx.DatabaseName]);
        ctx.Log(LogLevel.Info, $"pg_dump -Fc {ctx.DatabaseName} → {fileName}");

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
                $"pg_dump failed for {ctx.DatabaseName} (exit code {result.ExitCode}): {MySqlProvider.LastLines(result.StdErr)}");
        }

        output.StagedFile = staged;
        output.SuggestedEntryName = fileName;
        output.UncompressedBytes = new FileInfo(staged).Length;
        return output;
    }

    // --- Restore -----------------------------------------------------------

    /// <summary>
    /// Restores the dump of the last step: into a database createdb makes for it, or over the
    /// original with <c>--clean</c>, which drops each object before recreating it. Objects are
    /// owned by the account restoring them (<c>--no-owner</c>), since the original owners may not
    /// exist on this server.
    /// </summary>
    public async Task RestoreAsync(RestoreContext ctx, CancellationToken ct)
    {
        var step = ctx.Steps.LastOrDefault()
            ?? throw new InvalidOperationException("No backup file was supplied to restore.");
        var overwrite = ctx.Mode == RestoreMode.OverOriginal;
        var target = overwrite ? ctx.SourceDatabaseName : ctx.TargetDatabaseName;
        if (string.IsNullOrWhiteSpace(target))
            throw new InvalidOperationException("No target database name was supplied.");
        var restore = ToolDiscovery.ResolveTool(Engine, ctx.Connection.BinPath, "pg_restore");

        using var tunnel = SshTunnel.OpenIfConfigured(ctx.Connection, ctx.Connection.SshPassword, ctx.Log);
        bool exists;
        await using (var connection = new NpgsqlConnection(BuildConnectionString(ctx.Connection, ctx.Password, tunnel.Host, tunnel.Port, null)))
        {
            await connection.OpenAsync(ct).ConfigureAwait(false);
            await using var cmd = new NpgsqlCommand("SELECT 1 FROM pg_database WHERE datname = @name", connection);
            cmd.Parameters.AddWithValue("name", target);
            exists = await cmd.ExecuteScalarAsync(ct).ConfigureAwait(false) is not null;
        }
        if (exists && !overwrite)
            throw new InvalidOperationException(
                $"A database named {target} already exists. Choose another name, or restore over it deliberately.");

        if (!exists)
        {
            var createdb = ToolDiscovery.ResolveTool(Engine, ctx.Connection.BinPath, "createdb");
            using var create = ToolAccess.Open(ctx.Connection, ctx.Password, tunnel,
                ["--maintenance-db=" + MaintenanceDatabase(ctx.Connection), target]);
            ctx.Log(LogLevel.Info, "createdb " + target);
            var made = await ProcessRunner.RunAsync(createdb, create.Arguments, create.Environment, ct: ct).ConfigureAwait(false);
            if (!made.Success)
                throw new InvalidOperationException($"createdb could not create {target}: {MySqlProvider.LastLines(made.StdErr)}");
        }
        else
        {
            ctx.Log(LogLevel.Warning, $"Restoring over {target}: each object in the backup replaces the one there.");
        }

        var arguments = new List<string> { "--no-owner", "--dbname=" + target };
        if (overwrite && exists) arguments.AddRange(["--clean", "--if-exists"]);
        arguments.Add(step.LocalFile);
        using var access = ToolAccess.Open(ctx.Connection, ctx.Password, tunnel, arguments);
        ctx.Log(LogLevel.Info, $"pg_restore --no-owner --dbname={target} {Path.GetFileName(step.LocalFile)}");
        var result = await ProcessRunner.RunAsync(restore, access.Arguments, access.Environment,
            onStdErr: line => ctx.Log(LogLevel.Trace, line), ct: ct).ConfigureAwait(false);
        if (!result.Success)
            throw new InvalidOperationException(
                $"pg_restore could not restore {target} (exit code {result.ExitCode}): {MySqlProvider.LastLines(result.StdErr)}");
        ctx.Log(LogLevel.Success, $"{target} is restored.");
    }

    // --- Verification and housekeeping -------------------------------------

    /// <summary>
    /// <c>pg_restore --list</c> reads the dump's table of contents, which a custom-format file
    /// that is damaged or not a dump at all does not have.
    /// </summary>
    public async Task<(VerificationResult, string)> VerifyBackupFileAsync(
        ConnectionDto connection, string password, string localFile, Action<LogLevel, string> log, CancellationToken ct)
    {
        var restore = ToolDiscovery.ResolveTool(Engine, connection.BinPath, "pg_restore");
        var result = await ProcessRunner.RunAsync(restore, ["--list", localFile], ct: ct).ConfigureAwait(false);
        if (!result.Success)
            return (VerificationResult.Failed, "pg_restore cannot read the dump: " + MySqlProvider.LastLines(result.StdErr));
        var entries = result.StdOut.Split('\n').Count(l => l.Length > 0 && !l.StartsWith(';'));
        log(LogLevel.Trace, $"pg_restore --list read {entries} entries.");
        return (VerificationResult.Passed, $"The dump's table of contents reads whole ({entries} entries).");
    }

    public async Task DropDatabaseAsync(ConnectionDto connection, string password, string databaseName, CancellationToken ct)
    {
        using var tunnel = SshTunnel.OpenIfConfigured(connection, connection.SshPassword, (_, _) => { });
        await using var sql = new NpgsqlConnection(BuildConnectionString(connection, password, tunnel.Host, tunnel.Port, null));
        await sql.OpenAsync(ct).ConfigureAwait(false);
        // FORCE (PostgreSQL 13 and later) ends other sessions, which would otherwise refuse the drop.
        var force = sql.PostgreSqlVersion.Major >= 13 ? " WITH (FORCE)" : "";
        await using var cmd = new NpgsqlCommand($"DROP DATABASE IF EXISTS {Quote(databaseName)}{force}", sql) { CommandTimeout = 0 };
        await cmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
    }

    // --- Plumbing ----------------------------------------------------------

    /// <summary>A double quote is doubled, so a"b becomes "a""b".</summary>
    public static string Quote(string identifier) => "\"" + identifier.Replace("\"", "\"\"") + "\"";

    private static void TryDelete(string path)
    {
        try { File.Delete(path); } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    /// <summary>
    /// How the tools reach the server and sign in: host, port and user as arguments, never a
    /// prompt, the password in PGPASSWORD ("env") or in a password file only this process can
    /// read ("file"), deleted when disposed.
    /// </summary>
    private sealed class ToolAccess : IDisposable
    {
        public List<string> Arguments { get; } = new();
        public Dictionary<string, string> Environment { get; } = new();
        private string? _passFile;

        public static ToolAccess Open(ConnectionDto c, string? password, SshTunnel tunnel, IEnumerable<string> arguments)
        {
            var access = new ToolAccess();
            if (string.Equals(c.PasswordMode, "file", StringComparison.OrdinalIgnoreCase))
            {
                access._passFile = Path.Combine(Path.GetTempPath(), "mirito-" + Guid.NewGuid().ToString("N") + ".pgpass");
                using (var stream = new FileStream(access._passFile, FileMode.CreateNew, FileAccess.Write))
                {
                    // libpq ignores a password file that others can read.
                    if (!OperatingSystem.IsWindows())
                        File.SetUnixFileMode(access._passFile, UnixFileMode.UserRead | UnixFileMode.UserWrite);
                    using var writer = new StreamWriter(stream, new UTF8Encoding(false));
                    writer.Write($"*:*:*:{Escape(c.User)}:{Escape(password ?? "")}\n");
                }
                access.Environment["PGPASSFILE"] = access._passFile;
            }
            else
            {
                access.Environment["PGPASSWORD"] = password ?? "";
            }
            access.Environment["PGSSLMODE"] = Enum.TryParse<SslMode>(c.SslMode, true, out var mode)
                ? mode.ToString().ToLowerInvariant() switch { "verifyca" => "verify-ca", "verifyfull" => "verify-full", var m => m }
                : "prefer";
            access.Environment["PGCONNECT_TIMEOUT"] = Math.Max(5, c.TimeoutSeconds).ToString();
            access.Arguments.Add("--host=" + tunnel.Host);
            access.Arguments.Add("--port=" + tunnel.Port);
            access.Arguments.Add("--username=" + c.User);
            access.Arguments.Add("--no-password");
            access.Arguments.AddRange(arguments);
            return access;
        }

        private static string Escape(string value) => value.Replace("\\", "\\\\").Replace(":", "\\:");

        public void Dispose()
        {
            if (_passFile is not null) TryDelete(_passFile);
        }
    }
}
