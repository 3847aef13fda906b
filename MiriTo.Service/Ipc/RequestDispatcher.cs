/*
 * Routes each console request to the shared agent core by its method string, and turns the outcome
 * into an IpcResponse that echoes the request id. DispatchAsync wraps HandleAsync so that any
 * exception, including refusals raised through Refuse and licence checks, comes back as a failed
 * response carrying the exception message. Most cases deserialise a typed payload, call one core
 * service and serialise the result. The job save path is the exception: it runs a fixed sequence
 * of rule checks, the save and a schedule update, all under a one-slot semaphore. Calls to the
 * core's Bump follow the mutating cases once they succeed.
 */
using System.Text.Json;
using MiriTo.Contracts;
using MiriTo.Core.Diagnostics;
using MiriTo.Core.Licensing;
using MiriTo.Core.Security;
using MiriTo.Core.Storage;
using MiriTo.Core.Util;
using MiriTo.Engine.Files;
using MiriTo.Engine.Notifications;
using MiriTo.Engine.Scheduling;

namespace MiriTo.Service.Ipc;

/// <summary>
/// Executes one request from the console against the single in-process core.
///
/// <para>Results travel back as <see cref="IpcJson"/> elements.</para>
/// </summary>
public sealed class RequestDispatcher
{
    /// <summary>
    /// The single core that every case reads from and writes to. Apart from the save gate, the
    /// dispatcher keeps no state of its own between requests.
    /// </summary>
    private readonly AgentCore _core = null!;

    /// <summary>
    /// Serialises edits to the job list.
    ///
    /// <para><see cref="JobSaveRules"/> inspects every job and the secret
    /// store before it decides to keep any stored server secret. Two
    /// unserialised saves can both pass that check against the same
    /// snapshot and whichever lands second overwrites the first. Edits are
    /// rare enough that a single gate here loses nothing.</para>
    /// </summary>
    private readonly SemaphoreSlim _saveGate = new(1, 1);

    /// <summary>
    /// The core is passed in once and shared by every request this dispatcher handles.
    /// </summary>
    public RequestDispatcher(AgentCore core) => _core = core;

    /// <summary>
    /// Outcomes are never thrown across the pipe: a refusal has to travel
    /// back as a result, not tear the connection down.
    /// </summary>
    public async Task<IpcResponse> DispatchAsync(IpcRequest request, CancellationToken ct,
        IpcCaller? caller = null)
    {
        // Anything thrown below, whether a validation refusal, a missing job or an unknown method,
        // is caught here rather than left to escape.
        try
        {
            // A call without a caller is treated as in-process. Within this file the caller only
            // feeds the audit lines written by jobs.save.
            var data = await HandleAsync(request, caller ?? IpcCaller.InProcess, ct)
                .ConfigureAwait(false);
            // A null payload from HandleAsync, as returned by jobs.delete and
            // settings.testwebhook, still counts as success.
            return new IpcResponse { Id = request.Id, Ok = true, Payload = data };
        }
        catch (Exception ex)
        {
            // Only the message is logged; the stack trace is not kept.
            AppLog.Warn($"IPC {request.Method} failed: {ex.Message}");
            // The client sees the exception message as the error text. For example, an unknown
            // method "x" yields Ok false with "Unknown method 'x'.".
            return new IpcResponse { Id = request.Id, Ok = false, Error = ex.Message };
        }
    }

    /// <summary>
    /// Every database selected across this machine's jobs.
    /// </summary>
    private int DatabasesInUse() => _core.Jobs.GetAll().Sum(j => j.Databases.Count);

    /// <summary>
    /// Method names are matched exactly and case-sensitively by the string switch. Cases that read
    /// a payload go through IpcJson.FromElement, and history.list, fleet.get and events.wait put a
    /// default query in place when that returns null.
    /// </summary>
    private async Task<JsonElement?> HandleAsync(IpcRequest request, IpcCaller caller,
        CancellationToken ct)
    {
        switch (request.Method)
        {
            case "jobs.list":
                return IpcJson.ToElement(_core.Jobs.GetAll());

            case "jobs.get":
            {
                // The same IdRequest shape carries a job id here and a run id in run.stop and
                // run.get.
                var r = IpcJson.FromElement<IdRequest>(request.Payload)!;
                return IpcJson.ToElement(_core.Jobs.Get(r.Id));
            }

            // The order of jobs.save matters. Layout checks come first, then state merging,
            // normalisation, rule checks and the licence check, then audit lines and the save, and
            // finally the schedule update. Any refusal before the save leaves the store untouched.
            case "jobs.save":
            {
                var job = IpcJson.FromElement<JobDto>(request.Payload)
                          ?? throw new InvalidOperationException("No job was supplied.");

                // Each enabled or disabled destination is checked, and only the first bad layout
                // is reported, prefixed with that destination's display name.
                foreach (var destination in job.Destinations)
                {
                    // An empty string from RemoteLayout.Problem means the layout is acceptable.
                    var problem = RemoteLayout.Problem(destination.FolderLayout);
                    if (problem.Length > 0)
                        throw new InvalidOperationException(
                            $"{destination.DisplayName} folder layout: {problem}");
                }

                // The wait sits outside the try, so a wait cancelled through ct throws before the
                // finally is reached and never releases a slot it did not take.
                await _saveGate.WaitAsync(ct).ConfigureAwait(false);
                try
                {
                    // Whoever is driving this — the App or a local console — gets the
                    // same ownership rules. Checking only the App would make the rule
                    // one UI's discipline rather than a property of the system.
                    var current = _core.Jobs.GetAll();
                    // A job with no id, or an id not found in the current list, is treated as new,
                    // and existing is null.
                    var existing = string.IsNullOrEmpty(job.Id)
                        ? null
                        : current.FirstOrDefault(j => j.Id == job.Id);
                    // Runs before the checks, so every later rule sees the job after it has been
                    // reconciled with the stored copy.
                    JobSaveRules.KeepServerState(job, existing);
                    // Normalise comes before Problem, so the check judges the same normalised form
                    // that is later saved.
                    FileSetRules.Normalise(job);
                    // Refuse throws on a non-empty message, which aborts the save inside the gate;
                    // the finally still releases it.
                    Refuse(FileSetRules.Problem(job));

                    // The job already has a share password stored when it has been
                    // saved before with one.
                    Refuse(FileSetRules.ShareCredentialProblem(
                        job, existing,
                        !string.IsNullOrEmpty(job.Id) && _core.Secrets.Has("job", job.Id, "share-password")));
                    // Ownership is judged against the whole job list read under the gate, so a
                    // concurrent save cannot change that list between the check and the write.
                    Refuse(JobSaveRules.OwnershipProblem(job, current));

                    // Must run BEFORE SaveAsync: SaveAsync dispatches the post-save backup
                    // from the listener, so the password it needs has to already be there.
                    Refuse(CredentialBinding.SaveProblem(
                        job, existing, _core.Secrets.Has, () => _core.Secrets.Get("job", job.Id!, "password")));
                    // The path rules see both the incoming job and its stored predecessor, when
                    // there is one.
                    Refuse(JobSaveRules.PathProblem(job, existing));

                    // Refused before anything is kept, so a rejected save leaves no trace.
                    LicenceEnforcement.Validate(_core.Licence.Gate, job, current);

                    // Audit lines are written only once every check has passed, and they name the
                    // caller passed into DispatchAsync.
                    foreach (var line in JobSaveRules.AuditLines(job, existing, caller))
                        AppLog.Warn(line);

                    // The lines after this use job.Id with the null-forgiving operator, so by now
                    // a newly saved job is expected to have an id.
                    await _core.Jobs.SaveAsync(job, ct).ConfigureAwait(false);

                    // Persist the schedule's derived state, so the next run is a stored
                    // field the App reads rather than something derived per call.
                    var après = _core.Jobs.Get(job.Id!) ?? job;
                    // The stored copy after saving is preferred, falling back to the submitted
                    // job. A disabled job, or one not ready to run, gets no next run. Otherwise
                    // the next run is calculated from the local clock.
                    var next = après.Enabled && après.IsReadyToRun
                        ? ScheduleCalculator.Next(après.Schedule, DateTime.Now)
                        : null;
                    // Last run time and status are written back as they were; only the next run
                    // changes. Its local time is converted to UTC, and the kind falls back to Full
                    // when there is no next run.
                    await _core.Jobs.UpdateRunStateAsync(job.Id!, après.LastRunUtc,
                            après.LastStatus, next?.WhenLocal.ToUniversalTime(),
                            next?.Kind ?? BackupKind.Full, ct)
                        .ConfigureAwait(false);
                }
                finally
                {
                    // Released on every path, whether the save succeeded or a refusal was thrown.
                    _saveGate.Release();
                }

                // Bump runs only after a save that got past every check, and outside the gate.
                _core.Bump();
                // Returns the stored job rather than the submitted one, so the client sees any
                // fields that were merged or normalised.
                return IpcJson.ToElement(_core.Jobs.Get(job.Id!));
            }

            // Deletion removes the job first, then its file index cache, then its readiness state,
            // and replies with a null payload.
            case "jobs.delete":
            {
                var r = IpcJson.FromElement<IdRequest>(request.Payload)!;
                await _core.Jobs.DeleteAsync(r.Id, ct).ConfigureAwait(false);
                // The job's cached file index goes with it.
                FileIndexCache.DeleteJob(r.Id);
                await _core.Readiness.ForgetAsync(r.Id, ct).ConfigureAwait(false);
                _core.Bump();
                return null;
            }

            // Tests the connection in the submitted draft; nothing is saved.
            case "conn.test":
            {
                var job = IpcJson.FromElement<JobDto>(request.Payload)
                          ?? throw new InvalidOperationException("No connection was supplied.");
                var result = await _core.TestConnectionAsync(job, ct).ConfigureAwait(false);
                return IpcJson.ToElement(result);
            }

            // Tests a single submitted destination without saving it.
            case "dest.test":
            {
                var dest = IpcJson.FromElement<DestinationDto>(request.Payload)
                           ?? throw new InvalidOperationException("No destination was supplied.");
                var result = await _core.TestDestinationAsync(dest, ct).ConfigureAwait(false);
                return IpcJson.ToElement(result);
            }

            case "run.start":
            {
                var r = IpcJson.FromElement<RunNowRequest>(request.Payload)!;
                var job = _core.Jobs.Get(r.JobId)
                          ?? throw new InvalidOperationException("That job no longer exists.");

                // Databases chosen for this run count as well as the job's own selection, so a
                // one-off run can name databases the job lacks.
                var hasEngines = r.Databases.Count > 0 || job.Databases.Count > 0;
                var hasDestination = job.Destinations.Exists(d => d.Enabled);
                // Only the first missing piece is named. A job with neither databases nor an
                // enabled destination is told "no databases have been selected".
                if (!hasEngines || !hasDestination)
                    throw new InvalidOperationException(
                        $"\"{job.Name}\" is not ready to run yet: " +
                        $"{(!hasEngines ? "no databases have been selected" : "no destination has been added")}.");

                // The licence is checked against this run's kind, its database list and all jobs
                // before anything starts.
                LicenceEnforcement.ValidateRun(_core.Licence.Gate, job, r.Kind, r.Databases,
                    _core.Jobs.GetAll());

                // Starts the backup as manual and returns the run record as it stands, without
                // waiting for it to finish.
                var progress = _core.StartBackup(job, r.Kind, r.Databases, manual: true);
                return IpcJson.ToElement(progress.Run);
            }

            case "run.stop":
            {
                var r = IpcJson.FromElement<IdRequest>(request.Payload)!;
                return IpcJson.ToElement(_core.StopRun(r.Id));
            }

            case "run.get":
            {
                var r = IpcJson.FromElement<IdRequest>(request.Payload)!;
                // A live run is preferred because it reflects current progress. Once it is no
                // longer active, the stored record is read with its log.
                var active = _core.GetActive(r.Id);
                var run = active?.Run ?? _core.Runs.Get(r.Id, includeLog: true);
                return IpcJson.ToElement(run);
            }

            case "run.active":
                // ToList takes a snapshot of the active runs, which is what gets serialised.
                return IpcJson.ToElement(_core.ActiveRuns.ToList());

            case "history.list":
            {
                var q = IpcJson.FromElement<HistoryQuery>(request.Payload) ?? new HistoryQuery();
                // The limit is clamped into 1 to 5000, so a request for 0 returns one run and a
                // request for 10000 returns 5000.
                return IpcJson.ToElement(_core.Runs.GetHistory(q.JobId, Math.Clamp(q.Limit, 1, 5000)));
            }

            case "artifacts.list":
            {
                var r = IpcJson.FromElement<IdRequest>(request.Payload)!;
                return IpcJson.ToElement(_core.Artifacts.ForJob(r.Id));
            }

            case "artifacts.release":
            {
                // The release request goes to the core unchanged, and the core's result is
                // returned as it is.
                var r = IpcJson.FromElement<ReleaseHoldsRequest>(request.Payload)!;
                var released = await _core.ReleaseHoldsAsync(r, ct).ConfigureAwait(false);
                return IpcJson.ToElement(released);
            }

            case "artifacts.find":
            {
                var r = IpcJson.FromElement<FindArchivesRequest>(request.Payload)!;
                var found = await _core.FindArchivesAsync(r, ct).ConfigureAwait(false);
                return IpcJson.ToElement(found);
            }

            case "artifacts.import":
            {
                var r = IpcJson.FromElement<ImportArchivesRequest>(request.Payload)!;
                var result = await _core.ImportArchivesAsync(r, ct).ConfigureAwait(false);
                return IpcJson.ToElement(result);
            }

            case "artifacts.chain":
            {
                // The chain is built for one database of one job, up to the requested UTC target
                // time.
                var r = IpcJson.FromElement<ChainQuery>(request.Payload)!;
                return IpcJson.ToElement(_core.BuildChain(r.JobId, r.DatabaseName, r.TargetUtc));
            }

            case "artifacts.timeline":
            {
                var r = IpcJson.FromElement<TimelineQuery>(request.Payload)!;
                return IpcJson.ToElement(_core.Timeline(r.JobId, r.DatabaseName));
            }

            case "artifacts.trust":
            {
                // The artifacts.trust method answers with the core's restore points for one
                // database.
                var r = IpcJson.FromElement<RestorePointsQuery>(request.Payload)!;
                return IpcJson.ToElement(_core.RestorePoints(r.JobId, r.DatabaseName));
            }

            case "restore.start":
            {
                var req = IpcJson.FromElement<RestoreRequestDto>(request.Payload)!;
                // A restore needs the job to still exist; the returned run is the restore's
                // starting state.
                var job = _core.Jobs.Get(req.JobId)
                          ?? throw new InvalidOperationException("That job no longer exists.");
                var progress = _core.StartRestore(job, req);
                return IpcJson.ToElement(progress.Run);
            }

            case "restore.get":
            {
                var r = IpcJson.FromElement<IdRequest>(request.Payload)!;
                // Same lookup as run.get: the active run first, then the stored record with its
                // log.
                var active = _core.GetActive(r.Id);
                var run = active?.Run ?? _core.Runs.Get(r.Id, includeLog: true);
                return IpcJson.ToElement(run);
            }

            case "restore.tables":
            {
                // Table names are listed for one database as of the given UTC point in time.
                var req = IpcJson.FromElement<TableListQuery>(request.Payload)!;
                var tables = await _core.ListTablesAsync(req.JobId, req.DatabaseName,
                    req.PointInTimeUtc, ct).ConfigureAwait(false);
                return IpcJson.ToElement(tables);
            }

            case "restore.table":
            {
                // A single-table restore starts against a job that must still exist, and its run
                // record is returned at once.
                var req = IpcJson.FromElement<TableRestoreRequestDto>(request.Payload)!;
                var job = _core.Jobs.Get(req.JobId)
                          ?? throw new InvalidOperationException("That job no longer exists.");
                var progress = _core.StartTableRestore(job, req);
                return IpcJson.ToElement(progress.Run);
            }

            case "restore.files":
            {
                // A file restore follows the same pattern: the job must exist, and the started
                // run's record is returned.
                var req = IpcJson.FromElement<FileRestoreRequestDto>(request.Payload)!;
                var job = _core.Jobs.Get(req.JobId)
                          ?? throw new InvalidOperationException("That job no longer exists.");
                var progress = _core.StartFileRestore(job, req);
                return IpcJson.ToElement(progress.Run);
            }

            case "files.list":
            {
                var req = IpcJson.FromElement<FileListRequestDto>(request.Payload)!;
                // File listing is read through the stored job, not a draft.
                var job = _core.Jobs.Get(req.JobId)
                          ?? throw new InvalidOperationException("That job no longer exists.");
                var listing = await _core.ListFilesAsync(job, req, ct).ConfigureAwait(false);
                return IpcJson.ToElement(listing);
            }

            case "files.estimate":
            {
                // The file set as the administrator is standing on it, not the stored copy.
                var draft = IpcJson.FromElement<JobDto>(request.Payload)
                    ?? throw new InvalidOperationException("No file set was supplied.");
                // The engine is forced to Files before normalising, so the draft is judged as a
                // file set whatever engine it carried. The draft is never saved.
                draft.Connection.Engine = DbEngine.Files;
                FileSetRules.Normalise(draft);
                Refuse(FileSetRules.Problem(draft));

                // The estimate is computed directly, not as a background run.
                return IpcJson.ToElement(_core.EstimateFiles(draft, ct));
            }

            case "drill.start":
            {
                var r = IpcJson.FromElement<IdRequest>(request.Payload)!;
                var job = _core.Jobs.Get(r.Id)
                          ?? throw new InvalidOperationException("That job no longer exists.");
                // A drill is refused before it starts when the licence does not allow it for this
                // job.
                LicenceEnforcement.ValidateDrill(_core.Licence.Gate, job);
                var progress = _core.StartDrill(job);
                return IpcJson.ToElement(progress.Run);
            }

            case "recovery.get":
                return IpcJson.ToElement(_core.BuildRecoveryReport());

            case "readiness.get":
                return IpcJson.ToElement(_core.BuildReadinessReport());

            case "readiness.check":
            {
                var r = IpcJson.FromElement<IdRequest>(request.Payload)!;
                var job = _core.Jobs.Get(r.Id)
                          ?? throw new InvalidOperationException("That job no longer exists.");
                // Runs the readiness check straight away and waits for its outcome, then calls
                // Bump.
                var outcome = await _core.ReadinessRunner.RunAsync(job, ct).ConfigureAwait(false);
                _core.Bump();
                return IpcJson.ToElement(outcome);
            }

            case "fleet.sources":
                // Both fleet cases check the licence before doing any work.
                RequireFleetView(_core);
                return IpcJson.ToElement(_core.FleetSources());

            case "fleet.get":
            {
                RequireFleetView(_core);
                // With no payload, a default FleetQuery is used, taking whatever destination id it
                // defaults to.
                var req = IpcJson.FromElement<FleetQuery>(request.Payload) ?? new FleetQuery();
                var report = await _core.ReadFleetAsync(req.DestinationId, ct).ConfigureAwait(false);
                return IpcJson.ToElement(report);
            }

            case "settings.get":
                return IpcJson.ToElement(_core.Settings.Get());

            case "settings.archivekey":
            {
                // With encryption on, a password is created if none exists yet. With it off, any
                // stored password is shown, or an empty string, and none is created.
                var settings = _core.Settings.Get();
                var password = settings.EncryptArchives
                    ? await _core.Settings.GetOrCreateArchivePasswordAsync(ct).ConfigureAwait(false)
                    : _core.Settings.GetArchivePassword() ?? "";

                // A warning is logged on every call, including when the password is empty.
                AppLog.Warn("The archive encryption password was displayed from the console.");

                return IpcJson.ToElement(new ArchiveKeyDto
                {
                    Password = password,
                    MachineName = Environment.MachineName,
                    EncryptionEnabled = settings.EncryptArchives
                });
            }

            case "settings.save":
            {
                var dto = IpcJson.FromElement<SettingsDto>(request.Payload)!;

                // Upload throttling is a licensed capability, so a licence without
                // it clears any limit the save carries.
                if (!_core.Licence.Gate.BandwidthThrottling) dto.UploadThrottleMbps = 0;

                // The settings read before the save let the credential rules compare the old form
                // with the new one.
                var before = _core.Settings.Get();
                // Two flags are passed: whether an SMTP password is stored, and whether a mail
                // service token is available, either stored or built in.
                Refuse(CredentialBinding.SettingsSaveProblem(
                    before, dto,
                    _core.Settings.GetSmtpPassword() is { Length: > 0 },
                    _core.Settings.GetMailServiceToken() is { Length: > 0 } ||
                        EmailNotifier.HasBuiltInToken));

                await _core.Settings.SaveAsync(dto, ct).ConfigureAwait(false);
                _core.Bump();
                // Returns the settings as read back after the save rather than the submitted form.
                return IpcJson.ToElement(_core.Settings.Get());
            }

            case "settings.testmail":
            {
                // Probes the form the administrator is standing on rather than the
                // stored copy, so a mistake is visible BEFORE it is saved.
                var req = IpcJson.FromElement<TestEmailRequest>(request.Payload)!;
                // A failed send throws, so the console receives an error response; success replies
                // true.
                await _core.Email.SendTestAsync(req.Recipients, req.OverrideSettings, ct)
                    .ConfigureAwait(false);
                return IpcJson.ToElement(true);
            }

            case "settings.testwebhook":
            {
                // A missing payload is reported before the licence check, so its message takes
                // precedence.
                var req = IpcJson.FromElement<TestWebhookRequest>(request.Payload)
                          ?? throw new InvalidOperationException("No webhook address was supplied.");
                if (!_core.Licence.Gate.Webhooks)
                    throw new InvalidOperationException(
                        FeatureGate.Explain("Outbound webhook", true));

                // The test is sent to the address and format in the request, and the case replies
                // with a null payload.
                await _core.Webhooks.SendTestAsync(req.Url, req.Format, ct).ConfigureAwait(false);
                return null;
            }

            case "licence.get":
                // The database count is summed over all jobs. For example, jobs with 3 and 2
                // databases report 5.
                return IpcJson.ToElement(LicenceEnforcement.ToDto(_core.Licence, DatabasesInUse()));

            case "licence.activate":
            {
                var req = IpcJson.FromElement<LicenceActivateRequest>(request.Payload)!;
                // A rejected key is not an IPC failure: the response is Ok, and the refusal
                // travels in the result's Ok and Message.
                var (ok, message) = await _core.Licence.ActivateAsync(req.Key, ct).ConfigureAwait(false);
                if (ok) _core.Bump();
                return IpcJson.ToElement(new LicenceActionResult
                {
                    Ok = ok,
                    Message = message,
                    Licence = LicenceEnforcement.ToDto(_core.Licence, DatabasesInUse())
                });
            }

            case "licence.apply":
            {
                var req = IpcJson.FromElement<LicenceActivateRequest>(request.Payload)!;
                // A missing token is passed on as an empty string.
                var (ok, message) = await _core.Licence.ApplyTokenAsync(req.Key, req.Token ?? "", ct)
                    .ConfigureAwait(false);
                if (ok) _core.Bump();
                return IpcJson.ToElement(new LicenceActionResult
                {
                    Ok = ok,
                    Message = message,
                    Licence = LicenceEnforcement.ToDto(_core.Licence, DatabasesInUse())
                });
            }

            case "licence.deactivate":
            {
                // Bump is called whatever the outcome, unlike activate and apply.
                var (ok, message) = await _core.Licence.DeactivateAsync(ct).ConfigureAwait(false);
                _core.Bump();
                return IpcJson.ToElement(new LicenceActionResult
                {
                    Ok = ok,
                    Message = message,
                    Licence = LicenceEnforcement.ToDto(_core.Licence, DatabasesInUse())
                });
            }

            case "status.get":
            {
                // ServiceRunning is a constant true here.
                var info = new AgentStatusDto
                {
                    Version = _core.Settings.Get().Version,
                    ServiceRunning = true,
                    StartedUtc = _core.StartedUtc,
                    ActiveRuns = _core.ActiveRunCount,
                    LastError = _core.LastError
                };
                return IpcJson.ToElement(info);
            }

            case "events.wait":
            {
                var req = IpcJson.FromElement<WaitForChangeRequest>(request.Payload)
                          ?? new WaitForChangeRequest();
                // The timeout is clamped to between 1 and 60 seconds, so 0 ms waits one second and
                // 120000 ms waits 60.
                var revision = await _core.WaitForChangeAsync(req.SinceRevision,
                        TimeSpan.FromMilliseconds(System.Math.Clamp(req.TimeoutMs, 1000, 60000)), ct)
                    .ConfigureAwait(false);
                // Every change flag is set, so the notification does not say which area changed.
                return IpcJson.ToElement(new ChangeNotification
                {
                    Revision = revision,
                    JobsChanged = true,
                    RunsChanged = true,
                    HistoryChanged = true,
                    SettingsChanged = true
                });
            }

            default:
                // Unknown names become a failed response through DispatchAsync.
                throw new NotSupportedException($"Unknown method '{request.Method}'.");
        }
    }


    /// <summary>
    /// Refuses an estate request unless the licence carries the estate view.
    /// </summary>
    private static void RequireFleetView(AgentCore core)
    {
        // When the licence has no fleet view, the exception below carries the reason to the
        // console as the error text.
        if (core.Licence.Gate.FleetView) return;

        throw new InvalidOperationException(
            "The estate view is a Datacenter feature. This machine is still "
            + "publishing its own status beside its archives, so it will appear in "
            + "the estate as soon as any machine on this storage has a Datacenter "
            + "licence — including this one.");
    }

    /// <summary>
    /// Turns a refusal message into the same failure response every other refusal
    /// uses, so a rejected edit never reaches the store.
    /// </summary>
    private static void Refuse(string problem)
    {
        // An empty message means no problem, and the call returns without throwing.
        if (problem.Length > 0) throw new InvalidOperationException(problem);
    }
}
