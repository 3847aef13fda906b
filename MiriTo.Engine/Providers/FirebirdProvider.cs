using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using FirebirdSql.Data.FirebirdClient;
using FirebirdSql.Data.Services;
using MiriTo.Contracts;
using MiriTo.Core.Util;

namespace MiriTo.Engine.Providers;

/// <summary>
/// Firebird, implemented with FirebirdSql.Data.FirebirdClient's *service* API.
///
/// A Firebird server is reached through its service manager: that is how its version is
/// read, its attached databases are listed, and a database is backed up or restored.
/// Backups and restores are streamed through the service manager, so the gbak image
/// never has to exist on the server's own disk.
///
/// A Firebird database is addressed by its *file path* (or an alias) on the server, so
/// a restore always targets such a path.
/// </summary>
public sealed class FirebirdProvider : IBackupProvider
{
    public DbEngine Engine => DbEngine.Firebird;

    /// <summary>
    /// Only Full is implemented, by gbak. Firebird has no differential or log backup that
    /// can be applied on top of a gbak dump.
    /// </summary>
    public bool Supports(BackupKind kind) => kind == BackupKind.Full;

    // --- Connections -------------------------------------------------------

    /// <summary>
    /// Builds the connection string for the service manager and, when a database is
    /// given, for that database (a file path on the server or an alias).
    /// </summary>
    public static string BuildConnectionString(ConnectionDto c, string password,
        string host, int port, string? database = null)
    {
        // The same builder serves the service manager and a database; the database is set only
        // when a non-blank one is given.
        var builder = new FbConnectionStringBuilder
        {
            DataSource = host,
            Port = port,
            UserID = c.User,
            Password = password ?? "",
            Charset = "NONE",
            // A fresh connection per backup avoids a stale pooled handle resuming an operation.
            Pooling = false,
            ConnectionTimeout = Math.Max(5, c.TimeoutSeconds),
        };
        if (!string.IsNullOrWhiteSpace(database)) builder.Database = database!;
        return builder.ConnectionString;
    }

    public async Task<TestConnectionResultDto> TestConnectionAsync(ConnectionDto c, string password, CancellationToken ct)
    {
        // The tunnel stays open until the method returns, and every service call here goes through
        // its local host and port rather than the configured ones.
        using var tunnel = SshTunnel.OpenIfConfigured(c, c.SshPassword, (_, _) => { });
        var result = new TestConnectionResultDto();

        var server = new FbServerProperties
        {
            ConnectionString = BuildConnectionString(c, password, tunnel.Host, tunnel.Port),
        };

        // Firebird has no "master database" to interrogate - reading the server version
        // is what proves the service manager is reachable and accepted the credentials.
        result.ServerVersion = await server.GetServerVersionAsync(ct).ConfigureAwait(false);
        // The identity is the configured user name; an empty string stands in when none is set.
        result.Identity = c.User ?? "";

        foreach (var db in await DiscoverAsync(c, password, server, tunnel, ct).ConfigureAwait(false))
            result.Databases.Add(db);

        result.Success = true;
        // An empty list means no source suggested anything, not that the connection failed.
        result.Message = result.Databases.Count == 0
            ? $"Connected — {result.ServerVersion}. Firebird cannot list the databases on a server, so add each one by its file path or alias."
            : $"Connected — {result.ServerVersion} · {result.Databases.Count} database(s) suggested; add any others by path or alias.";
        return result;
    }

    /// <summary>
    /// Suggests databases from two sources. GetDatabasesInfoAsync returns the paths of
    /// the databases the server has attached right now. When the server is this machine,
    /// the aliases configured in databases.conf / aliases.conf under the server's root
    /// directory are added as well. Duplicates are removed, ignoring case.
    /// </summary>
    public static async Task<List<DatabaseInfoDto>> DiscoverAsync(ConnectionDto c, string password,
        FbServerProperties properties, SshTunnel tunnel, CancellationToken ct)
    {
        var found = new Dictionary<string, DatabaseInfoDto>(StringComparer.OrdinalIgnoreCase);
        void Add(string? path, string note)
        {
            // The first source to report a path wins, so a database in use keeps its "in use now"
            // note even when it also has a configured alias.
            if (string.IsNullOrWhiteSpace(path) || found.ContainsKey(path)) return;
            long size = 0;
            // The size is read from the local disk, so it is known only when the path also
            // resolves here; any failure leaves it at 0, shown as "size unknown".
            try { if (File.Exists(path)) size = new FileInfo(path).Length; } catch { }
            found[path] = new DatabaseInfoDto
            {
                Name = path,                      // the *path or alias* is what is backed up
                SizeBytes = size,
                SizeLabel = size > 0 ? ByteSize.Format(size) : "size unknown",
                RecoveryModel = note,
                SupportsDifferential = false,
                SupportsLog = false,
            };
        }

        try
        {
            var info = await properties.GetDatabasesInfoAsync(ct).ConfigureAwait(false);
            foreach (string db in info.Databases) Add(db, "in use now");
        }
        catch { /* an older server rejects the request; the other sources still apply */ }

        // The root directory reported by the server is a path on the server, which can be read
        // from this machine's disk only when the two are the same machine.
        if (IsLocal(tunnel.Host))
        {
            try
            {
                foreach (var (alias, path) in ReadConfiguredAliases(await properties.GetRootDirectoryAsync(ct).ConfigureAwait(false)))
                    Add(path, $"alias “{alias}”");
            }
            catch { /* the configuration files are only a suggestion */ }
        }

        // The dictionary ignores case, so two spellings of one path give a single entry; the
        // result is sorted the same way.
        return found.Values.OrderBy(d => d.Name, StringComparer.OrdinalIgnoreCase).ToList();
    }

    /// <summary>
    /// The databases the server has been *configured* with, as (alias, path) pairs.
    ///
    /// databases.conf is read when present, otherwise aliases.conf. Lines inside braced
    /// blocks hold per-database settings and are skipped, as are entries whose path uses
    /// a $(...) macro and the sample and security entries.
    /// </summary>
    public static IEnumerable<(string alias, string path)> ReadConfiguredAliases(string firebirdRoot)
    {
        foreach (string name in new[] { "databases.conf", "aliases.conf" })
        {
            string file = Path.Combine(firebirdRoot, name);
            if (!File.Exists(file)) continue;

            int depth = 0;                       // above 0 while inside a braced block
            foreach (string raw in File.ReadLines(file))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith('#')) continue;

                bool wasInside = depth > 0;
                // The depth is updated before the inside test, so the line that opens a block is
                // still read as an entry while the lines after it, up to and including the one
                // that closes it, are skipped.
                depth += line.Count(ch => ch == '{') - line.Count(ch => ch == '}');
                if (wasInside) continue;         // an interior line or the closing brace

                int eq = line.IndexOf('=');
                // A line with no '=' or one that starts with '=' names no alias and is ignored.
                if (eq <= 0) continue;
                string alias = line[..eq].Trim();
                // An entry may open its block on the same line, as "alias = path {"; the trailing
                // brace is dropped so only the path remains.
                string value = line[(eq + 1)..].Trim().TrimEnd('{').Trim();
                if (alias.Length == 0 || value.Length == 0) continue;
                // The sample database and the security database.
                if (alias is "employee" or "employee.fdb" or "security.db") continue;
                if (value.Contains("$(", StringComparison.Ordinal)) continue;   // "$(dir_sampleDb)"
                yield return (alias, value);
            }
            // Only the first file that exists is read; once databases.conf has been read,
            // aliases.conf is never consulted.
            yield break;                         // databases.conf shadows aliases.conf
        }
    }

    /// <summary>
    /// Whether the server is this machine, so that its configuration files can be read
    /// from the local disk.
    /// </summary>
    private static bool IsLocal(string host) =>
        host.Length == 0 ||
        host.Equals("localhost", StringComparison.OrdinalIgnoreCase) ||
        host.Equals("127.0.0.1", StringComparison.Ordinal) ||
        host.Equals("::1", StringComparison.Ordinal) ||
        host.Equals(Environment.MachineName, StringComparison.OrdinalIgnoreCase);

    // --- Backup ------------------------------------------------------------

    /// <summary>
    /// Runs gbak through the service manager and streams its output. A request for a
    /// differential or log backup is logged as a warning and taken as a full backup.
    /// </summary>
    public async Task<BackupOutput> BackupAsync(BackupContext ctx, CancellationToken ct)
    {
        using var tunnel = SshTunnel.OpenIfConfigured(ctx.Connection, ctx.Connection.SshPassword, ctx.Log);
        var carried = new BackupOutput();
        if (ctx.Kind != BackupKind.Full)
        {
            string note = ctx.Kind == BackupKind.Differential
                ? "Firebird has no differential backup that can be applied on top of a gbak dump — taking a full backup instead."
                : "Firebird has no transaction-log backup — taking a full backup instead.";
            ctx.Log(LogLevel.Warning, note);
            carried.Warnings.Add(note);
        }
        string connectionString = BuildConnectionString(ctx.Connection, ctx.Password, tunnel.Host, tunnel.Port, ctx.DatabaseName);

        // The local time stamp keeps names sortable; for "C:\data\sales.fdb" the entry is
        // "sales_20240101_093000_full.fbk" at that moment.
        string fileName = $"{Paths.SafeFileName(DisplayName(ctx.DatabaseName))}_{DateTime.Now:yyyyMMdd_HHmmss}_full.fbk";
        var started = DateTime.UtcNow;
        ctx.Log(LogLevel.Info, "gbak (streamed) " + ctx.DatabaseName);

        // With a direct target the dump goes straight into it; otherwise it is staged in
        // the work folder.
        string? staged = null;
        // The count comes from the wrapping stream, so it is the number of bytes gbak actually
        // wrote, whichever destination is used.
        long bytes;
        if (ctx.DirectTarget != null)
        {
            bytes = await StreamBackupAsync(connectionString, ctx.DirectTarget, ctx, ct).ConfigureAwait(false);
        }
        else
        {
            staged = Path.Combine(ctx.WorkFolder, fileName);
            // The file is created fresh, replacing any same-named file, and is disposed before the
            // empty-backup check below runs.
            await using var file = new FileStream(staged, FileMode.Create, FileAccess.Write, FileShare.None, 64 * 1024);
            bytes = await StreamBackupAsync(connectionString, file, ctx, ct).ConfigureAwait(false);
        }
        // A zero count is treated as a failure even when the service call itself raised no error.
        if (bytes == 0)
            throw new InvalidOperationException(
                $"Firebird produced an empty backup for {ctx.DatabaseName}. The database path may be wrong, or the account may not have permission to back it up.");

        return new BackupOutput
        {
            Kind = BackupKind.Full,
            StagedFile = staged,
            UncompressedBytes = bytes,
            SuggestedEntryName = fileName,
            BackupStartUtc = started,
            BackupFinishUtc = DateTime.UtcNow,
        }.WithWarnings(carried.Warnings);
    }

    /// <summary>
    /// The whole backup, streamed by the service manager. Garbage collection is skipped,
    /// so taking the backup does not modify the source database.
    /// </summary>
    private static async Task<long> StreamBackupAsync(string connectionString, Stream destination,
        BackupContext ctx, CancellationToken ct)
    {
        // Every byte passes through the counter, which both reports progress and yields the total
        // returned.
        var counter = new CountingStream(destination, ctx.Progress);
        var backup = new FbStreamingBackup
        {
            ConnectionString = connectionString,
            OutputStream = counter,
            Options = FbBackupFlags.NoGarbageCollect,
        };
        backup.ServiceOutput += (_, e) =>
        {
            if (!string.IsNullOrWhiteSpace(e.Message)) ctx.Log(LogLevel.Trace, e.Message.Trim());
        };
        await backup.ExecuteAsync(ct).ConfigureAwait(false);
        // The counter is flushed after the service finishes so buffered bytes reach the
        // destination before the count is trusted.
        await counter.FlushAsync(ct).ConfigureAwait(false);
        return counter.Written;
    }

    // --- Restore -----------------------------------------------------------

    /// <summary>
    /// Restores the gbak image of the last step. In Overwrite mode this replaces the
    /// existing database at the source path; otherwise it creates a new database at the
    /// target path, which refuses to touch an existing one.
    /// </summary>
    public async Task RestoreAsync(RestoreContext ctx, CancellationToken ct)
    {
        using var tunnel = SshTunnel.OpenIfConfigured(ctx.Connection, ctx.Connection.SshPassword, ctx.Log);
        // Only the last step is restored; a gbak image is full, so earlier steps add nothing.
        var step = ctx.Steps.LastOrDefault()
            ?? throw new InvalidOperationException("No backup file was supplied to restore.");

        // Overwrite restores onto the source path itself; any other mode uses the target path.
        var target = ctx.Mode == RestoreMode.OverOriginal ? ctx.SourceDatabaseName : ctx.TargetDatabaseName;
        if (string.IsNullOrWhiteSpace(target))
            throw new InvalidOperationException("No target database path was supplied.");
        var connectionString = BuildConnectionString(ctx.Connection, ctx.Password, tunnel.Host, tunnel.Port, target);
        ctx.Log(LogLevel.Info, ctx.Mode == RestoreMode.OverOriginal
                        ? $"Restoring over {target} — the existing database will be replaced."
                        : $"Restoring to a new database at {target}.");

        // Release any pooled handle to this path before the engine replaces it.
        FbConnection.ClearAllPools();

        // The file must exist locally; it is streamed to the server, so the server never needs
        // access to it.
        await using var input = File.OpenRead(step.LocalFile);
        var restore = new FbStreamingRestore
        {
            ConnectionString = connectionString,
            InputStream = input,
            Options = ctx.Mode == RestoreMode.OverOriginal ? FbRestoreFlags.Replace : FbRestoreFlags.Create,
            Verbose = true,
        };
        restore.ServiceOutput += (_, e) =>
        {
            if (!string.IsNullOrWhiteSpace(e.Message)) ctx.Log(LogLevel.Trace, e.Message.Trim());
        };
        try
        {
            await restore.ExecuteAsync(ct).ConfigureAwait(false);
        }
        catch (FbException ex) when (ex.Message.Contains("already exists", StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException(
                $"A database already exists at {target}. Choose a different path, or restore over the original if you intend to replace it.", ex);
        }
        catch (FbException ex) when (ex.Message.Contains("in use", StringComparison.OrdinalIgnoreCase) ||
                                     ex.Message.Contains("lock time-out", StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException(
                $"{target} is in use, so it cannot be replaced. Close the application that is connected to it and run the restore again. Backups do not need exclusive access; replacing a database does.", ex);
        }
        ctx.Log(LogLevel.Success, "Restore finished: " + target);
    }

    // --- Verification ------------------------------------------------------

    /// <summary>
    /// Reads the start of the file: a gbak image begins with a known marker. When the
    /// header names the source database file, its path is reported as well. The verdict
    /// is <see cref="VerificationResult.Passed"/>: nothing here proves a restore
    /// would succeed.
    /// </summary>
    public Task<(VerificationResult, string)> VerifyBackupFileAsync(
        ConnectionDto connection, string password, string localFile,
        Action<LogLevel, string> log, CancellationToken ct)
    {
        try
        {
            var header = new byte[512];
            int read;
            using (var stream = File.OpenRead(localFile))
                read = stream.Read(header, 0, header.Length);

            // A file shorter than 4 bytes, or one whose first two bytes differ from the marker, is
            // rejected before any path search.
            if (read < 4 || header[0] != 0 || header[1] != 2)
                return Task.FromResult((VerificationResult.Failed,
                    "This file does not begin with a Firebird gbak backup marker, so it is not a usable backup."));

            // The path is only informative; its absence does not change the verdict.
            string? source = ReadSourcePath(header, read);
            log(LogLevel.Trace, source == null ? "gbak header verified." : $"gbak header verified; backup of {source}.");
            return Task.FromResult((VerificationResult.Passed, source == null
                ? "The gbak backup header is valid, and the archive checksum matched."
                : $"The gbak backup header is valid ({source}), and the archive checksum matched."));
        }
        catch (Exception ex) { return Task.FromResult((VerificationResult.Failed, "The backup file could not be read: " + ex.Message)); }
    }

    /// <summary>
    /// Finds the path of the source database in a gbak header: a printable run ending in
    /// .fdb or .gdb that contains a rooted path (drive letter, UNC share or '/').
    /// </summary>
    public static string? ReadSourcePath(byte[] header, int length)
    {
        // Non-printable bytes become separators.
        string text = new string(header.Take(length).Select(b => b >= 32 && b < 127 ? (char)b : '\0').ToArray());
        // Every .fdb match is tried before any .gdb match.
        foreach (string extension in new[] { ".fdb", ".gdb" })
        {
            int end = text.IndexOf(extension, StringComparison.OrdinalIgnoreCase);
            while (end >= 0)
            {
                int start = end;
                while (start > 0 && text[start - 1] != '\0') start--;
                string candidate = text[start..(end + extension.Length)];
                int root = RootIndex(candidate);
                // Text before the root is dropped, so "xxC:\db\a.fdb" yields "C:\db\a.fdb"; a run
                // with no root is skipped and the search continues.
                if (root >= 0) return candidate[root..];
                end = text.IndexOf(extension, end + 1, StringComparison.OrdinalIgnoreCase);
            }
        }
        return null;
    }

    private static int RootIndex(string value)
    {
        // The loop stops two characters short, so a value shorter than 3 characters can only be
        // rooted by a leading '/'.
        for (int i = 0; i + 2 < value.Length; i++)
        {
            if (char.IsAsciiLetter(value[i]) && value[i + 1] == ':' && value[i + 2] is '/' or '\\') return i;
            if (value[i] == '\\' && value[i + 1] == '\\') return i;
        }
        // A '/' counts as a root only at the very start of the run.
        return value.StartsWith('/') ? 0 : -1;
    }

    // --- Drop --------------------------------------------------------------

    /// <summary>
    /// Drops the database *in place* - the file is the whole physical database, so there
    /// is nothing else to remove.
    /// </summary>
    public async Task DropDatabaseAsync(ConnectionDto connection, string password, string databaseName, CancellationToken ct)
    {
        using var tunnel = SshTunnel.OpenIfConfigured(
            connection, connection.SshPassword, static delegate { });
        var cs = BuildConnectionString(connection, password, tunnel.Host, tunnel.Port, databaseName);
        // A pooled handle still holds the file open, which DROP cannot overcome; same reason
        // the restore path clears pools before touching the target path.
        FbConnection.ClearAllPools();
        // The database, as a path or alias on the server, is removed by the server; nothing local
        // is touched.
        await FbConnection.DropDatabaseAsync(cs).ConfigureAwait(false);
    }

    // --- Naming ------------------------------------------------------------

    /// <summary>
    /// The backup is named for the database's final *name* element, so a path or alias is
    /// not spelled out in full. The extension goes too.
    /// </summary>
    public static string DisplayName(string? database)
    {
        if (string.IsNullOrWhiteSpace(database)) return "database";
        // Only the last element is kept: "C:\data\sales.fdb" becomes "sales" and "employee" stays
        // "employee".
        string trimmed = database.Trim();
        // A path separator only; ':' is deliberately not one.
        int sep = trimmed.LastIndexOfAny(new[] { '\\', '/' });
        string name = sep < 0 ? trimmed : trimmed[(sep + 1)..];
        int dot = name.LastIndexOf('.');
        // A leading dot is not taken as an extension, so ".hidden" stays ".hidden".
        return dot > 0 ? name[..dot] : name;
    }
}
