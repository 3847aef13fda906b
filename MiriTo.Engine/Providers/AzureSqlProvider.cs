using MiriTo.Contracts;
using MiriTo.Core.Util;

namespace MiriTo.Engine.Providers;

/// <summary>
/// Azure SQL Database / SQL Managed Instance — SQL Server's structural cousin whose file story is
/// different: there is no server-side backup to disk and no physical restore at all. The platform's
/// own portable artefact is the BACPAC, produced and consumed by
/// <c>Microsoft.SqlServer.Dac.DacServices</c>. BACPAC is therefore this engine's *only* backup type,
/// and it is tagged <c>.full</c> in its file name. <c>Differential / TransactionLog</c> are unsupported on
/// purpose: BACPAC is a whole-database model export, not a resumable log of changes.
/// </summary>
public sealed class AzureSqlProvider : SqlServerProvider
{
    public override DbEngine Engine => DbEngine.AzureSql;

    public override bool Supports(BackupKind kind) => kind == BackupKind.Full;

    /// <summary>
    /// The databases of the logical server. Azure SQL has no sys.master_files and no BACKUP
    /// permission to check: a database is exported by anyone who can read it, so each one is
    /// offered, and its size is not known from here.
    /// </summary>
    protected override async Task<List<DatabaseInfoDto>> ListDatabasesAsync(Microsoft.Data.SqlClient.SqlConnection connection, CancellationToken ct)
    {
        var list = new List<DatabaseInfoDto>();
        await using var cmd = new Microsoft.Data.SqlClient.SqlCommand(
            "SELECT name, state_desc FROM sys.databases WHERE name <> 'master' ORDER BY name", connection) { CommandTimeout = 60 };
        await using var reader = await cmd.ExecuteReaderAsync(ct).ConfigureAwait(false);
        while (await reader.ReadAsync(ct).ConfigureAwait(false))
        {
            list.Add(new DatabaseInfoDto
            {
                Name = reader.GetString(0),
                SizeLabel = "size unknown",
                RecoveryModel = reader.GetString(1),
                SupportsDifferential = false,
                SupportsLog = false,
            });
        }
        return list;
    }

    public override Task<BackupOutput> BackupAsync(BackupContext ctx, CancellationToken ct)
    {
        var output = new BackupOutput();

        if (ctx.Kind != BackupKind.Full)
        {
            // Not silent — a user who schedules a log backup should see why nothing physically different happened.
            var note = "Azure SQL cannot take " + (ctx.Kind == BackupKind.Differential ? "differential" : "transaction log") +
                       " backups — exporting a full BACPAC instead.";
            ctx.Log(Contracts.LogLevel.Warning, note);
            output.Warnings.Add(note);
        }

        // Local time stamps the name, for example "Sales_20240102_030405_full.bacpac", while the
        // start and finish times below are UTC.
        var fileName = $"{Paths.SafeFileName(ctx.DatabaseName)}_{DateTime.Now:yyyyMMdd_HHmmss}_full.bacpac";
        var localPath = Path.Combine(ctx.WorkFolder, fileName);
        var connectionString = BuildConnectionString(ctx.Connection, ctx.Password, ctx.DatabaseName);
        // Taken before the queued work begins, so the recorded start covers any delay before the
        // export is scheduled.
        var started = DateTime.UtcNow;

        return Task.Run(() =>
        {
            var dac = new Microsoft.SqlServer.Dac.DacServices(connectionString);
            // The export call blocks until done, so these handlers are the only progress the
            // caller sees while the Task.Run body runs.
            dac.Message += (_, e) => ctx.Log(Contracts.LogLevel.Trace, e.Message.Message);
            dac.ProgressChanged += (_, e) => ctx.Log(Contracts.LogLevel.Trace, $"{e.Status}: {e.Message}");

            ctx.Log(Contracts.LogLevel.Info, $"Exporting BACPAC for {ctx.DatabaseName} → {fileName}");
            // The export writes straight into the work folder; the file's size is read back
            // afterwards rather than tracked during the export.
            dac.ExportBacpac(localPath, ctx.DatabaseName);

            // The BACPAC is recorded as uncompressed bytes because no compression step happens
            // here.
            var size = new FileInfo(localPath).Length;
            return new BackupOutput
            {
                Kind = BackupKind.Full,
                StagedFile = localPath,
                UncompressedBytes = size,
                SuggestedEntryName = fileName,
                BackupStartUtc = started,
                BackupFinishUtc = DateTime.UtcNow,
            }.WithWarnings(output.Warnings);
        }, ct);
    }

    public override Task RestoreAsync(RestoreContext ctx, CancellationToken ct)
    {
        // BACPAC is self-contained, so there is exactly one step regardless of the candidate's
        // DiffCount/TlogCount — always use the last (only) one.
        var step = ctx.Steps.Last();
        var connectionString = BuildConnectionString(ctx.Connection, ctx.Password);

        return Task.Run(async () =>
        {
            // BACPAC has no NORECOVERY / MOVE machinery, and importing over a live database is impossible —
            // "OverOriginal" therefore means "drop and re-import the logical model".
            if (ctx.Mode == RestoreMode.OverOriginal)
            {
                ctx.Log(Contracts.LogLevel.Warning, $"Dropping {ctx.TargetDatabaseName} before re-importing the BACPAC.");
                // The drop must finish before the import starts, since the import targets a
                // database name that must not already exist. Without OverOriginal, an existing target
                // is left for the import to meet as it is.
                await DropDatabaseAsync(ctx.Connection, ctx.Password, ctx.TargetDatabaseName, ct).ConfigureAwait(false);
            }

            var dac = new Microsoft.SqlServer.Dac.DacServices(connectionString);
            dac.Message += (_, e) => ctx.Log(Contracts.LogLevel.Trace, e.Message.Message);
            dac.ProgressChanged += (_, e) => ctx.Log(Contracts.LogLevel.Trace, $"{e.Status}: {e.Message}");

            ctx.Log(Contracts.LogLevel.Info, $"Importing BACPAC into {ctx.TargetDatabaseName}");
            // The package is loaded from the last step's file only; earlier steps, if any, are
            // never read.
            using var package = Microsoft.SqlServer.Dac.BacPackage.Load(step.LocalFile);
            dac.ImportBacpac(package, ctx.TargetDatabaseName);
            ctx.Log(Contracts.LogLevel.Success, $"{ctx.TargetDatabaseName} is online and ready.");
        }, ct);
    }

    /// <summary>
    /// Loads the BACPAC purely to prove the package's model/structure is intact. A successfully loaded
    /// <see cref="Microsoft.SqlServer.Dac.BacPackage"/> proves this *file shape* — it does not prove the
    /// data inside would import cleanly.
    /// </summary>
    public override Task<(VerificationResult, string)> VerifyBackupFileAsync(
        ConnectionDto connection, string? password, string localFile, Action<Contracts.LogLevel, string> log, CancellationToken ct)
    {
        return Task.Run(() =>
        {
            try
            {
                // Memory storage keeps the whole model in RAM, so a large package raises memory
                // use for the length of the check.
                using var package = Microsoft.SqlServer.Dac.BacPackage.Load(
                    localFile,
                    Microsoft.SqlServer.Dac.DacSchemaModelStorageType.Memory);
                log(Contracts.LogLevel.Trace, $"BACPAC '{Path.GetFileName(localFile)}' loaded and validated.");
                return (VerificationResult.Passed, "BACPAC package structure and model validated.");
            }
            catch (Exception ex)
            {
                // Any exception, including cancellation raised inside the load, becomes a Failed
                // result rather than propagating.
                return (VerificationResult.Failed, "BACPAC validation failed: " + ex.Message);
            }
        }, ct);
    }

    /// <summary>
    /// Overridden because Azure SQL has no SINGLE_USER kick before the drop. The DB_ID guard makes
    /// it safe to call unconditionally before a first import.
    /// </summary>
    public override async Task DropDatabaseAsync(ConnectionDto connection, string? password, string databaseName, CancellationToken ct)
    {
        await using var sql = new Microsoft.Data.SqlClient.SqlConnection(BuildConnectionString(connection, password));
        await sql.OpenAsync(ct).ConfigureAwait(false);
        // The name goes in as a string literal for DB_ID and as a quoted identifier for DROP, so
        // the two uses need different escaping.
        await ExecAsync(sql, $"IF DB_ID({Literal(databaseName)}) IS NOT NULL DROP DATABASE {Quote(databaseName)}", ct).ConfigureAwait(false);
    }
}
