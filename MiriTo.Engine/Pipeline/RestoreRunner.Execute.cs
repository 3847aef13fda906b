using MiriTo.Contracts;
using MiriTo.Core.Util;
using MiriTo.Engine.Providers;

namespace MiriTo.Engine.Pipeline;

public sealed partial class RestoreRunner
{
    /// <summary>
    /// Restores one database: the chain to the chosen point is fetched, checked against the
    /// SHA-256 recorded for each archive, unpacked with each password in turn, optionally
    /// verified, and handed to the engine; then the job's restore SQL and commands run.
    /// </summary>
    /// <param name="startIfReady">
    /// Close the run when the restore has finished, as Succeeded, Warning, Failed or Cancelled.
    /// A caller that restores as one step of its own work (table recovery, a drill) leaves it
    /// open and decides the outcome itself.
    /// </param>
    /// <param name="runCommands">Run the job's before and after restore commands.</param>
    /// <param name="leaveLive">
    /// The restored database is put back into use. A throw-away copy is not, so the job's
    /// restore commands and its SQL for the restored database are left out.
    /// </param>
    public async Task ExecuteAsync(JobDto job, RestoreRequestDto request, RunProgress progress, bool startIfReady,
        CancellationToken ct, bool runCommands = true, bool leaveLive = true)
    {
        var settings = _settingsStore.Get();
        var workRoot = Path.IsPathFullyQualified(settings.TempFolder) ? settings.TempFolder : Paths.TempFolder;
        var workFolder = Path.Combine(workRoot, "restore-" + progress.Run.Id);
        string? restoreFolder = null;
        var warned = false;
        try
        {
            // A restore onto another server uses a copy of the connection, so the job keeps its own.
            var connection = job.Connection;
            if (!string.IsNullOrWhiteSpace(request.TargetServer) && !string.Equals(request.TargetServer.Trim(), connection.Server, StringComparison.OrdinalIgnoreCase))
            {
                connection = connection.Clone();
                connection.Server = request.TargetServer.Trim();
            }
            var password = string.IsNullOrEmpty(request.TargetPassword) ? _secrets.Get("job", job.Id, "password") ?? "" : request.TargetPassword;

            // Over the original, the backup goes back onto the name it was taken from.
            var target = request.Mode == RestoreMode.OverOriginal ? request.DatabaseName : request.NewDatabaseName.Trim();
            if (target.Length == 0)
                throw new InvalidOperationException("Give the restored database a name.");

            var chain = ResolveChain(_artifacts.ForJob(job.Id), request);
            if (chain.Steps.Count == 0)
                throw new InvalidOperationException(chain.Problem.Length > 0 ? chain.Problem : $"No backup of {request.DatabaseName} was found to restore from.");
            if (!chain.IsComplete)
            {
                warned = true;
                progress.Log(LogLevel.Warning, chain.Problem);
            }

            progress.Log(LogLevel.Info, $"Restoring {request.DatabaseName} as {target} on {connection.Server} from {chain.Steps.Count} backup(s)" +
                (request.PointInTimeUtc is { } point ? $", to {point.ToLocalTime():g}" : ""));
            var provider = ProviderFactory.Create(connection.Engine);
            Directory.CreateDirectory(workFolder);
            restoreFolder = RestoreFolderFor(connection.StagingPath, workFolder, progress.Run.Id);
            Directory.CreateDirectory(restoreFolder);
            var ours = await _settingsStore.GetOrCreateArchivePasswordAsync(ct).ConfigureAwait(false);

            // Fetching and unpacking share 0–60% of the bar, split evenly by step.
            var steps = new List<RestoreStep>();
            for (var i = 0; i < chain.Steps.Count; i++)
            {
                ct.ThrowIfCancellationRequested();
                var step = chain.Steps[i];
                var name = Path.GetFileName(step.RemotePath.Replace('\\', '/'));
                var archive = Path.Combine(workFolder, Paths.SafeFileName(name));
                var (source, client) = await OpenSourceAsync(job, step, ct).ConfigureAwait(false);
                try
                {
                    progress.Log(LogLevel.Info, $"Downloading {name} from {source.DisplayName} ({ByteSize.Format(step.SizeBytes)})");
                    await client.DownloadAsync(step.RemotePath, archive, progress.Slice(step.SizeBytes, i * 60 / chain.Steps.Count, (i + 1) * 60 / chain.Steps.Count), ct).ConfigureAwait(false);
                }
                finally
                {
                    await client.DisposeAsync().ConfigureAwait(false);
                }

                var checksum = await BackupRunner.ComputeSha256Async(archive, ct).ConfigureAwait(false);
                // An archive with no recorded checksum is not checked.
                if (!string.IsNullOrEmpty(step.Sha256) && !checksum.Equals(step.Sha256, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidDataException($"Checksum mismatch on {name} — the copy on {source.DisplayName} is not what MiriTo uploaded.");

                var extracted = await ExtractWithAnyAsync(archive, restoreFolder, PasswordsFor(ours, step, source), step.Encrypted, ct).ConfigureAwait(false);
                TryDelete(archive);
                steps.Add(new RestoreStep(extracted, step.Kind));
            }
            progress.SetPercent(60);

            var commands = job.RestoreCommands;
            var useCommands = runCommands && leaveLive && commands.Enabled;
            if (useCommands && JobCommands.HasBefore(ToCommands(commands)))
            {
                var before = await JobCommands.RunAsync(commands.Before, "before", JobCommands.TimeoutOf(commands.TimeoutSeconds), workFolder,
                    progress.Log, ct, "restore", CommandEnvironment(job, request, target, connection, null)).ConfigureAwait(false);
                if (!before.Succeeded)
                {
                    if (commands.StopIfBeforeFails)
                        throw new InvalidOperationException("The before-restore command failed, so nothing was restored.");
                    warned = true;
                }
            }

            if (request.Verify)
            {
                progress.Log(LogLevel.Info, "Verifying the backup before it is restored");
                foreach (var step in steps)
                {
                    var (result, detail) = await provider.VerifyBackupFileAsync(connection, password, step.LocalFile, progress.Log, ct).ConfigureAwait(false);
                    if (result == VerificationResult.Failed)
                        throw new InvalidDataException($"{Path.GetFileName(step.LocalFile)} did not verify: {detail}");
                    progress.Log(result == VerificationResult.Passed ? LogLevel.Success : LogLevel.Info, detail);
                }
            }
            progress.SetPercent(70);

            await provider.RestoreAsync(new RestoreContext
            {
                Connection = connection,
                Password = password,
                SourceDatabaseName = request.DatabaseName,
                TargetDatabaseName = target,
                Mode = request.Mode,
                Steps = steps,
                StopAtUtc = request.PointInTimeUtc,
                Log = progress.Log,
            }, ct).ConfigureAwait(false);
            progress.SetPercent(90);
            progress.Log(LogLevel.Success, $"{target} restored.");

            if (leaveLive && commands.Enabled && !string.IsNullOrWhiteSpace(commands.AfterSql))
            {
                try
                {
                    progress.Log(LogLevel.Info, "Running the SQL for the restored database");
                    await DatabaseSql.ExecuteScriptAsync(connection, password, target, commands.AfterSql, progress.Log, ct).ConfigureAwait(false);
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    // The database is restored; SQL that fails afterwards does not undo that.
                    warned = true;
                    progress.Log(LogLevel.Warning, "The SQL for the restored database failed: " + ex.Message);
                }
            }

            if (useCommands && JobCommands.HasAfter(ToCommands(commands)))
            {
                var after = await JobCommands.RunAsync(commands.After, "after", JobCommands.TimeoutOf(commands.TimeoutSeconds), workFolder,
                    progress.Log, ct, "restore", CommandEnvironment(job, request, target, connection, warned ? "warning" : "success")).ConfigureAwait(false);
                warned |= !after.Succeeded;
            }

            if (startIfReady)
            {
                progress.SetPercent(100);
                progress.Complete(warned ? RunStatus.Warning : RunStatus.Succeeded);
            }
        }
        catch (OperationCanceledException)
        {
            if (startIfReady)
            {
                progress.Complete(RunStatus.Cancelled);
                progress.Log(LogLevel.Warning, "Restore cancelled.");
            }
            throw;
        }
        catch (Exception ex)
        {
            if (startIfReady)
            {
                progress.Complete(RunStatus.Failed);
                progress.Log(LogLevel.Error, "Restore FAILED: " + BackupRunner.Describe(ex));
            }
            throw;
        }
        finally
        {
            TryRemove(restoreFolder);
            TryRemove(workFolder);
        }
    }

    /// <summary>The restore commands in the shape <see cref="JobCommands"/> tests.</summary>
    static CommandsDto ToCommands(RestoreCommandsDto commands) =>
        new() { Enabled = commands.Enabled, Before = commands.Before, After = commands.After };

    static void TryRemove(string? folder)
    {
        try { if (folder is not null && Directory.Exists(folder)) Directory.Delete(folder, true); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }
}
