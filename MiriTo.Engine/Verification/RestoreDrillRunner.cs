namespace MiriTo.Engine.Verification;

using MiriTo.Contracts;
using MiriTo.Core.Storage;
using MiriTo.Core.Util;
using MiriTo.Engine.Files;
using MiriTo.Engine.Pipeline;
using MiriTo.Engine.Providers;

/// <summary>
/// Does the backup tool's actual job: proves the newest backup still restores. It rebuilds the newest full
/// backup as a scratch database, runs any validation query against it, records what passed, and drops the
/// scratch database.
/// </summary>
public sealed class RestoreDrillRunner
{
    /// <summary>
    /// A file-restore drill does not rebuild a dataset — it exercises the same read-and-check path a real
    /// restore uses, over the HEAD of the chain, and stops once a couple of gigabytes have come back
    /// intact.
    /// </summary>
    public const long FileDrillBytes = 2L << 30;

    private readonly JobStore _jobs;
    private readonly ArtifactStore _artifacts;
    private readonly SecretStore _secrets;
    private readonly RestoreRunner _restoreRunner;
    private readonly DrillStore _drills;

    public RestoreDrillRunner(
        JobStore jobs,
        ArtifactStore artifacts,
        SecretStore secrets,
        RestoreRunner restoreRunner,
        DrillStore drills)
    {
        _jobs = jobs;
        _artifacts = artifacts;
        _secrets = secrets;
        _restoreRunner = restoreRunner;
        _drills = drills;
    }

    /// <summary>The ordinary file-restore runner. The host wires the same one restores use.</summary>
    public FileRestoreRunner? FileRestores { get; set; }

    public async Task<(VerificationResult Result, string Message)> RunAsync(
        JobDto job, RunProgress progress, CancellationToken ct)
    {
        if (!job.IsFileJob && job.Databases.Count == 0)
        {
            return (VerificationResult.Inconclusive, "The job has no databases selected.");
        }

        // A mirror is not an archive: every file is checked against its recorded SHA-256 AS IT IS WRITTEN and
        // the target is an ordinary folder you can open — so there is nothing to "rebuild and read back" the
        // way an archive is.
        if (job.IsFileJob && job.Files.IsMirror)
        {
            return (VerificationResult.Inconclusive,
                "This job keeps a mirror: every file is checked against its SHA-256 as it is copied, and the " +
                "copy is an ordinary file you can open. Restore drills prove zip archives.");
        }

        var artifacts = _artifacts.ForJob(job.Id);
        if (artifacts.Count == 0)
        {
            return (VerificationResult.Inconclusive, "No archives have been catalogued for this job yet — run a backup first.");
        }

        if (job.IsFileJob)
        {
            return await RunFileDrillAsync(job, progress, ct).ConfigureAwait(false);
        }

        // One drill runs per database, rotating round the list, so a job with several databases is not always
        // checked on the first one alone. The rotation is pinned to the run's primary database, so it stays
        // stable across a retry, a pause and a resume rather than jumping to a different database each time.
        var source = string.IsNullOrWhiteSpace(progress.Run.PrimaryDatabase)
                     || !job.Databases.Contains(progress.Run.PrimaryDatabase, StringComparer.OrdinalIgnoreCase)
            ? _drills.NextDatabase(job) ?? job.Databases[0]
            : progress.Run.PrimaryDatabase;
        // Written back to the run so that a retry, pause or resume of this same run finds a valid
        // primary database and drills the same one again, instead of asking the ledger for the
        // next one.
        progress.Run.PrimaryDatabase = source;
        var scratch = ScratchNameFor(job.Connection.Engine, job.Drill.ScratchNameTemplate, source);

        var provider = ProviderFactory.Create(job.Connection.Engine);
        var connectionPassword = _secrets.Get("job", job.Id, "password");
        // A copy, so the target-server override below never reaches the job that RecordAsync later
        // saves.
        var connection = job.Connection.Clone();
        if (!string.IsNullOrWhiteSpace(job.Drill.TargetServer))
        {
            connection.Server = job.Drill.TargetServer;
        }

        // The restore runs through a scratch clone so the rebuild lands on the verification host.
        var drillJob = CloneJobWithConnection(job, connection);

        // Ask the restore runner which chain + steps would be used, without letting it execute: we need the
        // size and the tail id to record afterwards.
        var request = new RestoreRequestDto
        {
            JobId = job.Id,
            DatabaseName = source,
            Mode = RestoreMode.AsNewDatabase,
            NewDatabaseName = scratch,
            Verify = true,
        };
        // Resolving the chain first gives the step sizes and the tail artifact id. The drill
        // records both even when the scratch check refuses to run.
        var chain = _restoreRunner.ResolveChain(artifacts, request);
        // Binary logs can only be replayed into the ORIGINAL database, not into a scratch name. A drill proves
        // the newest backup, so fall back to the newest dump rather than reporting a broken drill.
        if (job.Connection.Engine == DbEngine.MySql && chain.Steps.Any(s => s.Kind == BackupKind.TransactionLog))
        {
            // The newest non-binlog step in the chain. Pinning request.ArtifactId to it makes the
            // second resolve end at that dump, so no binlog steps follow it. When every step is a
            // binlog, the chain is left as it is.
            var newestDump = chain.Steps.LastOrDefault(s => s.Kind != BackupKind.TransactionLog);
            if (newestDump != null)
            {
                request.ArtifactId = newestDump.Id;
                chain = _restoreRunner.ResolveChain(artifacts, request);
                progress.Log(LogLevel.Info,
                    "Binary logs can only be replayed into the original database, so this drill restores the newest dump.");
            }
        }
        // The total of every step in the chain, for example a full dump of 800 MB plus a
        // differential of 50 MB gives 850 MB.
        var archiveBytes = chain.Steps.Sum(s => s.SizeBytes);
        // Stays empty when the chain has no steps, so the ledger entry then names no artifact.
        var archiveId = chain.Steps.Count > 0 ? chain.Steps[^1].Id : "";

        progress.Log(LogLevel.Info, $"Restore drill: rebuilding {source} as {scratch} on {connection.Server} ({job.Databases.IndexOf(source) + 1} of {job.Databases.Count} in this job)");
        var timer = System.Diagnostics.Stopwatch.StartNew();

        // Checked before anything is restored, because every exit after this point drops the
        // scratch database. The failure is recorded with zero duration because no restore ran.
        var problem = await ScratchProblemAsync(job, provider, connection, connectionPassword, source, scratch, ct)
            .ConfigureAwait(false);
        if (problem is not null)
        {
            progress.Log(LogLevel.Error, "Restore drill FAILED: " + problem);
            return await RecordAsync(job, source, progress.Run.Id, TimeSpan.Zero, archiveBytes, archiveId,
                VerificationResult.Failed, problem, ct).ConfigureAwait(false);
        }

        string message;
        try
        {
            // The scratch copy is thrown away, so the job's restore commands and SQL do not run on it.
            await _restoreRunner.ExecuteAsync(drillJob, request, progress, startIfReady: false, ct: ct, leaveLive: false).ConfigureAwait(false);
            message = "Restore drill passed — the newest backup restored cleanly.";

            if (!string.IsNullOrWhiteSpace(job.Drill.ValidationQuery))
            {
                progress.Log(LogLevel.Info, "Running the drill validation query");
                var queried = await DatabaseSql.HasRowsAsync(connection, connectionPassword, scratch,
                    job.Drill.ValidationQuery, progress.Log, ct).ConfigureAwait(false);
                if (!queried)
                {
                    message = "The database restored, but the validation query returned no rows.";
                    progress.Log(LogLevel.Warning, message);
                    // The scratch database is dropped before the result is recorded, so a failed
                    // validation still leaves nothing behind on the server.
                    await CleanUpAsync(provider, connection, connectionPassword, scratch, progress, ct)
                        .ConfigureAwait(false);
                    return await RecordAsync(job, source, progress.Run.Id, timer.Elapsed, archiveBytes, archiveId,
                        VerificationResult.Failed, message, ct).ConfigureAwait(false);
                }

                message = "Restore drill passed — the database restored and the validation query returned data.";
            }

            progress.Log(LogLevel.Success, message);
            await CleanUpAsync(provider, connection, connectionPassword, scratch, progress, ct).ConfigureAwait(false);
            return await RecordAsync(job, source, progress.Run.Id, timer.Elapsed, archiveBytes, archiveId,
                VerificationResult.Passed, message, ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // CancellationToken.None because the run's token is already cancelled, and the drop
            // must still go out. The exception is then rethrown, so a cancelled drill is never
            // recorded as a result.
            await CleanUpAsync(provider, connection, connectionPassword, scratch, progress, CancellationToken.None)
                .ConfigureAwait(false);
            throw;
        }
        catch (Exception ex)
        {
            message = "Restore drill FAILED: " + ex.Message;
            progress.Log(LogLevel.Error, message);
            // Any other failure, including one inside the restore itself, still drops the scratch
            // database and is recorded as Failed rather than thrown.
            await CleanUpAsync(provider, connection, connectionPassword, scratch, progress, CancellationToken.None)
                .ConfigureAwait(false);
            // CancellationToken.None so the failure is still saved if the token trips while the
            // drill is failing.
            return await RecordAsync(job, source, progress.Run.Id, timer.Elapsed, archiveBytes, archiveId,
                VerificationResult.Failed, message, CancellationToken.None).ConfigureAwait(false);
        }
    }

    private async Task<(VerificationResult, string)> RecordAsync(
        JobDto job, string database, string runId, TimeSpan duration, long archiveBytes,
        string archiveId, VerificationResult result, string message, CancellationToken ct)
    {
        // A single timestamp is shared by the ledger entry and the job's summary, so the two
        // always agree.
        var when = DateTime.UtcNow;
        // A drill is checked per database, so its coverage is recorded per database: the ledger keeps each
        // database's own last pass and can say which of them has never been drilled at all.
        await _drills.RecordAsync(new DrillCoverageDto
        {
            JobId = job.Id,
            DatabaseName = database,
            RunId = runId,
            WhenUtc = when,
            Result = result,
            Duration = duration,
            ArchiveBytes = archiveBytes,
            ArtifactId = archiveId,
            Message = message,
        }, ct).ConfigureAwait(false);

        // The job keeps only the newest drill outcome, whichever database it covered. The
        // per-database history lives in the drill ledger.
        job.Drill.LastRunUtc = when;
        job.Drill.LastResult = result;
        job.Drill.LastMessage = message;
        await _jobs.SaveAsync(job, ct).ConfigureAwait(false);
        return (result, message);
    }

    private static async Task CleanUpAsync(
        IBackupProvider provider, ConnectionDto connection, string password, string scratch,
        RunProgress progress, CancellationToken ct)
    {
        try
        {
            // Drop failures are logged and swallowed, so a leftover scratch database never
            // replaces the drill's real result. The next drill's existence check will refuse that
            // name until it is removed.
            await provider.DropDatabaseAsync(connection, password, scratch, ct).ConfigureAwait(false);
            progress.Log(LogLevel.Trace, "Scratch database " + scratch + " dropped.");
        }
        catch (Exception ex)
        {
            progress.Log(LogLevel.Warning,
                $"The scratch database {scratch} could not be dropped ({ex.Message}). Remove it manually.");
        }
    }

    // ─── file jobs: restore the newest backup set into an isolated scratch folder ─────────────────────

    private async Task<(VerificationResult, string)> RunFileDrillAsync(
        JobDto job, RunProgress progress, CancellationToken ct)
    {
        var set = job.Files.Name;
        progress.Run.PrimaryDatabase = set;
        if (FileRestores is null)
        {
            return (VerificationResult.Inconclusive, "File restore drills are not available in this host.");
        }

        // The folder is named by run id, so concurrent runs never share it, and a retry of the
        // same run reuses and overwrites the same folder.
        var scratch = Path.Combine(Paths.TempFolder, "drill-" + progress.Run.Id);
        var timer = System.Diagnostics.Stopwatch.StartNew();
        progress.Log(LogLevel.Info,
            "Restore drill: restoring the newest backup of " + set + " into a scratch folder");

        try
        {
            // The restore stops after FileDrillBytes, so only the first part of a large archive is
            // read back.
            var outcome = await FileRestores!.RunAsync(
                job,
                new FileRestoreRequestDto { JobId = job.Id },
                progress,
                finishRun: false,
                sampleBytes: FileDrillBytes,
                drillFolder: scratch,
                ct).ConfigureAwait(false);

            // A restore that produced no files counts as a failure, even with zero failures.
            var passed = outcome.Failed == 0 && outcome.Restored > 0;
            var message = passed
                ? $"Restore drill passed — {outcome.Restored:N0} files ({ByteSize.Format(outcome.Bytes)}) " +
                  $"restored from {(outcome.Steps > 1 ? "the full and differential" : "the newest backup")} " +
                  "and every one matched its SHA-256."
                : $"Restore drill FAILED: {outcome.Failed:N0} of {outcome.Restored + outcome.Failed:N0} " +
                  "files could not be restored intact.";
            progress.Log(passed ? LogLevel.Success : LogLevel.Error, message);

            return await RecordAsync(job, set, progress.Run.Id, timer.Elapsed, outcome.Artifact.SizeBytes,
                outcome.Artifact.Id,
                passed ? VerificationResult.Passed : VerificationResult.Failed, message, ct)
                .ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // Cancellation is not recorded. The finally block still removes the scratch folder.
            throw;
        }
        catch (Exception ex)
        {
            var message = "Restore drill FAILED: " + ex.Message;
            progress.Log(LogLevel.Error, message);
            return await RecordAsync(job, set, progress.Run.Id, timer.Elapsed, 0, "",
                VerificationResult.Failed, message, CancellationToken.None).ConfigureAwait(false);
        }
        finally
        {
            try
            {
                // Only I/O and access errors are absorbed. Any other exception from the delete
                // propagates past the recorded result.
                if (Directory.Exists(scratch))
                {
                    Directory.Delete(scratch, recursive: true);
                }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                progress.Log(LogLevel.Warning,
                    $"The drill's scratch folder {scratch} could not be removed ({ex.Message}); the temp sweeper will.");
            }
        }
    }

    /// <summary>
    /// Why rebuilding into the scratch database name would be wrong, or null when it is safe.
    /// A drill drops its scratch database when it finishes, so a name that matches a database the job
    /// backs up would destroy that database — and a name that already exists would be wiped before the
    /// drill ever knew it was there. Both are refused loudly rather than silently destroyed.
    /// </summary>
    private static async Task<string?> ScratchProblemAsync(
        JobDto job, IBackupProvider provider, ConnectionDto connection, string password, string source,
        string scratch, CancellationToken ct)
    {
        // A file database is the same database when its full path is.
        bool Same(string a, string b) =>
            job.Connection.Engine != DbEngine.Firebird
                ? string.Equals(a, b, StringComparison.OrdinalIgnoreCase)
                : string.Equals(Path.GetFullPath(a), Path.GetFullPath(b), StringComparison.OrdinalIgnoreCase);

        if (string.IsNullOrWhiteSpace(scratch))
        {
            return "The drill's scratch database name is empty. Set a name template such as " +
                "{db}_mirito_drill.";
        }

        // The source is checked on its own too, in case it is not listed in job.Databases.
        if (Same(scratch, source) || job.Databases.Any(d => Same(scratch, d)))
        {
            return $"The scratch name {scratch} is a database this job backs up. A drill drops its scratch " +
                "database afterwards, so it must be a name of its own — change the template, for example " +
                "to {db}_mirito_drill.";
        }

        // A file database's scratch is just another path beside the original. A file already at
        // that path (seen where the server is this machine) is refused like an existing database,
        // since a failed drill drops what is at its scratch path.
        if (job.Connection.Engine == DbEngine.Firebird)
        {
            return File.Exists(scratch)
                ? $"A database file already exists at {scratch}. The drill restores into that path and removes it afterwards, " +
                  "so it will not use one that is already there. Remove it yourself if it is a leftover, or change the scratch name."
                : null;
        }

        // When the connection test fails, the list cannot be read and no problem is reported. The
        // restore itself will then surface the connection error.
        var databases = await provider.TestConnectionAsync(connection, password, ct).ConfigureAwait(false);
        if (databases.Success && databases.Databases.Any(d => string.Equals(d.Name, scratch, StringComparison.OrdinalIgnoreCase)))
        {
            return $"A database named {scratch} already exists on {connection.Server}. The drill restores " +
                "into a scratch database and drops it afterwards, so it will not use one that is already " +
                "there — it may be real data, or a copy an earlier drill could not remove. Drop it " +
                "yourself if it is a leftover, or change the scratch name.";
        }

        return null;
    }

    /// <summary>
    /// The scratch name template rendered for a database. A file database's scratch sits beside the
    /// original, in the same folder and with the same extension.
    /// </summary>
    public static string ScratchNameFor(DbEngine engine, string template, string source)
    {
        if (engine != DbEngine.Firebird)
        {
            // A server names its scratch database; the drill drops it afterwards.
            return template.Replace("{db}", source);
        }

        // For example, the source C:\data\shop with the template {db}_drill becomes
        // C:\data\shop_drill.fdb. The source shop.fdb, which has no folder, becomes
        // shop_drill.fdb.
        var directory = Path.GetDirectoryName(source) ?? "";
        var stem = Path.GetFileNameWithoutExtension(source);
        var extension = Path.GetExtension(source);
        if (string.IsNullOrEmpty(extension))
        {
            extension = ".fdb";
        }

        var name = template.Replace("{db}", stem) + extension;
        return directory.Length > 0 ? Path.Combine(directory, name) : name;
    }

    private static JobDto CloneJobWithConnection(JobDto job, ConnectionDto connection)
    {
        // Round-trip through JSON so the clone cannot accidentally share mutable state.
        var clone = IpcJson.Deserialize<JobDto>(IpcJson.Serialize(job))!;
        clone.Connection = connection;
        return clone;
    }
}
