using MiriTo.Contracts;
using MiriTo.Core.Analytics;
using MiriTo.Core.Storage;
using MiriTo.Engine.Providers;

namespace MiriTo.Engine.Pipeline;

/// <summary>
/// Recovers specific tables from a database backup (WP4 Phase 2). The backup is restored into a
/// scratch database beside the original and the wanted tables are copied out of it.
/// </summary>
public sealed class TableRestoreRunner
{
    private readonly ShapeStore _shapes;
    private readonly SecretStore _secrets;
    private readonly RestoreRunner _restoreRunner;

    public TableRestoreRunner(ShapeStore shapes, SecretStore secrets, RestoreRunner restoreRunner)
    {
        _shapes = shapes;
        _secrets = secrets;
        _restoreRunner = restoreRunner;
    }

    /// <summary>True where table recovery exists. Kept as one place for the UI to ask.</summary>
    public static bool Supports(DbEngine engine) => engine == DbEngine.SqlServer;

    public static string WhyNotSupported(DbEngine engine) => engine switch
    {
        DbEngine.AzureSql => "Azure SQL Database cannot query across databases, which is how a recovered table is moved out of the restored copy. " +
                             "Restore the backup as a new database instead and copy the table across with your own tooling.",
        _ => $"Recovering a single table is available on SQL Server. On {Label(engine)}, restore the backup as a new database and copy the table across from there.",
    };

    // This is shown in messages, so a raw enum name would read as a C# identifier.
    private static string Label(DbEngine engine) => engine switch
    {
        DbEngine.MySql => "MySQL",
        DbEngine.PostgreSql => "PostgreSQL",
        DbEngine.AzureSql => "Azure SQL",
        DbEngine.AmazonRds => "Amazon RDS",
        DbEngine.Firebird => "Firebird",
        _ => engine.ToString(),
    };

    /// <summary>
    /// The tables the Restore pane offers. For 4.7.0 upwards this is the shape recorded against the
    /// backup, which is exactly what existed at that point, dropped ones included. For an older
    /// backup there is no such record and the best that can be had is what is on the server now,
    /// which is the same list, minus anything dropped since — said so plainly.
    /// </summary>
    public TableListDto List(JobDto job, string database, DateTime? pointUtc, IReadOnlyList<string> liveTables)
    {
        if (!Supports(job.Connection.Engine))
            return new TableListDto { EngineSupported = false, Source = TableListSource.None, Problem = WhyNotSupported(job.Connection.Engine) };

        // The shape recorded for the backup at the point in time is used first; the live table
        // list is only a fallback.
        var shape = _shapes.AsOf(job.Id, database, pointUtc);
        var live = new HashSet<string>(liveTables ?? Array.Empty<string>(), StringComparer.OrdinalIgnoreCase);

        if (shape != null && shape.Tables.Count > 0)
        {
            return new TableListDto
            {
                Source = TableListSource.Backup,
                TakenUtc = shape.TakenUtc,
                Tables = shape.Tables.OrderBy(t => t.Name, StringComparer.OrdinalIgnoreCase)
                              .Select(t => new TableChoiceDto
                              {
                                  Name = t.Name,
                                  Rows = t.Rows,
                                  Approximate = t.Approximate,
                                  MissingFromServer = live.Count > 0 && !live.Contains(t.Name),
                              })
                              .ToList(),
            };
        }

        if (live.Count > 0)
        {
            return new TableListDto
            {
                Source = TableListSource.LiveServer,
                Problem = "This backup did not record which tables it contained — that started in 4.7.0. The list below is what is on the server NOW, " +
                          "so a table that has been dropped will not be in it. Type the name instead if the one you need is missing.",
                Tables = liveTables.OrderBy(n => n, StringComparer.OrdinalIgnoreCase)
                                   .Select(n => new TableChoiceDto { Name = n })
                                   .ToList(),
            };
        }

        return new TableListDto
        {
            Source = TableListSource.None,
            Problem = "MiriTo cannot list this database's tables — the backup predates 4.7.0 and the server could not be read either. " +
                      "Type the table name, schema included, for example dbo.Invoices.",
        };
    }

    public async Task<List<TableRestoreResultDto>> ExecuteAsync(
        JobDto job, TableRestoreRequestDto request, RunProgress progress, CancellationToken ct)
    {
        if (!Supports(job.Connection.Engine)) throw new InvalidOperationException(WhyNotSupported(job.Connection.Engine));

        // Each name is normalised, and only a name longer than "dbo." survives, so a blank entry
        // or a bare schema is dropped; names that differ only in case collapse into one.
        var wanted = request.Tables
            .Select(SqlServerTableRecovery.Normalise)
            .Where(t => t.Length > "dbo.".Length)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        // After filtering, an empty list stops the run before any restore has started, so no
        // scratch database is created.
        if (wanted.Count == 0) throw new InvalidOperationException("No table was selected to recover.");

        var connection = job.Connection;
        // The connection is copied only when a different server is asked for, so the job's own
        // connection object is never changed.
        if (!string.IsNullOrWhiteSpace(request.TargetServer) && !string.Equals(request.TargetServer, connection.Server, StringComparison.OrdinalIgnoreCase))
        {
            connection = connection.Clone();
            connection.Server = request.TargetServer.Trim();
        }

        var scratch = ScratchName(request.DatabaseName, progress.Run.Id);
        // A password typed with the request wins; otherwise the one stored against the job is used
        // for both the restore target and the recovery.
        var connectionPassword = string.IsNullOrEmpty(request.TargetPassword) ? _secrets.Get("job", job.Id, "password") : request.TargetPassword;
        var provider = ProviderFactory.Create(connection.Engine);
        // The restore runner receives a copy of the job that carries the possibly redirected
        // connection, so it restores to the same server the recovery reads from.
        var jobView = WithConnection(job, connection);

        progress.Log(LogLevel.Info, $"Recovering {wanted.Count} table(s) from {request.DatabaseName}: {string.Join(", ", wanted)}");
        progress.Log(LogLevel.Info, $"Restoring the backup into a scratch database, {scratch}, on {connection.Server}. {request.DatabaseName} itself is not touched by this step.");

        var restoreRequest = new RestoreRequestDto
        {
            JobId = job.Id,
            DatabaseName = request.DatabaseName,
            Mode = RestoreMode.AsNewDatabase,
            NewDatabaseName = scratch,
            PointInTimeUtc = request.PointInTimeUtc,
            ArtifactId = request.ArtifactId,
            Verify = true,
            TargetPassword = request.TargetPassword,
        };

        List<TableRestoreResultDto> results;
        try
        {
            // The backup goes into the scratch name, never over the original, and is not left
            // live; the tables are copied only after this returns.
            await _restoreRunner.ExecuteAsync(jobView, restoreRequest, progress, startIfReady: false, ct: ct, leaveLive: false).ConfigureAwait(false);

            progress.Log(LogLevel.Info, request.Mode == TableRestoreMode.SideBySide
                ? "Copying the tables into " + request.DatabaseName + ", beside the originals"
                : "Putting the rows back into " + request.DatabaseName);

            var recovery = new SqlServerTableRecovery(connection, connectionPassword, scratch, request.DatabaseName, progress.Log);
            results = await recovery.RunAsync(wanted, request.Mode, request.RecoveredSuffix, ct).ConfigureAwait(false);
            progress.SetPercent(95);
        }
        finally
        {
            // The scratch copy is dropped whether recovery succeeded, failed or was cancelled, so
            // a failed run does not leave a full copy of the database behind.
            await DropScratchAsync(provider, connection, connectionPassword, scratch, progress).ConfigureAwait(false);
        }

        // Reporting happens only after the drop, so the run's final status is set once cleanup has
        // finished.
        Report(results, progress);
        return results;
    }

    private static void Report(IReadOnlyList<TableRestoreResultDto> results, RunProgress progress)
    {
        var recovered = results.Where(r => r.Recovered).ToList();
        var missed = results.Where(r => !r.Recovered).ToList();

        // The final status follows the results: nothing missed is Success, nothing recovered is
        // Failed, and a mix is SuccessWithWarnings.
        if (missed.Count == 0)
        {
            progress.SetPercent(100);
            progress.Complete(RunStatus.Succeeded);
            progress.Log(LogLevel.Success, $"Recovered {recovered.Count} table(s): " + string.Join(", ", recovered.Select(r => $"{r.Target} ({r.Rows:N0} rows)")));
            return;
        }
        if (recovered.Count == 0)
        {
            progress.Complete(RunStatus.Failed);
            progress.Log(LogLevel.Error, "No table was recovered. " + string.Join(" ", missed.Select(r => $"{r.Table}: {r.Note}")));
            return;
        }
        progress.SetPercent(100);
        progress.Complete(RunStatus.Warning);
        progress.Log(LogLevel.Warning, $"Recovered {recovered.Count} of {results.Count} table(s). " +
                                    $"Recovered: {string.Join(", ", recovered.Select(r => r.Target))}. " +
                                    $"Not recovered: {string.Join(", ", missed.Select(r => r.Table))}.");
    }

    private static async Task DropScratchAsync(IBackupProvider provider, ConnectionDto connection, string password, string scratch, RunProgress progress)
    {
        try
        {
            // CancellationToken.None is used so that a cancelled run still removes its scratch
            // database.
            await provider.DropDatabaseAsync(connection, password, scratch, CancellationToken.None).ConfigureAwait(false);
            progress.Log(LogLevel.Info, "Scratch database " + scratch + " dropped.");
        }
        catch (Exception ex)
        {
            // Better to admit this than to pretend it worked: the scratch database is a full copy of
            // the backup and keeps the space it used.
            progress.Log(LogLevel.Warning, $"The scratch database {scratch} could not be dropped ({ex.Message}). " +
                                        $"It is a full copy of {scratch} and should be removed by hand.");
        }
    }

    /// <summary>A name that the restore and the recovery can both use, then throw away.</summary>
    public static string ScratchName(string database, string runId)
    {
        // The run id is unique enough per attempt; a database name under 128 characters is fine too.
        var tag = "_mirito_recover_" + (runId.Length > 8 ? runId[..8] : runId);
        // The tag is kept whole and the database name is cut to fit within 128 characters. For
        // example, with a run id of "a1b2c3d4e5", the tag is "_mirito_recover_a1b2c3d4" (25
        // characters), which leaves 103 characters for the name.
        var budget = 128 - tag.Length;
        return (database.Length > budget ? database[..budget] : database) + tag;
    }

    private static JobDto WithConnection(JobDto job, ConnectionDto connection)
    {
        // Through the contract's own serialiser, so the property naming cannot drift here.
        var copy = IpcJson.Deserialize<JobDto>(IpcJson.Serialize(job))!;
        // Only the copy gets the new connection; the caller's job is left unchanged.
        copy.Connection = connection;
        return copy;
    }
}
