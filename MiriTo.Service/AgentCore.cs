using System.Collections.Concurrent;
using MiriTo.Contracts;
using MiriTo.Core.Diagnostics;
using MiriTo.Core.Storage;
using MiriTo.Core.Util;
using MiriTo.Engine.Pipeline;
using MiriTo.Engine.Providers;
using MiriTo.Engine.Scheduling;
using MiriTo.Engine.Security;
using MiriTo.Engine.Verification;

namespace MiriTo.Service;

/// <summary>
/// The single piece of state the agent owns: the database, the stores and the runners over
/// them, and the runs that are executing right now. The HTTP API, the scheduler and the
/// user interface all ask this object to do things, which means a backup started by the
/// schedule and one started from the browser are the same code path and cannot disagree about
/// what is running.
/// </summary>
public sealed class AgentCore
{
    /// <summary>
    /// Runs that are executing now, keyed by run id. A run is added when it is registered and
    /// removed by Release. Both the "already running" checks and the dashboard's live view read
    /// this.
    /// </summary>
    private readonly ConcurrentDictionary<string, RunProgress> _active = new();

    // Starting a backup checks whether the job is already running and then registers it as
    // running. The API, the scheduler and tray can ask within the same moment; without this
    // lock two of them could each see "not running" and start two copies of one job at once.
    private readonly object _startLock = new();
    /// <summary>
    /// The next log index for each run still in progress. Release removes a run's entry along with
    /// the run itself.
    /// </summary>
    private readonly ConcurrentDictionary<string, int> _logSequence = new();
    private readonly ChangeSignal _changes = new();

    // A fetch is a job, not a network request. Remote file systems can hold the listing open
    // for ages without producing the first record; a task awaited directly could therefore
    // keep a browser page and its request alive indefinitely. Each fetch carries its own
    // progress, so the page can show how far it has got.
    private readonly BackgroundFetches<MiriTo.Engine.Files.FileManifest> _fileListFetches =
        new(2, TimeSpan.FromMinutes(30), TimeSpan.FromMinutes(10));

    public AgentCore()
    {
        Database = new BrarevelDatabase();
        Secrets = new SecretStore(Database);
        KnownHosts.Current = new KnownHosts(new SecretKnownHostStore(Secrets));
        MiriTo.Engine.Destinations.CloudRestDestination.Secrets = Secrets;
        Jobs = new JobStore(Database, Secrets);
        Runs = new RunStore(Database);
        Artifacts = new ArtifactStore(Database);
        Shapes = new ShapeStore(Database);
        Drills = new DrillStore(Database);
        Readiness = new ReadinessStore(Database);
        Settings = new SettingsStore(Database, Secrets);
        Licences = new MiriTo.Core.Licensing.LicenceStore(Database);
        Licence = new MiriTo.Core.Licensing.LicenceService(Licences);
        Licence.Refresh();
        // The Application event log is opt-in through the licence gate. Every component logs
        // through this one seam, so the preference changes all of them together.
        MiriTo.Core.Diagnostics.AppLog.EventLogPolicy = () => Licence.Gate.EventLogIntegration;
        Email = new MiriTo.Engine.Notifications.EmailNotifier(Settings);
        Webhooks = new MiriTo.Engine.Notifications.WebhookNotifier(Secrets);
        Updates = new MiriTo.Engine.Notifications.UpdateChecker(Settings);
        BackupRunner = new BackupRunner(Jobs, Artifacts, Secrets, Settings, Shapes, Runs, Drills);
        RestoreRunner = new RestoreRunner(Artifacts, Secrets, Settings);
        DrillRunner = new RestoreDrillRunner(Jobs, Artifacts, Secrets, RestoreRunner, Drills);
        TableRestoreRunner = new MiriTo.Engine.Pipeline.TableRestoreRunner(Shapes, Secrets, RestoreRunner);
        FileRestoreRunner = new MiriTo.Engine.Files.FileRestoreRunner(Artifacts, Secrets, Settings, RestoreRunner);
        // A databaseless edition caps what one file-set backup covers; a paying edition leaves
        // the cap off. Read per run, so buying an edition takes effect without a restart.
        BackupRunner.FileSetByteLimit = () => Licence.Gate.MaxFileSetBytes;
        // Comparing one file-set run against the last costs a scan per deliverable, so it is
        // offered to server editions and above. Read per run, like the byte limit.
        BackupRunner.FileChangeAlerts = () => Licence.Gate.IsServerOrBetter;
        DrillRunner.FileRestores = FileRestoreRunner;
        ReadinessRunner = new ReadinessRunner(Secrets, Readiness);
        StartedUtc = DateTime.UtcNow;
    }

    public BrarevelDatabase Database { get; }
    public SecretStore Secrets { get; }
    public JobStore Jobs { get; }
    public RunStore Runs { get; }
    public ArtifactStore Artifacts { get; }
    public ShapeStore Shapes { get; }
    public DrillStore Drills { get; }
    public ReadinessStore Readiness { get; }
    public SettingsStore Settings { get; }
    public MiriTo.Core.Licensing.LicenceStore Licences { get; }
    public MiriTo.Core.Licensing.LicenceService Licence { get; }
    public MiriTo.Engine.Notifications.EmailNotifier Email { get; }
    public MiriTo.Engine.Notifications.WebhookNotifier Webhooks { get; }
    public MiriTo.Engine.Notifications.UpdateChecker Updates { get; }
    public BackupRunner BackupRunner { get; }
    public RestoreRunner RestoreRunner { get; }
    public RestoreDrillRunner DrillRunner { get; }
    public MiriTo.Engine.Pipeline.TableRestoreRunner TableRestoreRunner { get; }
    public MiriTo.Engine.Files.FileRestoreRunner FileRestoreRunner { get; }
    public ReadinessRunner ReadinessRunner { get; }
    public DateTime StartedUtc { get; }
    public string? LastError { get; private set; }

    public long Revision => _changes.Revision;
    public int ActiveRunCount => _active.Count;
    public IEnumerable<RunDto> ActiveRuns => _active.Values.Select(p => p.Run);
    public RunProgress? GetActive(string runId) => _active.TryGetValue(runId, out var run) ? run : null;

    /// <summary>
    /// Every change to runs or jobs bumps the revision. This wakes callers blocked in
    /// WaitForChangeAsync.
    /// </summary>
    public void Bump() => _changes.Bump();
    public Task<long> WaitForChangeAsync(long since, TimeSpan timeout, CancellationToken ct) => _changes.WaitAsync(since, timeout, ct);

    /// <summary>Starts backing a job up, refusing to start it twice at once.</summary>
    public RunProgress StartBackup(JobDto job, BackupKind kind, IReadOnlyList<string> databases, bool manual)
    {
        // The whole start is one critical section. If the run were only registered when the
        // task inside it began, two requests arriving together could both pass the "not
        // already running" check, and MiriTo would believe it was running two copies of one
        // job at once. Registering synchronously, before anything is awaited, closes that window.
        lock (_startLock)
        {
            // Only a run still marked Running counts. A finished run that is still registered
            // while it finalises does not block a new start.
            if (_active.Values.Any(p => p.Run.JobId == job.Id && p.Run.Status == RunStatus.Running))
                throw new InvalidOperationException($"\"{job.Name}\" is already running.");
            return StartBackupLocked(job, kind, databases, manual);
        }
    }

    private RunProgress StartBackupLocked(JobDto job, BackupKind kind, IReadOnlyList<string> databases, bool manual)
    {
        var run = new RunDto
        {
            Id = Guid.NewGuid().ToString("N"),
            JobId = job.Id,
            JobName = job.Name,
            Kind = kind,
            Status = RunStatus.Running,
            StartedUtc = DateTime.UtcNow,
            Manual = manual,
            PrimaryDatabase = databases.FirstOrDefault() ?? job.Databases.FirstOrDefault() ?? "",
        };

        // The run row goes into the database before the backup executes, so even a backup
        // killed mid-run by a power cut or a reboot leaves a record that it was running rather
        // than no record at all.
        Runs.CreateAsync(run).GetAwaiter().GetResult();

        var progress = new RunProgress(run);
        Attach(progress);
        // The run is registered only after its row exists and its change handler is attached. This
        // way the first log line already has a row to append to.
        _active[run.Id] = progress;
        progress.Log(LogLevel.Info, $"Job \"{job.Name}\" started ({(manual ? "manual trigger" : "scheduled")})");
        Bump();

        // The backup runs detached. The caller gets the progress object at once and follows the
        // run through it, and FinaliseAsync always follows, however the run ended.
        _ = Task.Run(async () =>
        {
            try
            {
                await BackupRunner.ExecuteAsync(job, kind, databases, progress, progress.Token);
            }
            catch (OperationCanceledException)
            {
                // progress.Complete() already recorded it.
            }
            catch (Exception ex)
            {
                // The error is recorded on the agent as well as logged. FinaliseAsync then marks
                // the still-running run as failed.
                LastError = ex.Message;
                AppLog.Error($"Backup job \"{job.Name}\" failed.", ex);
            }
            finally
            {
                await FinaliseAsync(job, progress);
            }
        });

        return progress;
    }

    /// <summary>Restores over an existing database, refusing to overlap another job of the same one.</summary>
    public RunProgress StartRestore(JobDto job, RestoreRequestDto request)
    {
        if (job.IsFileJob)
            throw new InvalidOperationException("This job backs up files. Use Restore files to put them back.");
        var targetCheck = TargetCredentialProblem(job, request.TargetServer, request.TargetPassword);
        // The credential check runs before any run row exists, so a refused request leaves no
        // trace in the history.
        if (targetCheck.Length > 0) throw new InvalidOperationException(targetCheck);
        var run = new RunDto
        {
            Id = Guid.NewGuid().ToString("N"),
            JobId = job.Id,
            JobName = job.Name,
            Kind = BackupKind.Full,
            Status = RunStatus.Running,
            StartedUtc = DateTime.UtcNow,
            Manual = true,
            PrimaryDatabase = request.DatabaseName,
            DestinationSummary = "restore",
        };

        var progress = ClaimRecovery(job, run);
        Bump();

        _ = Task.Run(async () =>
        {
            // The saved password is what the job's own server expects; a restore onto a
            // different server is refused before it gets that far rather than offered it.
            try
            {
                await RestoreRunner.ExecuteAsync(job, request, progress, true, progress.Token, !request.SkipRestoreCommands);
            }
            catch (OperationCanceledException) { /* already recorded */ }
            catch (Exception ex)
            {
                LastError = ex.Message;
                AppLog.Error($"Restore of {request.DatabaseName} failed.", ex);
            }
            finally
            {
                await SaveFinishedAsync(progress);
                Release(run.Id);
                Bump();
            }
        });

        return progress;
    }

    /// <summary>How recoverable each protected database is, and the drills that back that up.</summary>
    public RecoveryReportDto BuildRecoveryReport()
    {
        var jobs = Jobs.GetAll();
        var artifacts = new List<ArtifactDto>();
        foreach (var job in jobs) artifacts.AddRange(Artifacts.ForJob(job.Id));
        var drills = Drills.All();
        return new RecoveryReportDto
        {
            Databases = MiriTo.Core.Analytics.RecoveryPostureCalculator.Build(jobs, artifacts, drills, DateTime.UtcNow),
            Drills = drills,
        };
    }

    /// <summary>What is wrong with this machine's readiness to protect anything.</summary>
    public ReadinessReportDto BuildReadinessReport()
    {
        var jobs = Jobs.GetAll();
        return new ReadinessReportDto
        {
            Checks = Readiness.Latest(),
            Unprotected = MiriTo.Core.Analytics.ReadinessAnalyzer.Unprotected(jobs, Readiness.Inventory()),
        };
    }

    /// <summary>
    /// Adds newly appeared databases on the job's server to a job that asked for that, before
    /// it backs up, as far as the edition's database limit allows.
    /// </summary>
    public async Task<List<string>> AdoptNewDatabasesAsync(JobDto job, CancellationToken ct)
    {
        // A job that did not ask to protect new databases never changes here.
        if (!job.ProtectNewDatabases) return new List<string>();

        var jobs = Jobs.GetAll();
        var candidates = MiriTo.Core.Analytics.ReadinessAnalyzer
            .Unprotected(jobs, Readiness.Inventory())
            .Where(d => d.CanBackUp && string.Equals(d.Server, job.Connection.Server, StringComparison.OrdinalIgnoreCase))
            .Select(d => d.DatabaseName)
            .ToList();
        if (candidates.Count == 0) return new List<string>();

        // The edition caps how many databases one computer protects in all; room already
        // used by every job's databases counts against it.
        var protectedElsewhere  = jobs.Sum(j => j.Databases.Count);
        // An unlimited edition adopts every candidate. Otherwise only the room left is adopted.
        // For example, with a limit of 10 and 8 databases already configured across all jobs, 2 of
        // 5 candidates are adopted. When more are configured than the limit allows, Math.Max keeps
        // the room at 0 instead of going negative.
        var room                = Licence.Gate.MaxDatabases == int.MaxValue
                                ? candidates.Count
                                : Math.Max(0, Licence.Gate.MaxDatabases - protectedElsewhere);
        if (room == 0)
        {
            AppLog.Warn($"\"{job.Name}\" would adopt {candidates.Count} new database(s), but the licence " +
                        $"covers {Licence.Gate.MaxDatabases} in total and {protectedElsewhere} are already configured. " +
                        "They remain listed on the dashboard as unprotected.");
            return new List<string>();
        }
        // Candidates keep the order the analyzer returned, so the first ones in that order are the
        // ones adopted.
        var adopting = candidates.Take(room).ToList();

        foreach (var name in adopting) job.Databases.Add(name);
        await Jobs.SaveAsync(job, ct);

        AppLog.Info($"\"{job.Name}\" adopted {adopting.Count} new database(s): {string.Join(", ", adopting)}.");
        if (adopting.Count < candidates.Count)
            AppLog.Warn($"{candidates.Count - adopting.Count} further database(s) were left unprotected by " +
                        $"the edition's database limit.");
        Bump();
        return adopting;
    }

    /// <summary>
    /// Tests whether this job's newest archive restores and verifies. Runs alongside the
    /// job's backups rather than replacing them: it is about whether the archives are
    /// trustworthy, which is the one thing a successful backup does not answer.
    /// </summary>
    public RunProgress StartDrill(JobDto job)
    {
        var run = new RunDto
        {
            Id = Guid.NewGuid().ToString("N"),
            JobId = job.Id,
            JobName = $"{job.Name} — restore drill",
            Kind = BackupKind.Full,
            Status = RunStatus.Running,
            StartedUtc = DateTime.UtcNow,
            Manual = true,
            DestinationSummary = "restore drill",
            PrimaryDatabase = Drills.NextDatabase(job) ?? job.Databases.FirstOrDefault() ?? "",
            IsDrill = true,
        };

        var progress = ClaimRecovery(job, run);
        Bump();

        _ = Task.Run(async () =>
        {
            try
            {
                // Only the verdict, the first item of the drill's result, is used here.
                var verdict = (await DrillRunner.RunAsync(job, progress, progress.Token)).Item1;
                progress.Run.Verification = verdict;
                // The drill runner may already have completed the run itself, for example by
                // declining. Only a run still marked Running is completed from the verdict, so an
                // outcome it recorded is not overwritten.
                if (progress.Run.Status == RunStatus.Running)   // the drill may decline without a verdict
                    progress.Complete(verdict == VerificationResult.Passed ? RunStatus.Succeeded : RunStatus.Failed);
            }
            catch (OperationCanceledException) { /* already recorded */ }
            catch (Exception ex)
            {
                LastError = ex.Message;
                AppLog.Error($"Restore drill for \"{job.Name}\" failed.", ex);
                if (progress.Run.Status == RunStatus.Running) progress.Complete(RunStatus.Failed);
            }
            finally
            {
                await SaveFinishedAsync(progress);
                // The job is read again, so the notification follows its current settings.
                try { await NotifyAsync(Jobs.Get(job.Id) ?? job, progress); }
                finally { Release(run.Id); }
                Bump();
            }
        });

        return progress;
    }

    /// <summary>
    /// The tables an archive holds, alongside the tables in the live database where the
    /// engine supports reading them.
    /// </summary>
    public async Task<TableListDto> ListTablesAsync(string jobId, string database, DateTime? pointUtc, CancellationToken ct)
    {
        var job = Jobs.Get(jobId) ?? throw new InvalidOperationException("That job no longer exists.");

        IReadOnlyList<string>? live = null;
        if (MiriTo.Engine.Pipeline.TableRestoreRunner.Supports(job.Connection.Engine))
        {
            try
            {
                // Uses the job's saved password, since this reads the job's own server.
                var shape = await MiriTo.Engine.Providers.ShapeReader.ReadAsync(
                    job.Connection, Secrets.Get("job", job.Id, "password"), database, ct);
                // Only a read that worked counts as the live list. An unexpected failure must not
                // be flattened into the same shape as "that database has no tables right now".
                if (shape is not null)
                    live = new List<string>(shape.Tables.Select(t => t.Name));
            }
            catch (Exception ex)
            {
                // Not being able to read the live list is not a reason to refuse to look in
                // the archives.
                MiriTo.Core.Diagnostics.AppLog.Warn($"Could not read the live table list for {database}: {ex.Message}");
            }
        }

        return TableRestoreRunner.List(job, database, pointUtc, live);
    }

    /// <summary>Restores chosen tables from an archive into a database on another server, alongside what is there.</summary>
    public RunProgress StartTableRestore(JobDto job, TableRestoreRequestDto request)
    {
        var targetCheck = TargetCredentialProblem(job, request.TargetServer, request.TargetPassword);
        if (targetCheck.Length > 0) throw new InvalidOperationException(targetCheck);
        var run = new RunDto
        {
            Id = Guid.NewGuid().ToString("N"),
            JobId = job.Id,
            JobName = job.Name,
            Kind = BackupKind.Full,
            Status = RunStatus.Running,
            StartedUtc = DateTime.UtcNow,
            Manual = true,
            PrimaryDatabase = request.DatabaseName,
            DestinationSummary = "table recovery",
        };

        var progress = ClaimRecovery(job, run);
        Bump();

        _ = Task.Run(async () =>
        {
            try
            {
                await TableRestoreRunner.ExecuteAsync(job, request, progress, progress.Token);
            }
            catch (OperationCanceledException)
            {
                // A cancellation that did not already record an outcome is recorded as Cancelled,
                // instead of being left Running.
                if (progress.Run.Status == RunStatus.Running) progress.Complete(RunStatus.Cancelled);
            }
            catch (Exception ex)
            {
                LastError = ex.Message;
                AppLog.Error($"Table recovery from {request.DatabaseName} failed.", ex);
                progress.Log(LogLevel.Error, $"FAILED: {ex.Message}");
                if (progress.Run.Status == RunStatus.Running) progress.Complete(RunStatus.Failed);
            }
            finally
            {
                await SaveFinishedAsync(progress);
                Release(run.Id);
                Bump();
            }
        });

        return progress;
    }

    /// <summary>
    /// Recovers chosen files and folders from a file-system job's backup set. Runs alongside
    /// the job's backups rather than replacing them, as a table recovery and a restore drill do.
    /// </summary>
    public RunProgress StartFileRestore(JobDto job, FileRestoreRequestDto request)
    {
        if (!job.IsFileJob)
            throw new InvalidOperationException($"\"{job.Name}\" backs up databases, not files.");
        // The target is validated before a run row is created, so an invalid request is refused
        // without being recorded.
        MiriTo.Engine.Files.FileRestoreRunner.ValidateTarget(request);
        var run = new RunDto
        {
            Id = Guid.NewGuid().ToString("N"),
            JobId = job.Id,
            JobName = job.Name,
            Kind = BackupKind.Full,
            Status = RunStatus.Running,
            StartedUtc = DateTime.UtcNow,
            Manual = true,
            PrimaryDatabase = job.Files.Name,
            DestinationSummary = "restore files",
        };

        var progress = ClaimRecovery(job, run);
        Bump();

        _ = Task.Run(async () =>
        {
            try
            {
                await FileRestoreRunner.ExecuteAsync(job, request, progress, progress.Token);
            }
            catch (OperationCanceledException)
            {
                if (progress.Run.Status == RunStatus.Running) progress.Complete(RunStatus.Cancelled);
            }
            catch (Exception ex)
            {
                LastError = ex.Message;
                AppLog.Error($"File restore for \"{job.Name}\" failed.", ex);
                if (progress.Run.Status == RunStatus.Running) progress.Complete(RunStatus.Failed);
            }
            finally
            {
                await SaveFinishedAsync(progress);
                Release(run.Id);
                Bump();
            }
        });

        return progress;
    }

    /// <summary>
    /// The contents of one folder within a backup. Reads the set's manifest rather than walking
    /// it, because a deliverable can hold a hundred million files and the screen asks for one
    /// folder at a time.
    /// </summary>
    public async Task<FileListDto> ListFilesAsync(JobDto job, FileListRequestDto request, CancellationToken ct)
    {
        // The key is the job and the archive. Browsing different folders of the same archive
        // shares one manifest fetch.
        var key = job.Id + "|" + request.ArtifactId;
        var fetch = _fileListFetches.GetOrStart(
            key,
            () => new RunProgress(new RunDto { Id = "browse-" + Guid.NewGuid().ToString("N")[..8], JobId = job.Id }),
            (progress, token) => FileRestoreRunner.ManifestForAsync(job, request.ArtifactId, token, progress));
        // The request waits at most two seconds. After that it reports the fetch as still pending,
        // and the page asks again while the fetch carries on in the background under the same key.
        await Task.WhenAny(fetch.Task, Task.Delay(TimeSpan.FromSeconds(2), ct));
        if (!fetch.Task.IsCompleted)
            return new FileListDto
            {
                Folder = request.Folder,
                Pending = true,
                PendingPercent = fetch.Progress.Run.PercentComplete,
                PendingMessage = fetch.Progress.Run.Log.LastOrDefault()?.Text ?? "Fetching the file list",
            };

        // Once finished, the fetch is forgotten, so the next request for this job and archive
        // starts a fresh one. A failed or timed-out result is not served again.
        _fileListFetches.Forget(key, fetch);
        if (fetch.TimedOut)
            throw new InvalidOperationException(
                $"Fetching the file list was stopped after {fetch.Timeout.TotalMinutes:0} minutes. " +
                "Check that the destination is reachable, then try again.");

        return MiriTo.Engine.Files.FileBrowser.List(await fetch.Task, request.Folder, request.Search);
    }

    /// <summary>
    /// What a file-system backup of the job would cover and skip, measured now rather than at the
    /// next run. Only the selection is walked.
    /// </summary>
    public FileEstimateDto EstimateFiles(JobDto job, CancellationToken ct)
    {
        var set = job.Files;
        // A credential the operator typed into this form is used for the connection; the stored
        // one is used when the form leaves it out, because an edit form that cannot show a
        // secret also cannot send it back. But only for the same server and login: resending the
        // saved password to whatever server a pasted JSON document names would turn an estimate
        // into something that exfiltrates credentials.
        var stored = string.IsNullOrEmpty(job.Id) ? null : Jobs.Get(job.Id);
        var sharePassword = EstimateSharePassword(
            job, stored, () => Secrets.Get("job", stored!.Id, "share-password"));
        var settings = Settings.Get();

        // The shares are connected before the scan, so a job that protects one is measured for
        // what it would really back up.
        using var _ = MiriTo.Engine.Files.FileSetScanner.ConnectShares(set, sharePassword, (_, _) => { });
        var selection = new MiriTo.Engine.Files.FileSelection(
            set.Excludes, MiriTo.Engine.Pipeline.BackupRunner.ExcludedRootsFor(job, Paths.TempFolder,
                settings));
        var scan = MiriTo.Engine.Files.FileSetScanner.Scan(set, selection, ct);

        return new FileEstimateDto
        {
            Files = scan.Files.Count,
            Bytes = scan.Bytes,
            Folders = scan.Folders,
            Problems = scan.Skipped.Take(10).Select(s => $"{s.Path}: {s.Reason}").ToList(),
            Truncated = scan.Skipped.Count > 10,
        };
    }

    /// <summary>
    /// The credential a file-set estimate may use: the one typed into the form, or the job
    /// already on disk's, and only when both belong to the same server and login as the
    /// request.
    /// </summary>
    public static string? EstimateSharePassword(JobDto job, JobDto? stored, Func<string?> storedPassword)
    {
        // A password typed into the form always wins, whatever server it is for, since the
        // operator supplied it for this request.
        if (job.Files.SharePassword is not null) return job.Files.SharePassword;
        if (stored is null || !stored.IsFileJob) return null;
        var password = storedPassword();
        // An empty stored password is treated as having none.
        if (string.IsNullOrEmpty(password)) return null;
        // The stored password is lent only when the shared rule finds no problem. An empty string
        // means the server and login match the stored job.
        return MiriTo.Service.Ipc.FileSetRules.ShareCredentialProblem(job, stored, true) == ""
            ? password : null;
    }

    /// <summary>Asks a running backup to stop. It stops at its next checkpoint, not mid-copy.</summary>
    public bool StopRun(string runId)
    {
        // An unknown id, or a run that has already been released, returns false without further
        // action.
        if (!_active.TryGetValue(runId, out var progress)) return false;
        progress.Cancel();
        return true;
    }

    private void Attach(RunProgress progress)
    {
        progress.Changed += (p, line) =>
        {
            if (line is not null)
            {
                // Log lines are numbered per run, starting at 0 for the first line and adding one
                // for each after it, so a run's log can be read back in order even though each
                // append is a separate, unawaited write. For example, three lines are stored as 0,
                // 1 and 2.
                var index = _logSequence.AddOrUpdate(p.Run.Id, 0, (_, current) => current + 1);
                _ = Runs.AppendLogAsync(p.Run.Id, index, line);
            }
            else
            {
                _ = Runs.UpdateAsync(p.Run);
            }
            Bump();
        };
    }

    private async Task FinaliseAsync(JobDto job, RunProgress progress)
    {
        try
        {
            // A run that reaches this point still marked Running ended without recording an
            // outcome, for example after an unexpected exception. It is recorded as failed so it
            // is never left looking active.
            if (progress.Run.Status == RunStatus.Running) progress.Complete(RunStatus.Failed);
            await Runs.UpdateAsync(progress.Run);

            // The job is read again, so a schedule edited while the backup ran decides the next run.
            var current = Jobs.Get(job.Id);
            if (current is not null)
            {
                // The next time is computed from local time, because schedules are calculated in
                // local time. It is stored as UTC. A job whose schedule gives no next time is
                // stored with none.
                var next = ScheduleCalculator.Next(current.Schedule, DateTime.Now);
                await Jobs.UpdateRunStateAsync(current.Id, progress.Run.FinishedUtc, progress.Run.Status,
                    next?.WhenLocal.ToUniversalTime(), next?.Kind ?? BackupKind.Full);
            }

            await NotifyAsync(current ?? job, progress);
        }
        finally
        {
            // Release runs even when saving or notifying throws. Otherwise the job would stay
            // registered as running, and every later start would be refused.
            Release(progress.Run.Id);
        }
    }

    // Tells the operator how a run ended, by email and by webhook. A notification that cannot
    // be sent is recorded in the run's log rather than failing the run.
    private async Task NotifyAsync(JobDto job, RunProgress progress)
    {
        try
        {
            await Email.SendRunReportAsync(job, progress.Run, CancellationToken.None);
            if (job.Email.Enabled) progress.Log(LogLevel.Trace, "Run report emailed.");
        }
        catch (Exception ex)
        {
            progress.Log(LogLevel.Warning, $"Could not send the run report email: {MiriTo.Engine.Notifications.MailServiceAdvice.CauseOf(ex.Message)}");
            if (MiriTo.Engine.Notifications.MailServiceAdvice.HasRemedy(ex.Message))
                progress.Log(LogLevel.Warning, "MiriTo can send run reports through your own mail server instead — see Settings → Email notifications. The full reason is in the application log.");
            await Runs.UpdateAsync(progress.Run);
        }

        try
        {
            await Webhooks.SendRunReportAsync(job, progress.Run);
            if (job.Webhook.Enabled)
                progress.Log(LogLevel.Trace, "Run outcome posted to the webhook.");
        }
        catch (Exception ex)
        {
            progress.Log(LogLevel.Warning, $"Could not post the run outcome to the webhook: {ex.Message}");
            await Runs.UpdateAsync(progress.Run);
        }
    }

    /// <summary>
    /// Registers a restore, table recovery, file restore or drill, refusing to start one while
    /// another of these is running for the same job.
    /// </summary>
    private RunProgress ClaimRecovery(JobDto job, RunDto run)
    {
        // The same lock as StartBackup, so a recovery and a backup cannot both pass their checks
        // and register at once. Only drills, restores, table recoveries and file restores count as
        // a clash here. A backup of the same job may run alongside one of them.
        lock (_startLock)
        {
            // A run is recognised as a recovery by IsDrill, or by a DestinationSummary that begins
            // with "restore" or "table". Those are the summaries given by StartRestore,
            // StartFileRestore, StartDrill and StartTableRestore. Changing one of those strings
            // changes what counts as overlapping.
            if (_active.Values.Any(p => p.Run.JobId == job.Id &&
                                        p.Run.Status == RunStatus.Running &&
                                        (p.Run.IsDrill ||
                                         p.Run.DestinationSummary.StartsWith("restore", StringComparison.Ordinal) ||
                                         p.Run.DestinationSummary.StartsWith("table", StringComparison.Ordinal))))
                throw new InvalidOperationException(
                    $"A restore or drill of \"{job.Name}\" is already running. Wait for it to finish.");

            // The row is written synchronously inside the lock. This way the run exists in the
            // database before it appears in _active, and before any work starts.
            Runs.CreateAsync(run).GetAwaiter().GetResult();
            var progress = new RunProgress(run);
            Attach(progress);
            _active[run.Id] = progress;
            return progress;
        }
    }

    private void Release(string runId)
    {
        _active.TryRemove(runId, out _);
        _logSequence.TryRemove(runId, out _);
        Bump();
    }

    private async Task SaveFinishedAsync(RunProgress progress)
    {
        try
        {
            await Runs.UpdateAsync(progress.Run);
        }
        catch (Exception ex)
        {
            AppLog.Error($"Could not save the result of run {progress.Run.Id}.", ex);
        }
    }

    /// <summary>
    /// Recomputes when every job would next run, so the dashboard and tray are not left with
    /// yesterday's answer after a schedule is edited.
    /// </summary>
    public async Task RefreshScheduleAsync(CancellationToken ct = default)
    {
        foreach (var job in Jobs.GetAll())
        {
            // A disabled job, or one not ready to run, is given no next run time. Its last run
            // time and status are written back unchanged.
            var next = job.Enabled && job.IsReadyToRun
                ? ScheduleCalculator.Next(job.Schedule, DateTime.Now) : null;
            await Jobs.UpdateRunStateAsync(job.Id, job.LastRunUtc, job.LastStatus, next?.WhenLocal.ToUniversalTime(), next?.Kind ?? BackupKind.Full, ct);
        }
        Bump();
    }

    // --- recovery -----------------------------------------------------------------------

    public RestoreChainDto BuildChain(string jobId, string databaseName, DateTime targetUtc)
        => MiriTo.Engine.Chain.BackupChainResolver.Build(Artifacts.ForJob(jobId), databaseName, targetUtc);

    /// <summary>Everything an archive could be restored to, newest first.</summary>
    public List<ArtifactDto> Timeline(string jobId, string databaseName)
        => MiriTo.Engine.Chain.BackupChainResolver.Timeline(Artifacts.ForJob(jobId), databaseName);

    /// <summary>
    /// What the visible backup chain has actually been shown to support. Bringing it to the
    /// agent is what lets the job form and the restore dialog agree about a database.
    /// </summary>
    public RestorePointsDto RestorePoints(string jobId, string databaseName)
    {
        // Only the newest 2000 runs of the job are considered.
        var runs = Runs.GetHistory(jobId, 2000);
        var artifacts = Artifacts.ForJob(jobId);
        return MiriTo.Core.Analytics.RestorePointRating.Build(
            jobId, databaseName, artifacts, runs, Drills.ForJob(jobId),
            Shapes.ForRuns(runs.ConvertAll(r => r.Id)), DateTime.UtcNow);
    }

    /// <summary>
    /// The shared places this machine's own runs write to, which the surrounding estate can be
    /// read from. These are offered as suggestions; nothing is added silently.
    /// </summary>
    public List<FleetSourceDto> FleetSources()
    {
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var list = new List<FleetSourceDto>();
        foreach (var job in Jobs.GetAll())
        foreach (var destination in job.Destinations.Where(d => d.Enabled))
        {
            // The same kind of destination at the same place, used by several jobs, is offered once.
            if (!seen.Add($"{destination.Kind}|{destination.Target}")) continue;
            list.Add(new FleetSourceDto
            {
                DestinationId = destination.Id,
                Label = destination.DisplayName,
                Target = MiriTo.Core.Security.CredentialRedaction.Redact(destination.Target),
                JobName = job.Name,
                CanEnumerate = MiriTo.Engine.Destinations.ListingSupport.CanEnumerate(destination.Kind),
                Why = MiriTo.Engine.Destinations.ListingSupport.Explain(destination.Kind),
            });
        }
        // Listable ones first; an unlistable destination is still in the list, because seeing
        // that it is excluded and why is worth more than not seeing it at all.
        return list
            .OrderByDescending(s => s.CanEnumerate)
            .ThenBy(s => s.Target, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// Reads whatever fleet status documents other machines have left in <paramref name="destinationId"/>.
    /// Nothing here asks the instance; it only lists and reads files.
    /// </summary>
    public async Task<FleetReportDto> ReadFleetAsync(string destinationId, CancellationToken ct)
    {
        var destinations = Jobs.GetAll().SelectMany(j => j.Destinations).Where(d => d.Enabled).ToList();

        // Without a chosen destination, the first one that can be listed is read.
        var chosen = string.IsNullOrWhiteSpace(destinationId)
            ? destinations.FirstOrDefault(d => MiriTo.Engine.Destinations.ListingSupport.CanEnumerate(d.Kind))
            : destinations.FirstOrDefault(d => d.Id == destinationId);

        if (chosen is null)
            return new FleetReportDto
            {
                ReadUtc = DateTime.UtcNow,
                Problem = destinations.Count == 0
                    ? "No job has a destination yet, so there is no shared storage to read an estate from."
                    : "None of this machine's destinations can be listed, so MiriTo cannot find status " +
                      "documents written by other machines. The fleet view needs a shared folder, network " +
                      "share, FTP site, bucket or container.",
            };

        // This machine's own name is passed so the reader can tell its own status documents from
        // other machines'.
        return await new MiriTo.Engine.Fleet.FleetReader(Secrets)
            .ReadAsync(chosen, Environment.MachineName, ct);
    }

    private string TargetCredentialProblem(JobDto job, string? targetServer, string? targetPassword)
        => MiriTo.Core.Security.CredentialBinding.TargetServerProblem(
            job, targetServer, targetPassword, Secrets.Has("job", job.Id, "password"));

    // A connection can mean trusting a server's identity for the first time -- that is
    // how SSH works, and down a tunnel it is easy to walk past without noticing.
    // So what was agreed is reported, changed or new, rather than left unsaid.
    /// <summary>
    /// Checks whether a server is reachable, using the password in the job, or the one saved
    /// for the job when the form does not carry one. The saved one belongs to the job's own
    /// server and login, and nothing else: the check is exactly a connection to a place the
    /// operator has named, so it may not be sent to one named in a pasted document.
    /// </summary>
    public async Task<TestConnectionResultDto> TestConnectionAsync(JobDto job, CancellationToken ct)
    {
        var password = job.Connection.Password;
        // The saved password is only considered when the form sent none and the job already
        // exists. An empty string from the form is used as given.
        if (password is null && !string.IsNullOrEmpty(job.Id) && Secrets.Has("job", job.Id, "password"))
        {
            var stored = Jobs.Get(job.Id);
            if (stored is null || !MiriTo.Core.Security.CredentialBinding.SameServer(stored.Connection, job.Connection))
                return new TestConnectionResultDto
                {
                    Success = false,
                    Message = "Enter the password to test this connection. The saved password belongs to " +
                              $"{(stored?.Connection.Server ?? "another server")}, and it is not sent to a " +
                              "different server, port or login until it is typed again.",
                };
            password = Secrets.Get("job", job.Id, "password");
        }

        var provider = ProviderFactory.Create(job.Connection.Engine);
        try
        {
            // When asked, the pinned identity is cleared before connecting, so this connection
            // accepts whatever identity the server now presents.
            await ForgetIdentityIfAskedAsync(job.Connection.TrustNewIdentity,
                SshTunnel.IdentityEndpoint(job.Connection), ct);
            return await provider.TestConnectionAsync(job.Connection, password, ct);
        }
        catch (Exception ex)
        {
            // Any failure becomes a result instead of an exception. IdentityChanged lets the form
            // offer to trust the new identity.
            return new TestConnectionResultDto { Success = false, Message = ex.Message, IdentityChanged = IsIdentityChange(ex) };
        }
    }

    private static async Task ForgetIdentityIfAskedAsync(bool asked, string? endpoint, CancellationToken ct)
    {
        // Nothing is forgotten unless the operator asked and the connection has an identity
        // endpoint, such as an SSH tunnel.
        if (!asked || endpoint is null) return;
        await KnownHosts.Current.ForgetAsync(endpoint, ct);
        MiriTo.Core.Diagnostics.AppLog.Warn($"The pinned identity of {endpoint} was cleared at the " +
            $"operator's request; the next connection will be trusted as presented.");
    }

    // The change can surface inside a provider's own exception, so the chain is searched
    // rather than assuming it is at the top.
    private static bool IsIdentityChange(Exception ex)
    {
        for (Exception? current = ex; current is not null; current = current.InnerException)
            if (current is MiriTo.Engine.Security.ServerIdentityChangedException) return true;
        return false;
    }

    /// <summary>
    /// Reaches a destination and runs the probe against it, using the credential in the
    /// request, or the saved one when the request carries none and names the same location.
    /// </summary>
    public async Task<DestinationTestResultDto> TestDestinationAsync(DestinationDto destination, CancellationToken ct)
    {
        // The saved credential is lent only to the destination it was saved for, at the
        // location it was saved for.
        var secret = destination.Secret;
        // As with connections, the saved secret is looked up only when the request carries none
        // and names an existing destination.
        if (secret is null && !string.IsNullOrEmpty(destination.Id)
            && Secrets.Has("dest", destination.Id, "secret"))
        {
            var stored = Jobs.GetAll().SelectMany(j => j.Destinations)
                             .FirstOrDefault(d => d.Id == destination.Id);
            // A test reaches only the place it names: a changed address gets nothing through
            // an existing destination's id.
            if (stored is null || !MiriTo.Core.Security.CredentialBinding.SameDestination(stored, destination))
                throw new InvalidOperationException(
                    "Enter the credential to test this destination. The saved one belongs to " +
                    $"{(stored is null ? "another destination" : stored!.Target)}, and it is not sent to a " +
                    "different location until it is entered again.");
            secret = Secrets.Get("dest", destination.Id, "secret");
        }
        // Only FTP destinations have a pinned identity that can be cleared here.
        if (destination.Kind == DestinationKind.Ftp)
            await ForgetIdentityIfAskedAsync(destination.TrustNewIdentity,
                MiriTo.Engine.Destinations.FtpDestination.IdentityEndpoint(destination), ct);
        return await MiriTo.Engine.Destinations.DestinationProbe.RunAsync(destination, secret, ct);
    }

    /// <summary>
    /// Releases the backups on hold for a database, back under the job's keep-count rule,
    /// without waiting for retention or editing the job.
    /// </summary>
    public async Task<int> ReleaseHoldsAsync(MiriTo.Contracts.ReleaseHoldsRequest request, CancellationToken ct)
    {
        var job = Jobs.Get(request.JobId)
                  ?? throw new InvalidOperationException("That job no longer exists.");
        // A mirror has no pinned archives. Granting means accepting its held change once. When
        // there is none to accept, 0 is returned.
        if (job.IsFileJob && job.Files.IsMirror)
        {
            // Not a hold at all: the change is simply not carried forward until this is granted.
            if (!MiriTo.Engine.Files.FileMirror.AcceptNextRun(job.Id)) return 0;
            AppLog.Info($"The change held on the mirror of \"{job.Name}\" was accepted at the operator's request; the next run mirrors it.");
            Bump();
            return 1;
        }
        // Every pinned archive of the database is unpinned. When nothing was pinned, 0 is returned
        // and no change is signalled.
        var held = Artifacts.ForDatabase(job.Id, request.DatabaseName).Where(a => a.Pinned).ToList();
        foreach (var artifact in held)
            await Artifacts.UnpinAsync(artifact.Id, ct);
        if (held.Count > 0)
        {
            AppLog.Info($"Released the hold on {held.Count} archive(s) of {request.DatabaseName} in \"{job.Name}\" " +
                        "at the operator's request. They now follow the job's retention.");
            Bump();
        }
        return held.Count;
    }

    /// <summary>
    /// Lists a destination that recorded no catalogue at all, and what each such archive is.
    /// This is read-only: nothing is downloaded and nothing is catalogued.
    /// </summary>
    public async Task<FindArchivesResult> FindArchivesAsync(FindArchivesRequest request, CancellationToken ct)
    {
        var (job, destination) = JobAndDestination(request.JobId, request.DestinationId);
        // The client is disposed when the method returns. OpenListableAsync has already checked
        // that this kind can be listed, which the cast relies on.
        await using var client = await OpenListableAsync(destination, ct);
        return await MiriTo.Engine.Recovery.ArchiveDiscovery.FindAsync(
            (MiriTo.Engine.Destinations.IListableDestination)client, job, Artifacts.ForDestination(destination.Id), ct);
    }

    /// <summary>
    /// Catalogues the chosen archives as this job's, so retention, restore and the dashboard deal with
    /// them however they were written. A zip is also checked to open with the password to hand.
    /// </summary>
    public async Task<ImportArchivesResult> ImportArchivesAsync(ImportArchivesRequest request, CancellationToken ct)
    {
        var (job, destination) = JobAndDestination(request.JobId, request.DestinationId);
        await using var client = await OpenListableAsync(destination, ct);

        // What is being imported is looked up again rather than taken from the request: the
        // client supplies only the paths it chose, and the facts recorded about each one are
        // the ones just read off the destination.
        var found = await MiriTo.Engine.Recovery.ArchiveDiscovery.FindAsync(
            (MiriTo.Engine.Destinations.IListableDestination)client, job, Artifacts.ForDestination(destination.Id), ct);
        // Paths are matched without regard to case. A path that discovery did not find again is
        // silently ignored.
        var chosen = new HashSet<string>(request.RemotePaths, StringComparer.OrdinalIgnoreCase);
        var selected = found.Archives.Where(a => chosen.Contains(a.RemotePath)).ToList();

        var result = new ImportArchivesResult
        {
            AlreadyCatalogued = selected.Count(a => a.AlreadyCatalogued),
        };

        // Archives already catalogued are counted but not added again, so importing the same
        // selection twice adds nothing the second time.
        foreach (var archive in selected.Where(a => !a.AlreadyCatalogued))
        {
            await Artifacts.AddAsync(MiriTo.Engine.Recovery.ArchiveDiscovery.ToArtifact(archive, job, destination), ct);
            result.Imported++;
        }

        // Only what the operator typed into this request is saved, and only when something was
        // typed; an empty value clears the saved one.
        if (request.ArchivePassword is not null)
            await Secrets.SetAsync("dest", destination.Id,
                "imported-archive-password",
                request.ArchivePassword.Length == 0 ? null : request.ArchivePassword, ct);

        // One of the chosen archives is checked, and only one: reading every archive means
        // downloading every archive.
        var sample = selected.OrderBy(a => a.SizeBytes).FirstOrDefault();
        // With nothing selected, PasswordWorks stays at its default and no download happens.
        if (sample is not null) (result.PasswordWorks, result.PasswordMessage) =
            await ProvePasswordAsync(client, destination, sample, ct);

        if (result.Imported > 0) Bump();
        return result;
    }

    /// <summary>
    /// Checks whether imported archives open with a password the service can supply on a
    /// restore. One archive is downloaded and its first entry is tried.
    /// </summary>
    private async Task<(bool? Works, string Message)> ProvePasswordAsync(
        MiriTo.Engine.Destinations.IBackupDestination client, DestinationDto destination,
        FoundArchiveDto sample, CancellationToken ct)
    {
        // Each check gets its own folder with a random suffix, so two checks running at once do
        // not overwrite each other's download.
        var folder = Path.Combine(Paths.TempFolder, "import-check-" + Guid.NewGuid().ToString("N")[..8]);
        Directory.CreateDirectory(folder);
        var file = Path.Combine(folder, Path.GetFileName(sample.RemotePath));
        try
        {
            await client.DownloadAsync(sample.RemotePath, file, null, ct);
            using var reader = MiriTo.Core.Archive.ZipArchiveReader.OpenFile(file);

            var entry = reader.Entries.FirstOrDefault();
            if (entry is null)
                return (false, $"{Path.GetFileName(file)} is empty.");
            // Only the first entry is examined. An unencrypted first entry is taken to mean the
            // archives need no password, which is reported as null, not as true.
            if (!entry.Encrypted)
                return (null, "The archives are not encrypted, so no password is needed.");

            // This installation's own password is always tried first. Index 0 in the result
            // therefore means it opened with that password.
            var candidates = new List<string> { await Settings.GetOrCreateArchivePasswordAsync(ct) };
            var supplied   = Secrets.Get("dest", destination.Id, "imported-archive-password");
            if (!string.IsNullOrEmpty(supplied)) candidates.Add(supplied);

            for (var i = 0; i < candidates.Count; i++)
            {
                // A wrong password moves on to the next candidate. Any other failure falls through
                // to the outer handler as "could not be checked".
                try { reader.OpenEntry(entry, candidates[i]).Dispose(); }
                catch (MiriTo.Core.Archive.WrongArchivePasswordException) { continue; }
                return (true, i == 0
                    ? "They open with this installation's own archive password."
                    : "The password you entered opens them.");
            }
            return (false,
                string.IsNullOrEmpty(supplied)
                    ? "They were written with a different archive password. Enter the one from the old " +
                      "server's recovery sheet, or they cannot be restored."
                    : "Neither this installation's password nor the one you entered opens them. Check " +
                      "the old server's recovery sheet.");
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // A download failure is not evidence that the password is wrong.
            return (null, $"The password could not be checked: {ex.Message}");
        }
        finally
        {
            // The scratch folder is removed on every path. An IOException is ignored so that
            // cleanup never hides the real outcome.
            try { Directory.Delete(folder, true); } catch (IOException) { }
        }
    }

    private (JobDto Job, DestinationDto Destination) JobAndDestination(string jobId, string destinationId)
    {
        var job = Jobs.Get(jobId) ?? throw new InvalidOperationException("That job no longer exists.");
        var destination = job.Destinations.FirstOrDefault(d => d.Id == destinationId)
                          ?? throw new InvalidOperationException("That destination is no longer part of the job.");
        return (job, destination);
    }

    /// <summary>
    /// Opens a destination that can be listed, or explains why it cannot.
    /// </summary>
    private async Task<MiriTo.Engine.Destinations.IBackupDestination> OpenListableAsync(
        DestinationDto destination, CancellationToken ct)
    {
        // Refused before any secret is read or any connection is made.
        if (!MiriTo.Engine.Destinations.ListingSupport.CanEnumerate(destination.Kind))
            throw new InvalidOperationException(
                $"MiriTo cannot search a {destination.DisplayName} destination for backups, because it " +
                "cannot list its contents. Download the archives to a folder and point a local-folder " +
                "destination at it, or use mirito-rescue scan on that folder.");

        var secret = Secrets.Get("dest", destination.Id, "secret");
        var client = MiriTo.Engine.Destinations.DestinationFactory.Create(destination, secret);
        await client.ConnectAsync(ct);
        return client;
    }
}
