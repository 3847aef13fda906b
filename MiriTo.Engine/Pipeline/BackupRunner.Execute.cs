using MiriTo.Contracts;
using MiriTo.Core.Util;
using MiriTo.Engine.Destinations;
using MiriTo.Engine.Providers;

namespace MiriTo.Engine.Pipeline;

public sealed partial class BackupRunner
{
    /// <summary>
    /// Runs one backup of a job: the before-command, every enabled destination, each database in
    /// turn (an empty list means every one the job covers) or the mirror of a file set, then
    /// retention, the recovery kit, the after-command and, once its result is set, the fleet status. The run ends
    /// Succeeded, Warning (something needs a look, or some databases failed), Failed (nothing was
    /// stored) or Cancelled; a failure before any database was tried is rethrown after it is recorded.
    /// </summary>
    public async Task ExecuteAsync(JobDto job, BackupKind kind, IReadOnlyList<string> databases, RunProgress progress, CancellationToken ct)
    {
        var settings = _settingsStore.Get();
        // A temp folder that is not a full path on this machine (the Windows default, elsewhere)
        // would land wherever the service was started; the app's own temp folder is used instead.
        var workRoot = Path.IsPathFullyQualified(settings.TempFolder) ? settings.TempFolder : Paths.TempFolder;
        // Each run gets its own folder, named by run id, so two runs never share files. The
        // finally block removes it whether the run succeeds, fails or is cancelled.
        var workFolder = Path.Combine(workRoot, "run-" + progress.Run.Id);
        // Only destinations that connected are listed here, and the finally block disposes exactly
        // these.
        var live = new List<(DestinationDto Config, IBackupDestination Client)>();
        var warned = false;
        try
        {
            Directory.CreateDirectory(workFolder);
            // A file set is one group, whatever the caller names.
            var wanted = job.IsFileJob ? new List<string> { job.Files.Name }
                : (databases.Count > 0 ? databases : job.Databases).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            // Databases named twice, in any letter case, were merged above. If the list is still
            // empty, the run fails here before any command or destination is touched.
            if (wanted.Count == 0)
                throw new InvalidOperationException("This job has no databases selected, so there is nothing to back up.");

            if (JobCommands.HasBefore(job.Commands))
            {
                // The command runs in the work folder, so the folder must exist before this point.
                var before = await JobCommands.RunAsync(job.Commands.Before, "before", JobCommands.TimeoutOf(job.Commands), workFolder, progress.Log, ct).ConfigureAwait(false);
                if (!before.Succeeded)
                {
                    // Throwing here is caught below: the run is recorded as Failed and rethrown.
                    // No destination has been opened yet.
                    if (job.Commands.StopIfBeforeFails)
                        throw new InvalidOperationException("The before-backup command failed, and this job stops when it does. Nothing was backed up.");
                    warned = true;
                    progress.Log(LogLevel.Warning, "The before-backup command failed; the backup goes ahead, as the job allows.");
                }
            }

            foreach (var config in job.Destinations.Where(d => d.Enabled))
            {
                IBackupDestination? client = null;
                try
                {
                    // A client that was created but failed to connect never reaches the live list,
                    // so the finally block would miss it. It is disposed in the catch below
                    // instead.
                    client = DestinationFactory.Create(config, _secrets.Get("dest", config.Id, "secret"));
                    await client.ConnectAsync(ct).ConfigureAwait(false);
                    live.Add((config, client));
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    warned = true;
                    progress.Log(LogLevel.Error, $"{config.DisplayName} could not be reached: {Describe(ex)}");
                    if (client is not null) await client.DisposeAsync().ConfigureAwait(false);
                }
            }
            // Two messages cover two cases: destinations are enabled but none could be reached, or
            // no destination is enabled at all.
            if (live.Count == 0)
                throw new InvalidOperationException(job.Destinations.Any(d => d.Enabled)
                    ? "None of this job's destinations could be reached, so nothing was backed up."
                    : "This job has no destination to back up to.");
            progress.Run.DestinationSummary = string.Join(", ", live.Select(d => d.Config.DisplayName));
            // The bar reaches 2% once destinations are connected. The work then fills it up to 92%
            // (95% for a mirror), and it is set to 95% afterwards.
            progress.SetPercent(2);

            // A missing secret becomes an empty password, not null.
            var connectionPassword = job.IsFileJob
                ? _secrets.Get("job", job.Id, "share-password") ?? ""
                : _secrets.Get("job", job.Id, "password") ?? "";

            int stored = 0, failed = 0;
            // A mirror run skips retention and the recovery kit.
            if (job.IsFileJob && job.Files.IsMirror)
            {
                var row = new RunDatabaseDto { Name = job.Files.Name, Status = RunStatus.Running, DestinationCount = live.Count };
                progress.Run.Databases.Add(row);
                try
                {
                    var result = await MirrorAsync(job, connectionPassword, workFolder, settings, live, progress, 2, 95, ct).ConfigureAwait(false);
                    Record(row, result, progress);
                    warned |= result.HadWarning;
                    stored++;
                }
                catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
                {
                    // A cancellation from this run's token escapes to the Cancelled handler. Any
                    // other exception, including an OperationCanceledException the token did not
                    // cause, counts as this one group failing.
                    Fail(row, ex, progress);
                    failed++;
                }
            }
            else
            {
                // The archive password is fetched, or created, only when encryption is on;
                // otherwise it stays null.
                var archivePassword = settings.EncryptArchives ? await _settingsStore.GetOrCreateArchivePasswordAsync(ct).ConfigureAwait(false) : null;
                var provider = ProviderFactory.Create(job.Connection.Engine);
                if (!provider.Supports(kind))
                {
                    warned = true;
                    progress.Log(LogLevel.Warning, $"{job.EngineLabel} cannot take a {Describe(kind)} backup here, so this run takes a full backup instead.");
                    // The downgrade is written to the run as well, so its record shows a full
                    // backup.
                    kind = BackupKind.Full;
                    progress.Run.Kind = kind;
                }

                // Multiplying before dividing makes the last share end at exactly 92%. For
                // example, with 7 databases the first share is 2–14 and the second is 14–27.
                for (var i = 0; i < wanted.Count; i++)
                {
                    // Checked between databases, so a cancel never starts the next one.
                    ct.ThrowIfCancellationRequested();
                    var database = wanted[i];
                    var row = new RunDatabaseDto { Name = database, Status = RunStatus.Running, DestinationCount = live.Count };
                    progress.Run.Databases.Add(row);
                    try
                    {
                        // Each database gets an equal share of 2–92% of the bar.
                        var result = await BackupOneAsync(job, provider, connectionPassword, database, kind, workFolder, archivePassword, settings, live, progress,
                            2 + i * 90 / wanted.Count, 2 + (i + 1) * 90 / wanted.Count, ct).ConfigureAwait(false);
                        Record(row, result, progress);
                        warned |= result.HadWarning;
                        stored++;
                    }
                    catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
                    {
                        Fail(row, ex, progress);
                        failed++;
                    }
                }

                // Only what was stored is subject to retention and listed in the recovery kit.
                if (stored > 0)
                {
                    // Retention returns true when something needs a warning.
                    warned |= await ApplyRetentionAsync(job, live, progress, ct).ConfigureAwait(false);
                    await WriteRecoveryKitAsync(job, live, settings, progress, ct).ConfigureAwait(false);
                }
            }
            progress.SetPercent(95);

            if (JobCommands.HasAfter(job.Commands))
            {
                var after = await JobCommands.RunAsync(job.Commands.After, "after", JobCommands.TimeoutOf(job.Commands), workFolder, progress.Log, ct).ConfigureAwait(false);
                // A failing after-command only warns. It runs even when every database failed.
                warned |= !after.Succeeded;
            }

            // Failed means nothing was stored; any failed database or warning turns a success into
            // Warning.
            var status = stored == 0 ? RunStatus.Failed
                : failed > 0 || warned ? RunStatus.Warning
                : RunStatus.Succeeded;
            progress.Complete(status);
            await PublishFleetStatusAsync(live, settings, progress, ct).ConfigureAwait(false);
            progress.Log(status switch
            {
                RunStatus.Succeeded => LogLevel.Success,
                RunStatus.Warning => LogLevel.Warning,
                _ => LogLevel.Error,
            }, status switch
            {
                RunStatus.Succeeded => $"Backup complete: {Plural(stored)} stored, {ByteSize.Format(progress.Run.SizeBytes)} in all.",
                RunStatus.Warning => $"Backup finished with warnings: {Plural(stored)} stored" + (failed > 0 ? $", {Plural(failed)} failed" : "") + " — see the log above.",
                _ => $"Backup FAILED: none of the {Plural(failed)} was stored.",
            });
        }
        catch (OperationCanceledException)
        {
            progress.Complete(RunStatus.Cancelled);
            progress.Log(LogLevel.Warning, "Backup cancelled. Archives already stored are kept and catalogued.");
            throw;
        }
        catch (Exception ex)
        {
            progress.Complete(RunStatus.Failed);
            progress.Log(LogLevel.Error, "Backup FAILED: " + Describe(ex));
            throw;
        }
        finally
        {
            foreach (var (_, client) in live)
            {
                // Each close has its own try, so one failure neither stops the others nor replaces
                // the exception already leaving the method.
                try { await client.DisposeAsync().ConfigureAwait(false); }
                catch (Exception ex) { progress.Log(LogLevel.Trace, "Closing a destination: " + ex.Message); }
            }
            TryCleanUp(workFolder, progress);
        }
    }

    private static void Record(RunDatabaseDto row, DatabaseResult result, RunProgress progress)
    {
        row.Status = result.HadWarning ? RunStatus.Warning : RunStatus.Succeeded;
        row.SizeBytes = result.ArchiveBytes;
        row.StoredOn = result.StoredOn;
        // The run's total counts only archives that were stored.
        progress.Run.SizeBytes += result.ArchiveBytes;
    }

    private static void Fail(RunDatabaseDto row, Exception ex, RunProgress progress)
    {
        row.Status = RunStatus.Failed;
        row.Message = Describe(ex);
        progress.Log(LogLevel.Error, $"{row.Name} FAILED: {row.Message}");
    }

    private static string Plural(int databases) => databases == 1 ? "1 backup" : $"{databases} backups";
}
