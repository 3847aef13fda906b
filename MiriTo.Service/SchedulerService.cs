/*
 * Drives unattended work in a hosted background loop. It first recovers interrupted runs, signals
 * Recovered, refreshes the schedule, then ticks every 20 seconds until stopped. Each tick walks
 * the jobs and, for every due slot, stores the next slot and then either skips it (missed, not
 * licensed, or still running) or starts a backup. After the jobs, it starts restore drills (only
 * when unattended runs are licensed), runs readiness checks during working hours, and does
 * maintenance at most every six hours. On shutdown every active run is stopped.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using MiriTo.Core.Diagnostics;
using MiriTo.Core.Licensing;
using MiriTo.Core.Storage;
using MiriTo.Core.Util;
using MiriTo.Contracts;
using MiriTo.Engine.Scheduling;
using Microsoft.Extensions.Hosting;

namespace MiriTo.Service
{
    public sealed class SchedulerService : BackgroundService
    {
        private readonly AgentCore _core;
        private static readonly TimeSpan Tick = TimeSpan.FromSeconds(20);

        /// <summary>
        /// A slot more than 30 minutes late is treated as missed and rescheduled rather than run.
        /// For example, a 02:00 slot seen at 02:29 runs, but seen at 02:31 it is skipped.
        /// </summary>
        private static readonly TimeSpan MissedSlotGrace = TimeSpan.FromMinutes(30);

        private const int ReadinessFromHour = 9;

        private const int ReadinessToHour = 17;

        private const int ReadinessEveryHours = 20;

        /// <summary>
        /// MinValue makes the elapsed time huge, so maintenance runs on the first tick.
        /// </summary>
        private DateTime _lastMaintenanceUtc;

        /// <summary>
        /// RunContinuationsAsynchronously keeps code awaiting Recovered from running inline inside
        /// TrySetResult on the scheduler's thread.
        /// </summary>
        private readonly TaskCompletionSource _recovered = new(TaskCreationOptions.RunContinuationsAsynchronously);

        /// <summary>Completes once interrupted runs are recovered; the pipe serves nothing before.</summary>
        public Task Recovered => _recovered.Task;

        public SchedulerService(AgentCore core)
        {
            _core = core;
            _lastMaintenanceUtc = DateTime.MinValue;
        }

        protected override async Task ExecuteAsync(CancellationToken stoppingToken)
        {
            AppLog.Info("Scheduler started.");
            await _core.Runs.RecoverInterruptedAsync(stoppingToken).ConfigureAwait(false);
            _recovered.TrySetResult();
            await _core.RefreshScheduleAsync(stoppingToken).ConfigureAwait(false);
            // A failing tick is logged and the loop carries on; only cancellation of stoppingToken
            // ends it.
            while (!stoppingToken.IsCancellationRequested)
            {
                try
                {
                    await TickAsync(stoppingToken).ConfigureAwait(false);
                }
                catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
                {
                    break;
                }
                catch (Exception ex)
                {
                    AppLog.Error("Scheduler tick failed.", ex);
                }
                try
                {
                    await Task.Delay(Tick, stoppingToken).ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                    break;
                }
            }
            AppLog.Info("Scheduler stopping; cancelling in-flight runs.");
            // The loop iterates a ToList copy, so it does not enumerate ActiveRuns while runs are
            // being stopped.
            foreach (RunDto active in _core.ActiveRuns.ToList())
            {
                _core.StopRun(active.Id);
            }
        }

        private async Task TickAsync(CancellationToken ct)
        {
            DateTime nowLocal = DateTime.Now;
            SettingsDto settings = _core.Settings.Get();
            // The licence decision is made once per tick and reused for every job and for the
            // drill step.
            bool licenceAllowsUnattended = UnattendedPolicy.MayRun(_core.Licence.Gate, InteractiveSession.AnyUserSignedIn());

            foreach (JobDto job in _core.Jobs.GetAll())
            {
                if (!job.Enabled)
                {
                    continue;
                }
                if (!job.IsReadyToRun)
                {
                    // A job that is not ready keeps no pending slot: a stored NextRunUtc is
                    // cleared to null while the last-run fields are kept.
                    if (job.NextRunUtc.HasValue)
                    {
                        await _core.Jobs.UpdateRunStateAsync(job.Id, job.LastRunUtc, job.LastStatus, null, BackupKind.Full, ct).ConfigureAwait(false);
                    }
                    continue;
                }
                ct.ThrowIfCancellationRequested();
                DateTime? nextShown = job.NextRunUtc?.ToLocalTime();
                // A ready job with no stored slot gets one computed from now, and it is not run in
                // this tick.
                if (!nextShown.HasValue)
                {
                    ScheduledRun? follow = ScheduleCalculator.Next(job.Schedule, nowLocal);
                    await _core.Jobs.UpdateRunStateAsync(job.Id, job.LastRunUtc, job.LastStatus, follow?.WhenLocal.ToUniversalTime(), follow?.Kind ?? BackupKind.Full, ct).ConfigureAwait(false);
                    continue;
                }
                if (nextShown > nowLocal)
                {
                    continue;
                }
                // The next slot is computed from now, not from the due slot, so several missed
                // slots collapse into one reschedule.
                bool missed = nowLocal - nextShown.Value > MissedSlotGrace;
                ScheduledRun? after = ScheduleCalculator.Next(job.Schedule, nowLocal);
                if (missed)
                {
                    AppLog.Warn($"\"{job.Name}\" missed its {nextShown:g} slot (server unavailable); rescheduling for {after?.WhenLocal:g}.");
                    await _core.Jobs.UpdateRunStateAsync(job.Id, job.LastRunUtc, job.LastStatus, after?.WhenLocal.ToUniversalTime(), after?.Kind ?? BackupKind.Full, ct).ConfigureAwait(false);
                    _core.Bump();
                }
                else if (!licenceAllowsUnattended)
                {
                    AppLog.Warn(UnattendedPolicy.Explain(job.Name, nextShown.Value, after?.WhenLocal));
                    await _core.Jobs.UpdateRunStateAsync(job.Id, job.LastRunUtc, job.LastStatus, after?.WhenLocal.ToUniversalTime(), after?.Kind ?? BackupKind.Full, ct).ConfigureAwait(false);
                }
                else
                {
                    // Only runs with status Running block a slot here; drills and readiness checks
                    // below skip on any active run of the job.
                    if (_core.ActiveRuns.Any((RunDto r) => r.JobId == job.Id && r.Status == RunStatus.Running))
                    {
                        AppLog.Warn($"\"{job.Name}\" is still running, so the {nextShown:g} slot was skipped.");
                        await _core.Jobs.UpdateRunStateAsync(job.Id, job.LastRunUtc, job.LastStatus, after?.WhenLocal.ToUniversalTime(), after?.Kind ?? BackupKind.Full, ct).ConfigureAwait(false);
                    }
                    else
                    {
                        // The next slot is stored before the start, so a StartBackup failure still
                        // moves the job on instead of leaving the same slot due on every tick.
                        await _core.Jobs.UpdateRunStateAsync(job.Id, job.LastRunUtc, job.LastStatus, after?.WhenLocal.ToUniversalTime(), after?.Kind ?? BackupKind.Full, ct).ConfigureAwait(false);
                        try
                        {
                            _core.StartBackup(job, job.NextRunKind, job.Databases, manual: false);
                        }
                        catch (Exception ex)
                        {
                            AppLog.Error("Could not start the scheduled run for \"" + job.Name + "\".", ex);
                        }
                    }
                }
            }
            if (licenceAllowsUnattended)
            {
                await MaybeRunDrillsAsync(ct).ConfigureAwait(false);
            }
            await MaybeCheckReadinessAsync(ct).ConfigureAwait(false);
            MaybeMaintain(settings);
        }

        private async Task MaybeRunDrillsAsync(CancellationToken ct)
        {
            foreach (JobDto job in _core.Jobs.GetAll())
            {
                // EveryDays of zero or less turns drills off for the job.
                if (!job.Enabled || !job.IsReadyToRun || !job.Drill.Enabled || job.Drill.EveryDays <= 0 || _core.ActiveRuns.Any((RunDto r) => r.JobId == job.Id))
                {
                    continue;
                }
                // The interval counts from the last drill or, if there has been none, from the
                // last backup. For example, with EveryDays 7 and a drill 6.5 days ago, the job is
                // skipped. A job never backed up gets no drill.
                DateTime? last = job.Drill.LastRunUtc ?? job.LastRunUtc;
                if (last.HasValue && (DateTime.UtcNow - last.Value).TotalDays < (double)job.Drill.EveryDays)
                {
                    continue;
                }
                if (job.LastRunUtc is null)
                {
                    continue;
                }
                AppLog.Info("Starting the scheduled restore drill for \"" + job.Name + "\".");
                try
                {
                    _core.StartDrill(job);
                }
                catch (Exception ex)
                {
                    AppLog.Error("Could not start the restore drill for \"" + job.Name + "\".", ex);
                }
                await Task.Yield();
                // Cancellation is checked after each start, so a stop request ends the loop
                // between jobs.
                if (ct.IsCancellationRequested)
                {
                    break;
                }
            }
        }

        private async Task MaybeCheckReadinessAsync(CancellationToken ct)
        {
            int nowHour = DateTime.Now.Hour;
            // Checks run only when the local hour is 9 through 16, and at most once per 20 hours
            // per job. For example, a check at 16:00 blocks the next day's 09:00 tick (17 hours)
            // until 12:00.
            if (nowHour < 9 || nowHour >= 17)
            {
                return;
            }
            foreach (JobDto job in _core.Jobs.GetAll())
            {
                if (!job.Enabled || !job.IsReadyToRun || _core.ActiveRuns.Any((RunDto r) => r.JobId == job.Id))
                {
                    continue;
                }
                DateTime? last = _core.Readiness.LastCheckedUtc(job.Id);
                if (last.HasValue && (DateTime.UtcNow - last.Value).TotalHours < 20.0)
                {
                    continue;
                }
                AppLog.Info("Readiness check for \"" + job.Name + "\".");
                try
                {
                    await _core.ReadinessRunner.RunAsync(job, ct).ConfigureAwait(false);
                    // New databases are adopted only after the readiness run completes. A failure
                    // in either step is logged as a warning and the next job is still tried.
                    await _core.AdoptNewDatabasesAsync(job, ct).ConfigureAwait(false);
                    _core.Bump();
                }
                catch (OperationCanceledException) when (ct.IsCancellationRequested)
                {
                    break;
                }
                catch (Exception ex)
                {
                    AppLog.Warn("Readiness check for \"" + job.Name + "\" failed: " + ex.Message);
                }
                if (ct.IsCancellationRequested)
                {
                    break;
                }
            }
        }

        private void MaybeMaintain(SettingsDto settings)
        {
            if ((DateTime.UtcNow - _lastMaintenanceUtc).TotalHours < 6.0)
            {
                return;
            }
            _lastMaintenanceUtc = DateTime.UtcNow;
            // The prune count is max(50, Retention × 3): retention 10 gives 50, retention 30 gives
            // 90. This task and the heartbeat and update tasks are not awaited, so maintenance
            // returns without waiting for them.
            _ = _core.Runs.PruneAsync(Math.Max(50, settings.Retention * 3));
            // A blank TempFolder setting falls back to Paths.TempFolder.
            SweepTempFolder(string.IsNullOrWhiteSpace(settings.TempFolder) ? Paths.TempFolder : settings.TempFolder);
            _ = _core.Licence.HeartbeatAsync(CancellationToken.None);
            _ = _core.Updates.CheckAsync(CancellationToken.None);
        }

        private static void SweepTempFolder(string root)
        {
            try
            {
                if (!Directory.Exists(root))
                {
                    return;
                }
                // Work folders named run-* or restore-* whose last write time is more than two
                // days old are deleted. Both sides of the comparison use local time.
                DateTime olderThanLocal = DateTime.Now.AddDays(-2.0);
                foreach (string folder in Directory.EnumerateDirectories(root, "run-*").Concat(Directory.EnumerateDirectories(root, "restore-*")))
                {
                    if (!(Directory.GetLastWriteTime(folder) >= olderThanLocal))
                    {
                        try
                        {
                            // An IOException on one folder is ignored so the others are still
                            // swept. Any other exception ends the whole sweep with a warning.
                            Directory.Delete(folder, recursive: true);
                            AppLog.Info("Removed the abandoned work folder " + Path.GetFileName(folder) + ".");
                        }
                        catch (IOException)
                        {
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                AppLog.Warn("Temp sweep failed: " + ex.Message);
            }
        }
    }
}
