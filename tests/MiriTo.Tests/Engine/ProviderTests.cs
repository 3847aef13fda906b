/*
 * Runs each engine's provider, as ProviderFactory.Create returns it, against live servers whose
 * URLs come from environment variables. Server turns such a URL into a ConnectionDto, a password
 * and a folder. CreateSourceAsync makes a database with three known rows, which the tests back up,
 * verify, restore and drop, checking rows with DatabaseSql queries. SshTunnelTests swaps the
 * shared KnownHosts.Current for an in-memory store and puts the earlier one back on Dispose.
 */
using FirebirdSql.Data.FirebirdClient;
using MiriTo.Contracts;
using MiriTo.Engine.Providers;

namespace MiriTo.Tests.Engine;

/// <summary>
/// The MariaDB, PostgreSQL and Firebird providers against the servers tests/run.sh installs and
/// starts (named in MIRITO_TEST_MARIADB, MIRITO_TEST_POSTGRES, MIRITO_TEST_FIREBIRD), through
/// ProviderFactory.Create as the engine uses them.
/// </summary>
public sealed class ProviderTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so every test gets its own temp folder for staged
    /// backups and the tools folder; Dispose removes it with all its contents.
    /// </summary>
    private readonly string _work = Directory.CreateTempSubdirectory("mirito-providers-").FullName;
    /// <summary>
    /// The first eight hex digits of a GUID in "N" form, which has no hyphens. Name appends them,
    /// so each test's databases, e.g. mirito_src_3f9a0c1e, differ from those of other tests.
    /// </summary>
    private readonly string _tag = Guid.NewGuid().ToString("N")[..8];

    public void Dispose() => Directory.Delete(_work, true);

    /// <summary>The engine's server: its connection, password, and where a Firebird database file may go.</summary>
    internal static (ConnectionDto Connection, string Password, string Folder) Server(DbEngine engine)
    {
        var variable = engine switch
        {
            DbEngine.MySql => "MIRITO_TEST_MARIADB",
            DbEngine.PostgreSql => "MIRITO_TEST_POSTGRES",
            _ => "MIRITO_TEST_FIREBIRD",
        };
        var value = Environment.GetEnvironmentVariable(variable);
        if (string.IsNullOrEmpty(value))
            Assert.Fail($"{variable} is not set: run tests/run.sh, which starts the database servers and sets it.");
        var uri = new Uri(value);
        // UserInfo holds the still-escaped "user:password". It is unescaped and split at the first
        // colon only, so "mirito:a%3Ab" gives ["mirito", "a:b"]. The URL must carry a password, or
        // login[1] is out of range.
        var login = Uri.UnescapeDataString(uri.UserInfo).Split(':', 2);
        var connection = new ConnectionDto { Engine = engine, Server = uri.Host, Port = uri.Port, Auth = AuthMode.ServerLogin, User = login[0] };
        // The URL's path is used only for Firebird's database files; Name ignores it for the other
        // engines.
        return (connection, login[1], uri.AbsolutePath);
    }

    /// <summary>A database named for this test, holding a table of three rows.</summary>
    private async Task<string> CreateSourceAsync(DbEngine engine, ConnectionDto connection, string password, string folder)
    {
        var name = Name(engine, folder, "src");
        // The new database does not exist yet. On PostgreSQL, CREATE DATABASE runs on a connection
        // to the postgres database, and on MariaDB with an empty database name. Firebird creates
        // its file through FbConnection.CreateDatabaseAsync.
        if (engine == DbEngine.Firebird)
            await FbConnection.CreateDatabaseAsync(FirebirdProvider.BuildConnectionString(connection, password, connection.Server, connection.Port, name));
        else
            await DatabaseSql.ExecuteScriptAsync(connection, password, engine == DbEngine.PostgreSql ? "postgres" : "", $"CREATE DATABASE {name}", Log, default);
        await DatabaseSql.ExecuteScriptAsync(connection, password, name,
            "CREATE TABLE items (id INT NOT NULL PRIMARY KEY, label VARCHAR(20));\n" +
            "INSERT INTO items VALUES (1, 'one');\nINSERT INTO items VALUES (2, 'two');\nINSERT INTO items VALUES (3, 'three');\n",
            Log, default);
        return name;
    }

    /// <summary>
    /// For Firebird the name is a file path: folder /db and role src give
    /// /db/mirito_src_3f9a0c1e.fdb. For the server engines it is just mirito_src_3f9a0c1e.
    /// </summary>
    private string Name(DbEngine engine, string folder, string role) =>
        engine == DbEngine.Firebird ? $"{folder}/mirito_{role}_{_tag}.fdb" : $"mirito_{role}_{_tag}";

    private static void Log(LogLevel level, string text) { }

    /// <summary>
    /// One round trip per engine: list, back up, verify, restore as a copy, drop the copy, then the
    /// tools-folder refusal. Both databases are dropped in finally, whatever fails.
    /// </summary>
    [Theory]
    [InlineData(DbEngine.MySql)]
    [InlineData(DbEngine.PostgreSql)]
    [InlineData(DbEngine.Firebird)]
    public async Task Backup_is_restored_as_a_new_database_with_the_same_rows(DbEngine engine)
    {
        var (connection, password, folder) = Server(engine);
        var provider = ProviderFactory.Create(engine);
        var source = await CreateSourceAsync(engine, connection, password, folder);
        var copy = Name(engine, folder, "copy");
        try
        {
            // Firebird lists the databases in use, so the source is held open while it is asked.
            await using (var open = engine == DbEngine.Firebird
                             ? new FbConnection(FirebirdProvider.BuildConnectionString(connection, password, connection.Server, connection.Port, source))
                             : null)
            {
                if (open is not null) await open.OpenAsync();
                var test = await provider.TestConnectionAsync(connection, password, default);
                Assert.True(test.Success, test.Message);
                // For Firebird the listed name is the full file path that Name built.
                Assert.Contains(test.Databases, d => d.Name == source);
            }

            // Differential is asked for on purpose, to check the full it falls back to.
            var output = await provider.BackupAsync(new BackupContext
            {
                Connection = connection, Password = password, DatabaseName = source, Kind = BackupKind.Differential,
                WorkFolder = _work, Log = Log, Job = new JobDto { Connection = connection },
            }, default);
            // None of these engines takes differentials: what was taken is a full, and it says so.
            Assert.Equal(BackupKind.Full, output.Kind);
            Assert.NotEmpty(output.Warnings);
            Assert.True(File.Exists(output.StagedFile));
            var (verdict, detail) = await provider.VerifyBackupFileAsync(connection, password, output.StagedFile!, Log, default);
            Assert.True(verdict == VerificationResult.Passed, detail);

            await provider.RestoreAsync(new RestoreContext
            {
                Connection = connection, Password = password, SourceDatabaseName = source, TargetDatabaseName = copy,
                Mode = RestoreMode.AsNewDatabase, Steps = [new RestoreStep(output.StagedFile!, output.Kind)], Log = Log,
            }, default);
            // HAVING COUNT(*) = 3 returns a row only when all three labels are present, so
            // HasRowsAsync is true just then. With two matching rows the query returns nothing.
            Assert.True(await DatabaseSql.HasRowsAsync(connection, password, copy,
                "SELECT COUNT(*) FROM items WHERE label IN ('one', 'two', 'three') HAVING COUNT(*) = 3", Log, default));

            await provider.DropDatabaseAsync(connection, password, copy, default);
            // A Firebird copy is a file, so its absence is checked on disk. For the server engines
            // the listing is fetched again and must no longer hold the copy.
            var after = engine == DbEngine.Firebird ? null : await provider.TestConnectionAsync(connection, password, default);
            Assert.True(after is null ? !File.Exists(copy) : after.Databases.All(d => d.Name != copy));

            // A tools folder that others can change is refused, and no tool in it is run.
            if (engine != DbEngine.Firebird && !OperatingSystem.IsWindows())
            {
                // Unix file modes are set here, so Windows is skipped. The link points at the tool
                // ResolveTool(null, tool) returns, so the folder differs only in its mode. Write
                // access for others is added to its existing bits, and the backup must throw
                // InvalidOperationException.
                var tool = engine == DbEngine.MySql ? "mariadb-dump" : "pg_dump";
                connection.BinPath = Directory.CreateDirectory(Path.Combine(_work, "tools")).FullName;
                File.CreateSymbolicLink(Path.Combine(connection.BinPath, tool), MiriTo.Core.Util.ProcessRunner.ResolveTool(null, tool));
                File.SetUnixFileMode(connection.BinPath, File.GetUnixFileMode(connection.BinPath) | UnixFileMode.OtherWrite);
                await Assert.ThrowsAsync<InvalidOperationException>(() => provider.BackupAsync(new BackupContext
                {
                    Connection = connection, Password = password, DatabaseName = source, Kind = BackupKind.Full,
                    WorkFolder = _work, Log = Log, Job = new JobDto { Connection = connection },
                }, default));
            }
        }
        finally
        {
            await provider.DropDatabaseAsync(connection, password, source, default);
            // For Firebird the copy is dropped only when its file still exists, for instance when
            // an assertion failed between the restore and the drop above.
            if (engine != DbEngine.Firebird || File.Exists(copy))
                await provider.DropDatabaseAsync(connection, password, copy, default);
        }
    }

    /// <summary>
    /// Full dump, one more row, then a transaction-log backup starting at the full's CheckpointLsn.
    /// After every row is deleted, replaying the full and then the log over the original must give
    /// back the four rows.
    /// </summary>
    [Fact]
    public async Task MariaDb_binary_logs_replay_onto_the_dump_over_the_original()
    {
        var (connection, password, _) = Server(DbEngine.MySql);
        var provider = ProviderFactory.Create(DbEngine.MySql);
        var source = await CreateSourceAsync(DbEngine.MySql, connection, password, "");
        // ChainCheckpoint is null for the full and carries the full's CheckpointLsn for the log
        // backup.
        BackupContext Context(BackupKind kind, string? checkpoint) => new()
        {
            Connection = connection, Password = password, DatabaseName = source, Kind = kind,
            WorkFolder = _work, Log = Log, Job = new JobDto { Connection = connection }, ChainCheckpoint = checkpoint,
        };
        try
        {
            var full = await provider.BackupAsync(Context(BackupKind.Full, null), default);
            await DatabaseSql.ExecuteScriptAsync(connection, password, source, "INSERT INTO items VALUES (4, 'four')", Log, default);
            var log = await provider.BackupAsync(Context(BackupKind.TransactionLog, full.CheckpointLsn), default);
            Assert.Equal(BackupKind.TransactionLog, log.Kind);
            // The log must start where the full ended, so the two form a chain without a gap.
            Assert.Equal(full.CheckpointLsn, log.FirstLsn);
            var (verdict, detail) = await provider.VerifyBackupFileAsync(connection, password, log.StagedFile!, Log, default);
            Assert.True(verdict == VerificationResult.Passed, detail);

            // Damage done after the log backup is not in it, so the restore undoes it.
            await DatabaseSql.ExecuteScriptAsync(connection, password, source, "DELETE FROM items", Log, default);
            // Source and target are the same database, emptied above; the full comes first in
            // Steps, the log after it.
            await provider.RestoreAsync(new RestoreContext
            {
                Connection = connection, Password = password, SourceDatabaseName = source, TargetDatabaseName = source,
                Mode = RestoreMode.OverOriginal, Log = Log,
                Steps = [new RestoreStep(full.StagedFile!, full.Kind), new RestoreStep(log.StagedFile!, log.Kind)],
            }, default);
            // Three rows from the dump plus the one inserted before the log backup.
            Assert.True(await DatabaseSql.HasRowsAsync(connection, password, source,
                "SELECT COUNT(*) FROM items HAVING COUNT(*) = 4", Log, default));
        }
        finally
        {
            await provider.DropDatabaseAsync(connection, password, source, default);
        }
    }

    /// <summary>
    /// Each engine's own refusal text must reach the caller in the exception message;
    /// ThrowsAnyAsync accepts any exception type, derived ones included.
    /// </summary>
    [Theory]
    [InlineData(DbEngine.MySql, "Access denied for user 'mirito'")]
    [InlineData(DbEngine.PostgreSql, "password authentication failed for user \"mirito\"")]
    [InlineData(DbEngine.Firebird, "Your user name and password are not defined")]
    public async Task Wrong_password_is_refused_with_the_servers_reason(DbEngine engine, string reason)
    {
        var (connection, _, _) = Server(engine);
        var refused = await Assert.ThrowsAnyAsync<Exception>(
            () => ProviderFactory.Create(engine).TestConnectionAsync(connection, "not-the-password", default));
        Assert.Contains(reason, refused.Message);
    }
}

/// <summary>A provider reaching its server through an SSH tunnel (tests/run.sh's sshd on loopback).</summary>
[Collection(nameof(KnownHostsCollection))]
public sealed class SshTunnelTests : IDisposable
{
    /// <summary>
    /// Captured when xUnit builds the instance and restored in Dispose, so the store set below does
    /// not outlive this test. The collection keeps tests that share Current from running in
    /// parallel with it.
    /// </summary>
    private readonly MiriTo.Engine.Security.KnownHosts _before = MiriTo.Engine.Security.KnownHosts.Current;

    public void Dispose() => MiriTo.Engine.Security.KnownHosts.Current = _before;

    [Fact]
    public async Task Connection_through_the_tunnel_lists_the_databases_and_pins_the_host()
    {
        var ssh = Environment.GetEnvironmentVariable("MIRITO_TEST_SFTP");
        var pg = Environment.GetEnvironmentVariable("MIRITO_TEST_POSTGRES");
        if (string.IsNullOrEmpty(ssh) || string.IsNullOrEmpty(pg))
            Assert.Fail("MIRITO_TEST_SFTP or MIRITO_TEST_POSTGRES is not set: run tests/run.sh, which starts sshd and the database servers.");
        // A fresh in-memory store knows no host, so the SSH host's key is recorded on first
        // contact.
        var hosts = new MiriTo.Engine.Security.KnownHosts(new MiriTo.Engine.Security.MemoryKnownHostStore());
        MiriTo.Engine.Security.KnownHosts.Current = hosts;
        var (server, login) = (new Uri(pg), new Uri(ssh));
        // The PostgreSQL host and port from MIRITO_TEST_POSTGRES are reached through the SSH
        // server at MIRITO_TEST_SFTP's host and port.
        var connection = new ConnectionDto
        {
            Engine = DbEngine.PostgreSql, Server = server.Host, Port = server.Port, User = "mirito",
            UseSshTunnel = true, SshHost = login.Host, SshPort = login.Port, SshUser = "mirito-sftp", SshPassword = "mirito-sftp",
        };

        var result = await ProviderFactory.Create(DbEngine.PostgreSql).TestConnectionAsync(connection, "mirito-test", default);

        Assert.Contains(result.Databases, d => d.Name == "postgres");
        // The SSH host's key is remembered, so a changed one is refused next time.
        var endpoint = SshTunnel.IdentityEndpoint(connection)!;
        Assert.True(hosts.CheckHostKey(endpoint, "ssh-ed25519 SHA256:another").Accepted is false);
    }
}
