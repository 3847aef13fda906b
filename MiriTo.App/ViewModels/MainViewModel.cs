/*
 * Mirrors a backup agent reached through IAgentTransport: it fetches settings, licence, jobs, run
 * history and recovery and readiness reports with named calls, and exposes them as bindable
 * properties and commands. InitialiseAsync does one full ReloadAsync, then starts the service
 * watcher and a long-poll loop on a background task. That loop waits on "events.wait" and, each
 * time the revision moves, runs RefreshLightweightAsync on the dispatcher. Reloads, polls and
 * selection changes all end in LoadHistoryAsync and LoadRunForSelectedJobAsync, which reload the
 * recovery report and compare running run IDs with the previous refresh to raise RunCompleted.
 * List rebuilds set _suppressSelectionWriteback or write _selectedJob directly, so a refresh never
 * moves the user to the job screen.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.Windows;
using MiriTo.Contracts;
using MiriTo.App.Services;
using MiriTo.Core.Analytics;
using MiriTo.Core.Compliance;
using MiriTo.Core.Diagnostics;
using MiriTo.Core.Updates;
using MiriTo.Core.Util;
using MiriTo.Engine.Scheduling;

namespace MiriTo.App.ViewModels;

/// <summary>
/// Drives the console. Holds no backup state of its own — every fact shown here
/// comes from the agent service, and actions are forwarded to it.
/// </summary>
public sealed partial class MainViewModel : Observable
{
    /// <summary>
    /// Every read and action goes through this transport. Its IsInProcess flag decides whether a
    /// ServiceWatcher is created and whether the console counts as the workstation edition.
    /// </summary>
    private readonly IAgentTransport _client;
    /// <summary>
    /// Last change revision the poll loop has seen. It is sent as SinceRevision, so "events.wait"
    /// only returns early once the service has recorded something newer. Only PollAsync writes it.
    /// </summary>
    private long _revision;
    /// <summary>
    /// Null when the agent runs in-process, so every use of it is null-conditional.
    /// </summary>
    private readonly ServiceWatcher? _serviceWatcher;

    private Screen _screen;
    private JobDto? _selectedJob;
    /// <summary>
    /// True only while ReloadAsync or RefreshLightweightAsync is rebuilding Jobs. While it is set,
    /// the SelectedJob setter drops null values and does not switch to the job screen.
    /// </summary>
    private bool _suppressSelectionWriteback;
    private RunDto? _activeRun;
    private string? _banner;
    private string? _serviceActionResult;

    public ObservableCollection<JobDto> Jobs { get; } = [];
    public ObservableCollection<RunDto> History { get; } = [];
    /// <summary>
    /// The first entry, "All jobs", is the sentinel that LoadHistoryAsync compares HistoryFilter
    /// against. ReloadAsync rebuilds the list with it first, then adds one entry per job name.
    /// </summary>
    public ObservableCollection<string> HistoryFilters { get; } = ["All jobs"];
    public ObservableCollection<LogLineDto> RunLog { get; } = [];

    private OverviewStats _overview = OverviewStats.Empty;

    /// <summary>What each database could actually be restored to right now.</summary>
    private RecoveryReportDto _recovery = new();

    /// <summary>Which machines files are eligible to restore to, and why anything is not.</summary>
    private ReadinessReportDto _readiness = new();

    private SettingsDto _settings = new();
    /// <summary>
    /// Must equal the "All jobs" sentinel checked in LoadHistoryAsync, or the first load would look
    /// for a job with that name.
    /// </summary>
    private string _historyFilter = "All jobs";
    /// <summary>
    /// Shown until "licence.get" answers. RefreshLicenceAsync keeps this value when the call fails
    /// or returns null, so an unreachable agent leaves the Solo limits on screen.
    /// </summary>
    private LicenceDto _licence = new() { Edition = "Solo", MaxJobs = 2, MaxDatabases = 2, MaxDestinationsPerJob = 1 };

    private AgentServiceState _serviceState = AgentServiceState.Unknown;

    // Run IDs seen running on the previous refresh — used to spot ones that finished.
    private readonly HashSet<string> _runningIds = new(StringComparer.Ordinal);

    /// <summary>
    /// Upper bound on the lines FileSourceLines returns. With 7 sources it shows 4 paths and then
    /// "and 3 more", five lines in all.
    /// </summary>
    private const int MaxSourceLines = 5;
    /// <summary>
    /// Length of the evidence window. It is passed to EvidenceBuilder and repeated in the banner
    /// when a report has no exceptions.
    /// </summary>
    private const int EvidencePeriodDays = 90;

    /// <summary>
    /// Wires every command. The can-execute lambdas read SelectedJob, ActiveRun and CanFixService,
    /// so the setters of those values call RaiseCanExecuteChanged on the matching commands.
    /// </summary>
    public MainViewModel(IAgentTransport client)
    {
        _client = client;
        NewJobCommand = new AsyncCommand(NewJobAsync);
        GoOverviewCommand = new RelayCommand(GoOverview);
        GoJobCommand = new RelayCommand(GoJob);
        GoHistoryCommand = new RelayCommand(() => Screen = Screen.History);
        GoSettingsCommand = new RelayCommand(() => Screen = Screen.Settings);
        // The bound command always asks for a full backup. Other kinds are only reachable by
        // calling RunNowAsync directly.
        RunNowCommand = new AsyncCommand(() => RunNowAsync(BackupKind.Full), () => SelectedJob is not null);
        StopRunCommand = new AsyncCommand(StopRunAsync, () => ActiveRun?.Status == RunStatus.Running);
        // Clears only the run panel. RunLog keeps its lines until the next run load or a new run
        // replaces them.
        DismissRunCommand = new RelayCommand(() => { ActiveRun = null; Raise(nameof(ShowRunPanel)); });
        RunDrillCommand = new AsyncCommand(RunDrillAsync, () => SelectedJob is not null);
        DeleteJobCommand = new AsyncCommand(DeleteJobAsync, () => SelectedJob is not null);
        ExportEvidenceCommand = new AsyncCommand(ExportEvidenceAsync);
        StartServiceCommand = new AsyncCommand(FixServiceAsync, () => CanFixService);

        // A service only exists to watch when the agent is out of process. StateChanged is
        // marshalled onto the dispatcher before ServiceState is set, and the null-conditional on
        // Application.Current skips the update when there is no application.
        if (!client.IsInProcess)
        {
            _serviceWatcher = new ServiceWatcher();
            _serviceWatcher.StateChanged += state =>
                System.Windows.Application.Current?.Dispatcher.InvokeAsync(() => ServiceState = state);
        }
    }

    /// <summary>
    /// Starts or installs the agent service, reports the outcome inline, and
    /// reloads once the service is running.
    /// </summary>
    private async Task FixServiceAsync()
    {
        // Decided before the await, so the label and the action match the state the user clicked
        // on, even if ServiceState changes while the work runs.
        var installing = ServiceState == AgentServiceState.NotInstalled;
        ServiceActionResult = installing ? "Installing…" : "Starting…";
        // Task.Run keeps the blocking install or start off the UI thread. The command's output
        // text is written to ServiceActionResult from inside that task.
        var ok = await Task.Run(() =>
        {
            var succeeded = installing
                ? ServiceWatcher.TryInstallService(out var output)
                : ServiceWatcher.TryStartService(out output);
            ServiceActionResult = output;
            return succeeded;
        }).ConfigureAwait(true);
        // Re-queried whatever the outcome, so the warning text and button label reflect what
        // Windows now reports rather than what was attempted.
        ServiceState = ServiceWatcher.Query();
        // On failure ServiceActionResult still holds the tool output, which is what the user sees;
        // no reload is attempted.
        if (!ok)
        {
            return;
        }
        // Only a service that started or installed successfully can answer, so only then is
        // everything re-read.
        await ReloadAsync().ConfigureAwait(true);
    }

    public Screen Screen
    {
        get => _screen;
        set
        {
            // Set returns false for an unchanged value, so re-selecting the current screen raises
            // nothing.
            if (!Set(ref _screen, value))
            {
                return;
            }
            Raise(nameof(IsOverview));
            Raise(nameof(IsJob));
            Raise(nameof(IsHistory));
            Raise(nameof(IsSettings));
        }
    }

    public bool IsOverview => Screen == Screen.Overview;
    public bool IsJob => Screen == Screen.Job;
    public bool IsHistory => Screen == Screen.History;
    public bool IsSettings => Screen == Screen.Settings;

    private void GoOverview() => Screen = Screen.Overview;

    /// <summary>
    /// The parameter is a job ID. An unknown ID, or a parameter that is not a string, keeps the
    /// current selection, and the first job is the fallback when nothing is selected. With no jobs
    /// at all the last line sends the user to Overview, even though the SelectedJob setter may
    /// already have chosen the job screen.
    /// </summary>
    private void GoJob(object? parameter)
    {
        if (parameter is string jobId)
        {
            var target = Jobs.FirstOrDefault(j => j.Id == jobId);
            if (target is not null)
            {
                SelectedJob = target;
            }
        }
        SelectedJob ??= Jobs.FirstOrDefault();
        Screen = SelectedJob is null ? Screen.Overview : Screen.Job;
    }

    public OverviewStats Overview
    {
        get => _overview;
        // No equality check: every label built from Overview is raised whenever a new stats object
        // is assigned, because each one is recomputed from it.
        private set
        {
            _overview = value;
            Raise(nameof(Overview));
            Raise(nameof(OverviewAttention));
            Raise(nameof(OverviewJobs));
            Raise(nameof(OverviewActivity));
            Raise(nameof(HasAttention));
            Raise(nameof(AttentionHeadline));
            Raise(nameof(AttentionBrush));
            Raise(nameof(ProtectedLabel));
            Raise(nameof(ProtectedCountLabel));
            Raise(nameof(SuccessRateLabel));
            Raise(nameof(NextRunAcrossJobs));
            Raise(nameof(WindowBytesLabel));
            Raise(nameof(AverageDurationLabel));
            Raise(nameof(LastSuccessLabel));
            Raise(nameof(WorstExposureLabel));
            Raise(nameof(WorstExposureDetail));
            Raise(nameof(RecoveryTimeLabel));
            Raise(nameof(RecoveryTimeDetail));
            Raise(nameof(LatestRuns));
            Raise(nameof(HasLatestRuns));
        }
    }

    /// <summary>
    /// Two independent calls. A failure or null answer on either is replaced by an empty report, so
    /// one missing report never blocks the other, and RefreshOverview runs either way.
    /// </summary>
    public async Task LoadRecoveryAsync()
    {
        try
        {
            var report = await _client.CallAsync<RecoveryReportDto>("recovery.get").ConfigureAwait(true);
            _recovery = report ?? new RecoveryReportDto();
        }
        catch (Exception) // protocol mismatch on an older agent; the overview simply shows nothing here
        {
            _recovery = new RecoveryReportDto();
        }

        try
        {
            var report = await _client.CallAsync<ReadinessReportDto>("readiness.get").ConfigureAwait(true);
            _readiness = report ?? new ReadinessReportDto();
        }
        catch (Exception) // protocol mismatch on an older agent; assume everything licensed
        {
            _readiness = new ReadinessReportDto();
        }
        RefreshOverview();
    }

    public IEnumerable<Attention> OverviewAttention => Overview.Attention;
    public IEnumerable<JobLine> OverviewJobs => Overview.JobLines;
    /// <summary>
    /// Built anew by ActivityBar.From on every read; nothing is cached.
    /// </summary>
    public IEnumerable<ActivityBar> OverviewActivity => ActivityBar.From(Overview.Activity);
    public bool HasAttention => Overview.HasAttention;

    /// <summary>
    /// Cases are tried in order: no jobs, critical items, suggestions, then healthy. CriticalCount
    /// 1 gives "1 thing need attention now" and 3 gives "3 things need attention now"; two
    /// suggestions with no critical item give "2 suggestions".
    /// </summary>
    public string AttentionHeadline
    {
        get
        {
            var overview = Overview;
            return overview is null
                ? "Everything looks healthy"
                : overview.Jobs == 0
                ? "Nothing is being backed up yet"
                : overview.CriticalCount > 0
                    ? $"{overview.CriticalCount} thing{(overview.CriticalCount == 1 ? "" : "s")} need attention now"
                    : overview.HasAttention
                        ? $"{overview.Attention.Count} suggestion{(overview.Attention.Count == 1 ? "" : "s")}"
                        : "Everything looks healthy";
        }
    }

    /// <summary>
    /// Same order as AttentionHeadline: any critical item is red, otherwise any attention item is
    /// amber, otherwise green.
    /// </summary>
    public System.Windows.Media.Brush AttentionBrush =>
        Overview.CriticalCount > 0 ? Format.Bad : Overview.HasAttention ? Format.Warn : Format.Ok;

    /// <summary>
    /// For example, 3 databases, 1 job and no file sets give "3 databases in 1 job". With 2 file
    /// sets it becomes "3 databases and 2 file sets in 1 job".
    /// </summary>
    public string ProtectedCountLabel
    {
        get
        {
            var databases = Plural(Overview.Databases, "database");
            var jobs = Plural(Overview.Jobs, "job");
            return Overview.FileSets != 0
                ? $"{databases} and {Plural(Overview.FileSets, "file set")} in {jobs}"
                : $"{databases} in {jobs}";
        }
    }

    public string ProtectedLabel => Overview.ProtectedBytes > 0 ? ByteSize.Format(Overview.ProtectedBytes) : "—";

    /// <summary>
    /// With no runs in the window a dash replaces a misleading 0%. The "0" format drops decimals,
    /// so 87.4 shows as "87%".
    /// </summary>
    public string SuccessRateLabel => Overview.RunsInWindow != 0 ? $"{Overview.SuccessRate:0}%" : "—";

    public string WindowBytesLabel => Overview.BytesInWindow > 0 ? ByteSize.Format(Overview.BytesInWindow) : "—";

    public string AverageDurationLabel =>
        Overview.AverageDuration > TimeSpan.Zero ? ByteSize.FormatDuration(Overview.AverageDuration) : "—";

    public string LastSuccessLabel => Format.When(Overview.LastSuccessUtc);

    public string WorstExposureLabel => Overview.WorstExposure is { } worst ? ByteSize.FormatDuration(worst) : "—";

    public string WorstExposureDetail
    {
        // Never backed up outranks the oldest backup: it is a worse state than being behind.
        get
        {
            // Counts recovery entries that have no backup at all. Any such entry decides the text
            // before exposure is considered.
            var neverProtected = Overview.Recovery.Count(p => !p.HasBackup);
            if (neverProtected > 0)
            {
                return $"{neverProtected} database(s) have no backup at all";
            }

            if (Overview.WorstExposure is null)
            {
                return "No archives catalogued yet";
            }

            // Only entries with a backup are ranked. The one with the largest Exposure is named;
            // if none qualifies the detail is empty.
            var worst = Overview.Recovery
                .Where(p => p.HasBackup)
                .OrderByDescending(p => p.Exposure!.Value)
                .FirstOrDefault();
            return worst is null ? "" : "worst: " + worst.DatabaseName;
        }
    }

    public string RecoveryTimeLabel =>
        Overview.SlowestMeasuredRestore is { } slowest ? ByteSize.FormatDuration(slowest) : "not measured";

    public string RecoveryTimeDetail
    {
        get
        {
            // With no databases the card shows no detail at all, rather than "no drill" text.
            if (Overview.DatabasesTotal == 0)
            {
                return "";
            }

            if (!Overview.HasMeasuredRecovery)
            {
                return "No restore drill has completed yet";
            }

            // Reached only after HasMeasuredRecovery. Takes the entry with the longest measured
            // restore and reports its size, when it was measured, and the proven-of-total count.
            var worst = Overview.Recovery
                .Where(p => p.MeasuredRestore is not null)
                .OrderByDescending(p => p.MeasuredRestore!.Value)
                .First();
            return $"{worst.DatabaseName} on {ByteSize.Format(worst.MeasuredRestoreBytes)}, {Format.When(worst.MeasuredAtUtc)} · {Overview.DatabasesProven} of {Overview.DatabasesTotal} proven";
        }
    }

    public string NextRunAcrossJobs => Overview.NextRunUtc is null
        ? "No run scheduled"
        : $"{Format.When(Overview.NextRunUtc)} · {Overview.NextRunJob}";

    /// <summary>
    /// Newest eight by StartedUtc, taken from History, which only holds what the current
    /// HistoryFilter loaded.
    /// </summary>
    public IEnumerable<RunDto> LatestRuns => History.OrderByDescending(r => r.StartedUtc).Take(8);
    /// <summary>
    /// Tests History itself, so it agrees with LatestRuns only while History is non-empty.
    /// </summary>
    public bool HasLatestRuns => History.Count > 0;

    public bool HasJob => SelectedJob is not null;

    /// <summary>
    /// Outside a rebuild, picking a job stores it, switches to the job screen, refreshes the job
    /// cards and loads that job's run. Picking the already-selected job still switches screens but
    /// reloads nothing. During a rebuild a null is ignored and a new value is stored without
    /// navigating.
    /// </summary>
    public JobDto? SelectedJob
    {
        get => _selectedJob;
        set
        {
            // See _suppressSelectionWriteback. Without this the clear manufactures
            // a navigation to the Jobs screen the user never asked for.
            if (_suppressSelectionWriteback && value is null)
            {
                return;
            }
            var changed = Set(ref _selectedJob, value);
            if (!_suppressSelectionWriteback && value is not null)
            {
                // A job bar pick always lands on its job screen.
                Screen = Screen.Job;
            }
            if (!changed)
            {
                return;
            }
            RefreshJobProjections();
            // Not awaited: the setter returns before the run is loaded, and the run panel updates
            // when the call completes.
            _ = LoadRunForSelectedJobAsync();
        }
    }

    public SettingsDto Settings
    {
        get => _settings;
        set
        {
            // RetentionLabel is the only derived value raised here. Other settings-based values
            // are read when they are next used.
            if (Set(ref _settings, value))
            {
                // The job screen and wizard read the machine defaults from here.
                Raise(nameof(RetentionLabel));
            }
        }
    }

    public string HistoryFilter
    {
        get => _historyFilter;
        // Reloads the history only when the filter actually changes, and that reload also
        // refreshes the recovery report. The task is discarded, not awaited.
        set { if (Set(ref _historyFilter, value)) _ = LoadHistoryAsync(); }
    }

    /// <summary>
    /// The run currently in the way, shown inside the job it belongs to. There
    /// is no other place to see a backup, a verification, or a manual run.
    /// </summary>
    public RunDto? ActiveRun
    {
        get => _activeRun;
        set
        {
            // Every run panel property derives from ActiveRun, so each is raised once per change,
            // and StopRunCommand is re-evaluated because it needs a Running status. RunPercent is
            // raised by ReplaceLog instead.
            if (!Set(ref _activeRun, value))
            {
                return;
            }
            Raise(nameof(ShowRunPanel));
            Raise(nameof(RunHeadline));
            Raise(nameof(RunHeadlineBrush));
            Raise(nameof(RunBarBrush));
            Raise(nameof(RunPercentLabel));
            Raise(nameof(RunSpinning));
            Raise(nameof(RunFinished));
            StopRunCommand.RaiseCanExecuteChanged();
        }
    }

    public string? Banner
    {
        get => _banner;
        // HasBanner and ShowGenericBanner both derive from the text, so they are raised only when
        // it changes.
        set { if (Set(ref _banner, value)) { Raise(nameof(HasBanner)); Raise(nameof(ShowGenericBanner)); } }
    }

    public bool HasBanner => !string.IsNullOrEmpty(Banner);

    /// <summary>The service-state banner collects its warning from the left panel instead, so with the service running the only banner left to show is an error.</summary>
    public bool ShowGenericBanner => HasBanner && !ServiceStopped;
    public bool IsWorkstationEdition => _client.IsInProcess;

    public LicenceDto Licence
    {
        get => _licence;
        private set
        {
            _licence = value;
            Raise(nameof(Licence));
            Raise(nameof(EditionLabel));
            Raise(nameof(IsPaidEdition));
            Raise(nameof(IsDatacenter));
            Raise(nameof(LicenceWarning));
            Raise(nameof(HasLicenceWarning));
        }
    }

    /// <summary>Datacenter is all-or-nothing, so it is the one edition whose remainder is worth saying out loud.</summary>
    public bool IsDatacenter => string.Equals(Licence.Edition, "Datacenter", StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// Server and Datacenter count as paid; any other edition string, including null, does not.
    /// </summary>
    public bool IsPaidEdition => IsDatacenter || string.Equals(Licence.Edition, "Server", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The standalone edition is named so the caption reads as the answer to "which am I running": every edition is a MiriTo product.
    /// </summary>
    public string EditionLabel => Licence.Edition?.ToLowerInvariant() switch
    {
        "datacenter" => "Datacenter edition",
        "server" => "Server edition",
        _ => "Solo edition",
    };
    public string LicenceWarning => Licence.Message;
    public bool HasLicenceWarning => !string.IsNullOrEmpty(Licence.Message);

    /// <summary>
    /// Any failure is only logged at debug level; the licence already shown stays.
    /// </summary>
    public async Task RefreshLicenceAsync()
    {
        try
        {
            var licence = await _client.CallAsync<LicenceDto>("licence.get").ConfigureAwait(true);
            if (licence is not null)
            {
                Licence = licence;
            }
        }
        catch (Exception ex)
        {
            AppLog.Debug("Licence state unavailable: " + ex.Message);
        }
    }

    /// <summary>
    /// A null result reports failure with a default message, and exceptions become the message. A
    /// licence returned with the result is applied even when Ok is false.
    /// </summary>
    public async Task<(bool Ok, string Message)> ActivateLicenceAsync(string key)
    {
        try
        {
            var result = await _client.CallAsync<LicenceActionResult>("licence.activate", new LicenceActivateRequest { Key = key }).ConfigureAwait(true);
            if (result?.Licence is not null)
            {
                Licence = result.Licence;
            }
            return (result?.Ok ?? false, result?.Message ?? "Activation failed.");
        }
        catch (Exception ex)
        {
            return (false, ex.Message);
        }
    }

    /// <summary>
    /// Same flow as activation, but the request carries a token instead of a key.
    /// </summary>
    public async Task<(bool Ok, string Message)> ApplyLicenceTokenAsync(string token)
    {
        try
        {
            var result = await _client.CallAsync<LicenceActionResult>("licence.apply", new LicenceActivateRequest { Token = token }).ConfigureAwait(true);
            if (result?.Licence is not null)
            {
                Licence = result.Licence;
            }
            return (result?.Ok ?? false, result?.Message ?? "That token could not be applied.");
        }
        catch (Exception ex)
        {
            return (false, ex.Message);
        }
    }

    /// <summary>
    /// Returns only the message to show. A licence returned by the agent replaces the current one.
    /// </summary>
    public async Task<string> DeactivateLicenceAsync()
    {
        try
        {
            var result = await _client.CallAsync<LicenceActionResult>("licence.deactivate").ConfigureAwait(true);
            if (result?.Licence is not null)
            {
                Licence = result.Licence;
            }
            return result?.Message ?? "Licence removed from this machine.";
        }
        catch (Exception ex)
        {
            return ex.Message;
        }
    }

    public string WorkstationNotice =>
        "Workstation edition — scheduled backups run only while this app is running. Leave it in the notification area, or install the Server edition to run them as a Windows service.";

    public AgentServiceState ServiceState
    {
        get => _serviceState;
        set
        {
            // An unchanged state raises nothing. A new one re-raises the warning, the button
            // label, whether the button is enabled, and the banner choice.
            if (!Set(ref _serviceState, value))
            {
                return;
            }
            Raise(nameof(ServiceStopped));
            Raise(nameof(ServiceWarning));
            Raise(nameof(ServiceActionLabel));
            Raise(nameof(CanFixService));
            Raise(nameof(ShowGenericBanner));
            StartServiceCommand.RaiseCanExecuteChanged();
        }
    }

    /// <summary>The state where scheduled backups are certainly not running. Unknown is left alone: it can also mean the agent is mid-restart, which is common during an upgrade.</summary>
    public bool ServiceStopped => !IsWorkstationEdition &&
        ServiceState is AgentServiceState.Stopped or AgentServiceState.NotInstalled;

    /// <summary>
    /// For NotInstalled, the wording depends on whether ServiceWatcher can find the agent
    /// executable: the message either offers the button or gives manual install commands. Running
    /// and Unknown produce no text.
    /// </summary>
    public string ServiceWarning => ServiceState switch
    {
        AgentServiceState.Stopped =>
            "The MiriTo Backup Agent service is STOPPED — no scheduled backup will run until it is started. Manual runs from this window will also fail.",
        AgentServiceState.NotInstalled =>
            ServiceWatcher.AgentAvailable
                ? "The MiriTo Backup Agent service is not installed — no scheduled backup will run. Click Install the service; Windows asks for administrator approval once, and that is all."
                : $"The MiriTo Backup Agent service is not installed, and MiriTo.Agent.exe is not in this folder ({AppContext.BaseDirectory}). Right-click Windows PowerShell → Run as administrator, then run:\n    cd \"<folder containing MiriTo.Agent.exe>\"\n    .\\MiriTo.Agent.exe install\n    .\\MiriTo.Agent.exe start",
        _ => ""
    };

    public string ServiceActionLabel =>
        ServiceState == AgentServiceState.NotInstalled ? "Install the service" : "Start the service";

    /// <summary>
    /// NotInstalled is only fixable from the console when the agent executable is present;
    /// otherwise the warning text gives the manual steps.
    /// </summary>
    public bool CanFixService =>
        ServiceState == AgentServiceState.Stopped ||
        (ServiceState == AgentServiceState.NotInstalled && ServiceWatcher.AgentAvailable);

    public string? ServiceActionResult
    {
        get => _serviceActionResult;
        set => Set(ref _serviceActionResult, value);
    }

    public AsyncCommand StartServiceCommand { get; private set; }

    public string JobName => SelectedJob?.Name ?? "";

    /// <summary>
    /// True only for a selected job with no LastRunUtc; with no selection it is false.
    /// </summary>
    private bool NeverRun => SelectedJob is not null && SelectedJob.LastRunUtc is null;

    public string JobPill => SelectedJob is null ? "" : NeverRun ? "Never run" : Format.StatusPill(SelectedJob.LastStatus);
    public System.Windows.Media.Brush JobPillForeground => SelectedJob is null ? Format.Muted : NeverRun ? Format.Muted : Format.StatusDot(SelectedJob.LastStatus);
    /// <summary>
    /// Transparent with no selection, grey for a job that never ran, then tinted by last status.
    /// Any status other than Succeeded or Warning gets the failure tint.
    /// </summary>
    public System.Windows.Media.Brush JobPillBackground => SelectedJob is null
        ? System.Windows.Media.Brushes.Transparent
        : NeverRun ? Format.Freeze("#F2F4F8")
        : SelectedJob.LastStatus switch
        {
            RunStatus.Succeeded => Format.Freeze("#E5F3E8"),
            RunStatus.Warning => Format.Freeze("#FDF3E2"),
            _ => Format.Freeze("#FBEAE8"),
        };
    public string LastRunLabel => Format.When(SelectedJob?.LastRunUtc);
    /// <summary>
    /// A non-empty SetupGap replaces the schedule: a gap text G is shown as "not until G", whatever
    /// NextRunUtc holds.
    /// </summary>
    public string NextRunLabel => SelectedJob is not { } job ? "—"
        : string.IsNullOrEmpty(job.SetupGap) ? Format.NextRun(job.NextRunUtc, job.NextRunKind)
        : "not until " + job.SetupGap;
    /// <summary>The job's effective retention: which backups are kept, of which kind, and for how long. Inherited defaults are marked as such.</summary>
    public string RetentionLabel
    {
        get
        {
            // No selection or no retention gives a dash. For example, a database job with KeepLast
            // 7, GFS on with 7 daily and 4 weekly, a 14-day floor and one destination override
            // reads "newest 7 of each kind · 7d 4w · 14-day floor · 1 destination has its own".
            if (SelectedJob?.Retention is not { } retention)
            {
                return "—";
            }
            // Mirror jobs return early: they keep only replaced and removed files for
            // MirrorKeepDays, so none of the tiers below apply.
            if (SelectedJob is { IsFileJob: true, Files: { IsMirror: true } files })
            {
                return files.MirrorKeepDays > 0
                    ? $"mirror · replaced and removed files kept {files.MirrorKeepDays} days"
                    : "plain mirror · nothing kept";
            }

            // Math.Max shows KeepLast 0 as "newest 1". A file job with differentials off has only
            // one kind of backup, so it says "backups" instead of "of each kind".
            var parts = new List<string> { SelectedJob.IsFileJob && !SelectedJob.Schedule.DiffEnabled ? $"newest {Math.Max(1, retention.KeepLast)} backups" : $"newest {Math.Max(1, retention.KeepLast)} of each kind" };
            if (retention.GfsEnabled)
            {
                // Each tier drops out on its own when switched off, so a job the user
                // configured before a tier existed reads exactly as it did: days, weeks
                // and months, no year term added behind its back.
                IEnumerable<string> tiers = [.. new[] { (retention.KeepDaily, "d"), (retention.KeepWeekly, "w"), (retention.KeepMonthly, "m"), (retention.KeepYearly, "y") }
                    .Where(p => p.Item1 > 0).Select(p => $"{p.Item1}{p.Item2}")];
                parts.Add(string.Join(" ", tiers));
            }
            if (retention.MinimumAgeDays > 0)
            {
                parts.Add($"{retention.MinimumAgeDays}-day floor");
            }
            // Counts destinations that carry their own retention; their own rules are not spelled
            // out here.
            var overridden = SelectedJob.Destinations.Count(d => d.Retention is not null);
            if (overridden > 0)
            {
                parts.Add(overridden == 1 ? "1 destination has its own" : $"{overridden} destinations have their own");
            }
            return string.Join(" · ", parts);
        }
    }

    public string SourceSubtitle
    {
        get
        {
            var job = SelectedJob;
            if (job is null)
            {
                return "";
            }
            // File jobs show the file set name; database jobs show how many databases the job
            // lists.
            return job.IsFileJob
                ? $"{job.EngineLabel} · {job.Files.Name}"
                : $"{job.EngineLabel} · {job.Databases.Count} databases";
        }
    }

    /// <summary>The job's file selection, shown in place of the database list a file-set job has no instances of.</summary>
    public bool IsFileJob => SelectedJob?.IsFileJob ?? false;
    /// <summary>Whether the job is a database one — the count, grid and server label below only mean anything for those.</summary>
    public bool IsDatabaseJob => SelectedJob is { } job && !job.IsFileJob;
    /// <summary>The selection's paths, capped so a job with a hundred sources does not fill the panel — the settings page lists them all.</summary>
    public IEnumerable<string> FileSourceLines
    {
        get
        {
            var job = SelectedJob;
            if (job is null || !job.IsFileJob)
            {
                return [];
            }
            var sources = job.Files.Sources;
            // Five or fewer sources are returned as they are.
            if (sources.Count <= MaxSourceLines)
            {
                return sources;
            }
            // The card says how many more there are rather than silently stopping at five lines.
            List<string> lines = [.. sources.Take(MaxSourceLines - 1)];
            lines.Add($"and {sources.Count - (MaxSourceLines - 1)} more");
            return lines;
        }
    }
    /// <summary>Shown where the source list would be, since an empty container that collapses mid-typing would be worse than a line of text.</summary>
    public bool HasNoFileSources => SelectedJob is not null && SelectedJob.IsFileJob && SelectedJob.Files.Sources.Count == 0;
    /// <summary>What else is in the file selection, where the source list shows where it came from.</summary>
    public string FileSetSummary
    {
        get
        {
            var job = SelectedJob;
            if (job is null || !job.IsFileJob)
            {
                return "";
            }
            var files = job.Files;
            // For example, 3 sources, no exclusions, shadow copy on and not a mirror read "3
            // sources · nothing excluded · shadow copy on · zip archives".
            return string.Join(" · ", Plural(files.Sources.Count, "source"), files.Excludes.Count == 0 ? "nothing excluded" : Plural(files.Excludes.Count, "exclusion"), files.UseShadowCopy ? "shadow copy on" : "shadow copy off", files.IsMirror ? "mirror" : "zip archives");
        }
    }

    /// <summary>
    /// Only a count of 1 is singular, so 0 reads "0 databases".
    /// </summary>
    private static string Plural(int count, string noun) => count == 1 ? "1 " + noun : $"{count} {noun}s";

    /// <summary>Backups carry SQL scripts and a recovery chain, so the card is the job's recovery tool; a file-set job's recovery is restoring files back out of its archives.</summary>
    public string RecoveryCardTitle => IsFileJob ? "Restore files" : "Point-in-time recovery";
    /// <summary>
    /// Mirror file jobs, other file jobs and database jobs each get a different subtitle.
    /// </summary>
    public string RecoveryCardSubtitle =>
        IsFileJob
            ? SelectedJob is { Files.IsMirror: true } ? "The mirror folder, and accepting a held change" : "Everything, or only the paths you name"
            : "Scrub the full → diff → log chain";
    /// <summary>
    /// ShowFindBackups hides the backup search for mirrors, which have no archives to pick from.
    /// </summary>
    public bool IsMirrorJob => SelectedJob is { IsFileJob: true, Files.IsMirror: true };
    public bool ShowFindBackups => !IsMirrorJob;
    public string FileRestoreCardText => IsMirrorJob
        ? "A mirror's files are ordinary files on the destination: open the mirror folder and copy back what you need, or take an earlier version from its _mirito-recycle folder. A run held because files changed the way ransomware changes them is accepted here."
        : "Pick a backup and put back everything in it, or only the folders and files you name — into a folder of your choosing, or where they came from. Every file is checked against the backup's own list before it replaces anything.";
    public string VerifyNowTip => IsFileJob
        ? "Restore a sample of the newest backup into a scratch folder and check every file against its SHA-256"
        : "Restore the newest backup into a scratch database and prove it comes online";
    public string BackupCommandsHint => IsFileJob ? "Close the program holding the files, back up, start it again" : "Stop a service, back up, start it again";

    public string ServerLabel => SelectedJob?.Connection.Server ?? "";
    public string AuthLabel => SelectedJob?.AuthLabel ?? "";

    /// <summary>
    /// For file jobs this holds the single file set name that NewJobAsync stores in Databases.
    /// </summary>
    public IEnumerable<string> DatabaseChips => SelectedJob?.Databases ?? [];

    public IEnumerable<DestinationRow> DestinationRows =>
        SelectedJob?.Destinations.Select(d => new DestinationRow(d)) ?? [];

    /// <summary>
    /// An iterator, so rows are rebuilt on every enumeration from the current SelectedJob. A mirror
    /// with both entries enabled yields two "Mirror" rows, and one "Off" row when neither is
    /// enabled. Database jobs get three rows, other file jobs two.
    /// </summary>
    public IEnumerable<ScheduleRow> ScheduleRows
    {
        get
        {
            if (SelectedJob is null)
            {
                yield break;
            }
            var s = SelectedJob.Schedule;
            if (SelectedJob is { IsFileJob: true, Files.IsMirror: true })
            {
                // A mirror has no full or differential backups; each enabled entry is a mirror pass.
                if (s.FullEnabled)
                {
                    yield return new ScheduleRow("Mirror", ScheduleCalculator.DescribeEvery(s.FullHours, s.FullMinutes), true);
                }
                if (s.DiffEnabled)
                {
                    yield return new ScheduleRow("Mirror", ScheduleCalculator.DescribeEvery(s.DiffHours, s.DiffMinutes), true);
                }
                if (!s.FullEnabled && !s.DiffEnabled)
                {
                    yield return new ScheduleRow("Mirror", "Off", false);
                }
                yield break;
            }
            yield return new ScheduleRow("Full backup", s.FullEnabled ? ScheduleCalculator.DescribeEvery(s.FullHours, s.FullMinutes) : "Off", s.FullEnabled);
            yield return new ScheduleRow("Differential", s.DiffEnabled ? ScheduleCalculator.DescribeEvery(s.DiffHours, s.DiffMinutes) : "Off", s.DiffEnabled);
            if (SelectedJob.IsFileJob)
            {
                yield break;
            }
            // Only database jobs reach this row; file jobs have no transaction log.
            yield return new ScheduleRow("Trans. log", s.LogEnabled ? $"Every {s.LogMinutes} min" : "Off", s.LogEnabled);
        }
    }
    public string ScheduleNote => SelectedJob is null ? "" : ScheduleCalculator.DescribeDays(SelectedJob.Schedule);
    /// <summary>
    /// Shows the recipients only when email is enabled, otherwise "Off".
    /// </summary>
    public string EmailSummary => SelectedJob?.Email.Enabled == true ? SelectedJob.Email.Recipients : "Off";
    public string EmailDetail
    {
        get
        {
            // Lists the enabled triggers joined by " · ". Email switched on with neither trigger
            // reads "No triggers selected".
            if (SelectedJob?.Email.Enabled != true)
            {
                return "Enable to get run reports by email";
            }
            var triggers = new List<string>();
            if (SelectedJob.Email.OnSuccess)
            {
                triggers.Add("On success");
            }
            if (SelectedJob.Email.OnFailure)
            {
                triggers.Add("On failure");
            }
            return triggers.Count > 0 ? string.Join(" · ", triggers) : "No triggers selected";
        }
    }

    public string WebhookSummary
    {
        get
        {
            if (SelectedJob?.Webhook.Enabled != true)
            {
                return "Off";
            }
            // Any format other than Slack or Teams is described as a plain JSON endpoint.
            var format = SelectedJob.Webhook.Format switch
            {
                WebhookFormat.Slack => "Slack",
                WebhookFormat.Teams => "Microsoft Teams",
                _ => "JSON endpoint",
            };
            // The hint is appended only when it is non-empty, e.g. "Slack — " followed by the
            // hint.
            return SelectedJob.Webhook.UrlHint.Length > 0 ? $"{format} — {SelectedJob.Webhook.UrlHint}" : format;
        }
    }

    public string WebhookDetail
    {
        get
        {
            if (SelectedJob?.Webhook.Enabled != true)
            {
                return "Post run outcomes to Slack, Teams or your own endpoint";
            }
            // A webhook enabled without a stored address is reported before its triggers, because
            // nothing can be posted.
            if (!SelectedJob.Webhook.HasStoredUrl)
            {
                return "No address stored — nothing will be posted";
            }
            var triggers = new List<string>();
            if (SelectedJob.Webhook.OnSuccess)
            {
                triggers.Add("On success");
            }
            if (SelectedJob.Webhook.OnFailure)
            {
                triggers.Add("On failure");
            }
            return triggers.Count > 0 ? string.Join(" · ", triggers) : "No triggers selected";
        }
    }

    /// <summary>
    /// Checks Before and After for non-empty text. Enabled with both empty reads "Nothing to run".
    /// </summary>
    public string CommandsSummary => SelectedJob?.Commands.Enabled != true
        ? "Off"
        : SelectedJob.Commands.Before.Length > 0 && SelectedJob.Commands.After.Length > 0 ? "Before and After" :
            SelectedJob.Commands.Before.Length > 0 ? "Before" : SelectedJob.Commands.After.Length > 0 ? "After" : "Nothing to run";

    public string RestoreCommandsSummary
    {
        get
        {
            // Stages are listed in the order they are checked: before, SQL, after. Only SQL set
            // gives "SQL"; enabled with nothing set gives "nothing to run".
            if (SelectedJob?.RestoreCommands is not { Enabled: true } commands)
            {
                return "Off";
            }
            List<string> stages = [];
            if (commands.Before.Length > 0)
            {
                stages.Add("before");
            }
            if (commands.AfterSql.Length > 0)
            {
                stages.Add("SQL");
            }
            if (commands.After.Length > 0)
            {
                stages.Add("after");
            }
            return stages.Count > 0 ? string.Join(", ", stages) : "nothing to run";
        }
    }
    /// <summary>
    /// When commands are enabled, the detail describes the after command and its timeout, or says
    /// that nothing runs after.
    /// </summary>
    public string CommandsDetail => SelectedJob?.Commands.Enabled != true
        ? "Stop a service before the backup, and start it again after"
        : SelectedJob.Commands.After.Length > 0 ? $"The command after the backup always runs · {SelectedJob.Commands.TimeoutSeconds}s limit" : "Nothing runs after the backup";
    /// <summary>
    /// For example, EveryDays 30 with a passed drill reads "Every 30 days — passed " followed by
    /// the lower-cased time. A drill that never ran reads "not run yet".
    /// </summary>
    public string DrillSummary => SelectedJob is null ? ""
        : SelectedJob.Drill.Enabled
            ? $"Every {SelectedJob.Drill.EveryDays} days — {(SelectedJob.Drill.LastRunUtc is null ? "not run yet" : SelectedJob.Drill.LastResult.ToString().ToLowerInvariant() + " " + Format.When(SelectedJob.Drill.LastRunUtc).ToLowerInvariant())}"
            : "Off — backups are never test-restored";
    /// <summary>
    /// Passed is green and Failed is red; any other result, or no selection, is muted.
    /// </summary>
    public System.Windows.Media.Brush DrillBrush => SelectedJob?.Drill.LastResult is { } result
        ? result switch
        {
            VerificationResult.Passed => Format.Ok,
            VerificationResult.Failed => Format.Bad,
            _ => Format.Muted
        }
        : Format.Muted;

    /// <summary>
    /// Up to five entries for the selected job, in History's order. When HistoryFilter names
    /// another job, History holds none of this job's runs, so the list is empty.
    /// </summary>
    public IEnumerable<RunDto> RecentRuns => SelectedJob is not null
        ? History.Where(h => h.JobId == SelectedJob.Id).Take(5)
        : [];

    public bool ShowRunPanel => ActiveRun is not null;
    public bool RunSpinning => ActiveRun?.Status == RunStatus.Running;
    /// <summary>
    /// Any status other than Running counts as finished, including Cancelled.
    /// </summary>
    public bool RunFinished => ActiveRun is not null && ActiveRun.Status != RunStatus.Running;
    public bool ShowRunAgain => RunFinished;
    /// <summary>
    /// Raised by ReplaceLog, not by the ActiveRun setter, so it follows the log refresh.
    /// </summary>
    public int RunPercent => ActiveRun?.PercentComplete ?? 0;
    public string RunPercentLabel => ActiveRun is null ? "" : $"{ActiveRun.PercentComplete}%";
    /// <summary>
    /// Null means no panel; Failed and every status not listed read "Backup failed".
    /// </summary>
    public string RunHeadline => ActiveRun?.Status switch
    {
        null => "",
        RunStatus.Running => "Backup in progress…",
        RunStatus.Succeeded => "Backup completed successfully",
        RunStatus.Warning => "Backup completed with warnings",
        RunStatus.Cancelled => "Backup cancelled",
        _ => "Backup failed"
    };
    /// <summary>
    /// Running and no run use the dark default text colour.
    /// </summary>
    public System.Windows.Media.Brush RunHeadlineBrush => ActiveRun?.Status switch
    {
        RunStatus.Succeeded => Format.Ok,
        RunStatus.Warning or RunStatus.Cancelled => Format.Warn,
        RunStatus.Failed => Format.Bad,
        _ => Format.Freeze("#16191F")
    };
    /// <summary>
    /// Succeeded and Running share the blue bar; only Failed, Warning and Cancelled change its
    /// colour.
    /// </summary>
    public System.Windows.Media.Brush RunBarBrush => ActiveRun?.Status switch
    {
        RunStatus.Failed => Format.Bad,
        RunStatus.Warning or RunStatus.Cancelled => Format.Warn,
        _ => Format.Freeze("#0067C0")
    };

    public AsyncCommand NewJobCommand { get; }
    public RelayCommand GoOverviewCommand { get; }
    public RelayCommand GoJobCommand { get; }
    public RelayCommand GoHistoryCommand { get; }
    public RelayCommand GoSettingsCommand { get; }
    public AsyncCommand RunNowCommand { get; }
    public AsyncCommand StopRunCommand { get; }
    public RelayCommand DismissRunCommand { get; }
    public AsyncCommand RunDrillCommand { get; }
    public AsyncCommand DeleteJobCommand { get; }
    public AsyncCommand ExportEvidenceCommand { get; }

    /// <summary>
    /// Run cap for the evidence export across all jobs, compared with 500 for the history screen.
    /// </summary>
    private const int EvidenceRunLimit = 5000;

    /// <summary>Startup: loads everything, then starts watching the service and polling for changes.</summary>
    public async Task InitialiseAsync()
    {
        try
        {
            await ReloadAsync().ConfigureAwait(true);
            await DiscoverDefaultRecipientAsync().ConfigureAwait(true);
            ApplyStartupEntry();
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            ReportUnexpected(ex);
        }
        finally
        {
            _serviceWatcher?.Start();
            StartPolling();
        }
    }

    /// <summary>
    /// Keeps the Windows autostart values in step with the setting. An entry the
    /// app package manages is left alone.
    /// </summary>
    private void ApplyStartupEntry()
    {
        // A packaged install manages its own startup entry, so the setting is not written over it.
        if (StartupEntry.ManagedByPackage)
        {
            return;
        }
        StartupEntry.Apply(Settings.LaunchOnStartup);
    }

    /// <summary>
    /// Fills the default recipient from the signed-in Windows account's mail.
    /// Runs once, at startup, on a store that has never been saved — filling it
    /// in later would surprise a user who deliberately left the field empty.
    /// </summary>
    private async Task DiscoverDefaultRecipientAsync()
    {
        // Skipped unless the settings really came from the service and the field is still blank,
        // so defaults are never written over an unread store.
        if (!SettingsLoaded || !string.IsNullOrWhiteSpace(Settings.DefaultRecipients))
        {
            return;
        }
        var address = await CurrentUserMail.TryResolveAsync().ConfigureAwait(true);
        if (string.IsNullOrWhiteSpace(address))
        {
            return;
        }
        try
        {
            // Mutates the current Settings object and saves it. SaveSettingsAsync then replaces
            // Settings with the copy the service returns. The AgentException caught here includes
            // the SettingsLoaded guard's own exception.
            var settings = Settings;
            settings.DefaultRecipients = address;
            await SaveSettingsAsync(settings).ConfigureAwait(true);
        }
        catch (AgentException)
        {
            // The field stays empty; the user can type one in.
        }
    }

    /// <summary>Re-reads the settings and jobs from the service.</summary>
    public async Task ReloadAsync()
    {
        // Order: settings, licence, jobs, history filters, selection, history (which also reloads
        // recovery and calls RefreshOverview), the selected job's run, then the overview again. An
        // AgentException puts its message in the banner; any other failure except cancellation is
        // logged as well.
        try
        {
            var settingsTask = _client.CallAsync<SettingsDto>("settings.get").ConfigureAwait(true);
            var settings = await settingsTask;
            // A null answer leaves SettingsLoaded as it was, so a store that was never read still
            // cannot be saved over.
            if (settings is not null)
            {
                Settings = settings;
                SettingsLoaded = true;
            }
            var licenceTask = RefreshLicenceAsync().ConfigureAwait(true);
            await licenceTask;
            // Captured before Jobs is cleared, because clearing may change SelectedJob.
            var keepId = SelectedJob?.Id;
            var jobsTask = _client.CallAsync<List<JobDto>>("jobs.list").ConfigureAwait(true);
            var jobs = await jobsTask ?? [];

            // Rebuilding Jobs can push values into SelectedJob; the flag keeps them from clearing
            // the selection or navigating.
            _suppressSelectionWriteback = true;
            try
            {
                Jobs.Clear();
                foreach (var j in jobs)
                {
                    Jobs.Add(j);
                }
            }
            finally
            {
                _suppressSelectionWriteback = false;
            }

            // HistoryFilter itself is not reset. If the job it names was renamed, LoadHistoryAsync
            // finds no match, the ID is null, and all jobs are shown.
            HistoryFilters.Clear();
            HistoryFilters.Add("All jobs");
            foreach (var j in jobs)
            {
                HistoryFilters.Add(j.Name);
            }

            // Writes the backing field directly, so a reload does not navigate to the job screen.
            MiriTo.Contracts.JobDto? reloadedSelection = jobs.FirstOrDefault(j => j.Id == keepId) ?? jobs.FirstOrDefault();
            _selectedJob = reloadedSelection;
            Raise(nameof(SelectedJob));
            RefreshJobProjections();
            var historyTask = LoadHistoryAsync().ConfigureAwait(true);
            await historyTask;
            var runTask = LoadRunForSelectedJobAsync().ConfigureAwait(true);
            await runTask;

            // Run again after the run load, so the overview also reflects the active run state.
            RefreshOverview();
            // Cleared only after every step succeeded, so an earlier error stays visible until a
            // full reload works.
            Banner = null;
        }
        catch (AgentException ex)
        {
            Banner = ex.Message;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            ReportUnexpected(ex);
        }
    }

    private void ReportUnexpected(Exception ex)
    {
        // Logs the exception's type name and message, then shows the message in the banner.
        AppLog.Warn("Console refresh failed: " + ex.GetType().Name + ": " + ex.Message);
        Banner = ex.Message;
    }

    /// <summary>Builds the evidence report from the service's jobs, runs and archives, and saves it where the user chooses.</summary>
    private async Task ExportEvidenceAsync()
    {
        // Reads jobs, up to EvidenceRunLimit runs across all jobs, each job's artifacts, and the
        // recovery report, then builds the pack before any dialog opens. One "artifacts.list" call
        // is made per job, one after another.
        try
        {
            // Cleared first, so a cancelled dialog leaves no stale message.
            Banner = null;
            var jobs = await _client.CallAsync<List<JobDto>>("jobs.list").ConfigureAwait(true) ?? [];
            var runs = await _client.CallAsync<List<RunDto>>(
                "history.list", new HistoryQuery { JobId = null, Limit = EvidenceRunLimit }).ConfigureAwait(true) ?? [];
            var artifacts = new List<ArtifactDto>();
            foreach (var job in jobs)
            {
                artifacts.AddRange(await _client.CallAsync<List<ArtifactDto>>(
                    "artifacts.list", new IdRequest { Id = job.Id }).ConfigureAwait(true) ?? []);
            }
            var recovery = await _client.CallAsync<RecoveryReportDto>("recovery.get").ConfigureAwait(true) ?? new RecoveryReportDto();

            // Assembled before a destination is chosen, so nobody names a file and
            // writes it just to find out the report could not be made.
            var pack = EvidenceBuilder.Build(jobs, runs, artifacts, DateTime.UtcNow,
                Environment.MachineName, InstallContext.CurrentVersion,
                EvidencePeriodDays, recovery.Drills);

            // HTML rather than PDF on purpose: it opens in any browser the
            // customer already has, and prints to PDF from there.
            var dialog = new Microsoft.Win32.SaveFileDialog
            {
                Title = "Save the backup evidence report",
                Filter = "Report (*.html)|*.html",
                DefaultExt = ".html",
                FileName = $"MiriTo-evidence-{Environment.MachineName}-{DateTime.UtcNow:yyyy-MM-dd}.html"
            };
            // A cancelled dialog ends the export silently; nothing is written.
            if (dialog.ShowDialog() != true)
            {
                return;
            }
            // Written as UTF-8 text rendered from the pack built before the dialog.
            await File.WriteAllTextAsync(dialog.FileName, EvidenceRenderer.Render(pack), System.Text.Encoding.UTF8).ConfigureAwait(true);

            var opened = true;
            try
            {
                // UseShellExecute hands the path to whatever program Windows associates with
                // .html.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(dialog.FileName) { UseShellExecute = true });
            }
            catch (System.ComponentModel.Win32Exception ex)
            {
                // No handler registered for .html — the file is saved, so say where
                // it is instead of reporting the whole export as failed.
                opened = false;
                AppLog.Warn("The evidence report was saved but could not be opened: " + ex.Message);
            }

            // For example, two gaps give "… saved, with 2 exceptions listed."; a clean pack names
            // the period instead.
            var outcome = !pack.Clean
                ? $"Evidence report {pack.ReportId} saved, with {pack.Gaps.Count} exception{(pack.Gaps.Count == 1 ? "" : "s")} listed."
                : $"Evidence report {pack.ReportId} saved. No exceptions in the last {EvidencePeriodDays} days.";
            Banner = opened ? outcome : outcome + " It is at " + dialog.FileName + " — nothing on this computer opens .html files.";
        }
        catch (Exception ex) when (ex is AgentException or IOException or UnauthorizedAccessException)
        {
            Banner = "The evidence report could not be saved. " + ex.Message;
        }
    }

    /// <summary>
    /// "All jobs" or a filter naming no current job gives a null JobId, meaning every job. The
    /// service is asked for at most 500 runs. Failures are not caught here; ReloadAsync and
    /// RefreshLightweightAsync catch them, while the HistoryFilter setter discards the task.
    /// </summary>
    public async Task LoadHistoryAsync()
    {
        var jobId = HistoryFilter == "All jobs" ? null : Jobs.FirstOrDefault(j => j.Name == HistoryFilter)?.Id;
        var runs = await _client.CallAsync<List<RunDto>>(
            "history.list", new HistoryQuery { JobId = jobId, Limit = 500 }).ConfigureAwait(true);
        runs ??= [];
        History.Clear();
        foreach (var r in runs)
        {
            History.Add(r);
        }
        // RecentRuns is built from History, which changing the collection does not raise, so it is
        // raised here.
        Raise(nameof(RecentRuns));

        // Each history load also refreshes the recovery and readiness reports.
        await LoadRecoveryAsync().ConfigureAwait(true);
    }

    /// <summary>A run has finished since the last refresh — raised for any job so the tray and email can react.</summary>
    public event Action<RunDto>? RunCompleted;

    /// <summary>Raised once the new job exists so it can be opened.</summary>
    public event Action<JobDto>? NewJobCreated;

    /// <summary>What the console shows inside a job for a run that is not finished yet, or not looked at.</summary>
    private async Task LoadRunForSelectedJobAsync()
    {
        // Finished runs are reported for every job before the selected job is looked at, so
        // RunCompleted fires even when the selection is empty.
        var active = await _client.CallAsync<List<RunDto>>("run.active").ConfigureAwait(true) ?? [];
        await ReportFinishedRunsAsync(active).ConfigureAwait(true);

        if (SelectedJob is null)
        {
            ActiveRun = null;
            RunLog.Clear();
            return;
        }

        // Finds an active run belonging to the selected job, if there is one.
        var current = active.FirstOrDefault(r => r.JobId == SelectedJob.Id);
        if (current is null)
        {
            // The run has just ended — finish and say so rather than leaving a
            // spinner. A run whose finish raced this refresh is still shown, so a
            // failed manual run cannot silently vanish from the console.
            if (ActiveRun is not null && ActiveRun.JobId == SelectedJob.Id)
            {
                var ended = await _client.CallAsync<RunDto>("run.get", new IdRequest { Id = ActiveRun.Id }).ConfigureAwait(true);
                if (ended is not null)
                {
                    ActiveRun = ended;
                    ReplaceLog(ended.Log);
                }
                return;
            }
            // The panel belongs to a different job, such as after the selection changed, so it is
            // cleared.
            if (ActiveRun is not null)
            {
                ActiveRun = null;
                RunLog.Clear();
            }
            return;
        }

        // The active-run list entry is refetched with "run.get" for its current status and log; a
        // null answer leaves the panel as it was.
        var fresh = await _client.CallAsync<RunDto>("run.get", new IdRequest { Id = current.Id }).ConfigureAwait(true);
        if (fresh is null)
        {
            return;
        }
        ActiveRun = fresh;
        ReplaceLog(fresh.Log);
    }

    /// <summary>Tells the world about every run that was running on the last refresh and is not any more.</summary>
    private async Task ReportFinishedRunsAsync(List<RunDto> active)
    {
        // For example, if the previous refresh saw {A, B} running and now {B, C} are running, A is
        // finished and _runningIds becomes {B, C}. A is fetched: if it still reports Running it is
        // put back, otherwise RunCompleted fires. An ID whose fetch fails is dropped and never
        // reported.
        var running = active.Where(r => r.Status == RunStatus.Running).Select(r => r.Id).ToHashSet(StringComparer.Ordinal);
        var finished = _runningIds.Where(id => !running.Contains(id)).ToList();
        _runningIds.Clear();
        _runningIds.UnionWith(running);

        foreach (var id in finished)
        {
            RunDto? run;
            try
            {
                run = await _client.CallAsync<RunDto>("run.get", new IdRequest { Id = id }).ConfigureAwait(true);
            }
            catch (AgentException)
            {
                continue;
            }
            if (run is not null)
            {
                if (run.Status == RunStatus.Running)
                {
                    _runningIds.Add(id);
                }
                else
                {
                    RunCompleted?.Invoke(run);
                }
            }
        }
    }

    /// <summary>Records a run the console has just started so the next finish is reported.</summary>
    private void TrackStarted(RunDto run)
    {
        // Lets a run that starts and ends between two refreshes, never showing up in "run.active",
        // still be reported as finished.
        if (run.Status == RunStatus.Running)
        {
            _runningIds.Add(run.Id);
        }
    }

    /// <summary>
    /// Replaces the whole log with the run's latest lines, then raises the percent values, which
    /// the ActiveRun setter does not raise for RunPercent.
    /// </summary>
    private void ReplaceLog(List<LogLineDto> lines)
    {
        RunLog.Clear();
        foreach (var line in lines)
        {
            RunLog.Add(line);
        }
        Raise(nameof(RunPercent));
        Raise(nameof(RunPercentLabel));
    }

    /// <summary>
    /// Long-polls for a change and applies it. Each call returns as soon as the
    /// service records anything new, so updates land within a round trip rather
    /// than on a fixed timer.
    /// </summary>
    private CancellationTokenSource _pollCancellation = new();

    private void StartPolling()
    {
        // Cancels any earlier loop before starting a new one, so only one long poll runs.
        _pollCancellation.Cancel();
        _pollCancellation = new CancellationTokenSource();
        var ct = _pollCancellation.Token;
        // Runs on the thread pool; the returned task is discarded, and cancellation is handled
        // inside PollAsync.
        _ = Task.Run(() => PollAsync(ct), ct);
    }

    private async Task PollAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            var failed = false;
            AgentException? agent = null;
            try
            {
                // Waits up to 20 seconds for a revision newer than _revision.
                // ConfigureAwait(false) means the code after it runs off the UI thread, so UI work
                // goes through the dispatcher.
                var change = await _client.CallAsync<ChangeNotification>(
                    "events.wait", new WaitForChangeRequest { SinceRevision = _revision, TimeoutMs = 20000 }, ct).ConfigureAwait(false);
                // A null answer or the same revision, as after a wait that times out, just loops
                // back into another wait.
                if (change is not null && change.Revision != _revision)
                {
                    _revision = change.Revision;
                    // InvokeAsync returns an operation wrapping the refresh task; Unwrap waits for
                    // the whole refresh, so refreshes never overlap and the next wait starts only
                    // after it.
                    await System.Windows.Application.Current.Dispatcher.InvokeAsync(RefreshLightweightAsync).Task.Unwrap();
                }
            }
            catch (OperationCanceledException)
            {
                return;
            }
            catch (AgentException ex)
            {
                failed = true;
                agent = ex;
            }
            catch (Exception ex)
            {
                // Deliberately not logged: this repeats every few seconds for as long as
                // the service is down, and would fill the disk with one line telling you
                // what the window already says.
                failed = true;
                agent = null;
                _ = ex;
            }

            // After a failure the loop pauses 5 seconds before waiting again. Only an
            // AgentException message is shown in the banner; other errors are silent. Cancellation
            // during the pause ends the loop.
            if (failed)
            {
                if (agent is not null)
                {
                    await System.Windows.Application.Current.Dispatcher.InvokeAsync(() => Banner = agent.Message);
                }
                try
                {
                    await Task.Delay(TimeSpan.FromSeconds(5), ct).ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                    return;
                }
            }
        }
    }

    /// <summary>
    /// Refreshes the job list in place, then the history and the selected job's
    /// run. Used by polling after the service reports a change.
    /// </summary>
    private async Task RefreshLightweightAsync()
    {
        // Updates Jobs in place when the order of IDs is unchanged. Old [A, B, C] and new [A, B]
        // replace A and B, and the while loop removes C. Old [A, B] and new [A, C, D] replace A,
        // then the mismatch at index 1 rebuilds the whole list. A longer new list also rebuilds
        // once it passes the old length.
        try
        {
            var jobs = await _client.CallAsync<List<JobDto>>("jobs.list").ConfigureAwait(true) ?? [];
            var keepId = SelectedJob?.Id;
            _suppressSelectionWriteback = true;
            try
            {
                for (var i = 0; i < jobs.Count; i++)
                {
                    if (i < Jobs.Count && Jobs[i].Id == jobs[i].Id)
                    {
                        // Assigning by index raises a replace for that one slot instead of a reset
                        // of the whole list.
                        Jobs[i] = jobs[i];
                    }
                    else
                    {
                        Jobs.Clear();
                        foreach (var j in jobs)
                        {
                            Jobs.Add(j);
                        }
                        break;
                    }
                }
                while (Jobs.Count > jobs.Count)
                {
                    Jobs.RemoveAt(Jobs.Count - 1);
                }
            }
            finally
            {
                _suppressSelectionWriteback = false;
            }
            // Restored by ID through the backing field, as in ReloadAsync, so a refresh does not
            // navigate. The first job becomes the selection when the kept one has gone.
            var selection = jobs.FirstOrDefault(j => j.Id == keepId) ?? jobs.FirstOrDefault();
            _selectedJob = selection;
            Raise(nameof(SelectedJob));
            RefreshJobProjections();
            await LoadHistoryAsync().ConfigureAwait(true);
            await LoadRunForSelectedJobAsync().ConfigureAwait(true);
            // Clears a banner left by an earlier failure once a refresh succeeds.
            Banner = null;
        }
        catch (AgentException ex)
        {
            Banner = ex.Message;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            ReportUnexpected(ex);
        }
    }

    /// <summary>Re-reads the projections on cards that summarise a job, so they update before the service re-sends the job list.</summary>
    public void RefreshJobProjections()
    {
        // The job cards are read from SelectedJob, so everything is re-raised, and the three job
        // commands re-check their can-execute state.
        RaiseAll();
        RunNowCommand.RaiseCanExecuteChanged();
        RunDrillCommand.RaiseCanExecuteChanged();
        DeleteJobCommand.RaiseCanExecuteChanged();
    }

    /// <summary>Saves a draft from the wizard in place, keeping its identifier and run history.</summary>
    public async Task<bool> SaveJobAsync(JobDto job)
    {
        // A null answer returns false and changes nothing. Agent errors are not caught here and
        // reach the caller.
        var saved = await _client.CallAsync<JobDto>("jobs.save", job).ConfigureAwait(true);
        if (saved is null)
        {
            return false;
        }
        // ToList copies the collection so FindIndex can locate the job by ID. A known ID is
        // replaced in place, and a new one is appended.
        var index = Jobs.ToList().FindIndex(j => j.Id == saved.Id);
        if (index >= 0)
        {
            Jobs[index] = saved;
        }
        else
        {
            Jobs.Add(saved);
        }
        // The saved job becomes the selection through the backing field, with no screen change
        // here.
        _selectedJob = saved;
        Raise(nameof(SelectedJob));
        RefreshJobProjections();
        return true;
    }

    /// <summary>
    /// Asks which kind of job to create. Optional: without it a database job is created.
    /// </summary>
    public Func<NewJobKind?>? ChooseNewJobKind { get; set; }

    private async Task NewJobAsync()
    {
        // Defaults to a database job rather than prompting, so a view mounted
        // without the handler still offers what it always did.
        var kind = ChooseNewJobKind is null ? NewJobKind.Databases : ChooseNewJobKind();
        if (kind is null)
        {
            return;
        }

        var job = NewJobTemplate();
        // A file job uses the Files engine on this machine with the suggested exclusions. Its
        // Databases list holds a single entry, the file set's name.
        if (kind == NewJobKind.Files)
        {
            job.Name = "New file backup";
            job.Connection = new ConnectionDto { Engine = DbEngine.Files, Server = Environment.MachineName };
            job.Files = new FileSetDto
            {
                Name = "Files",
                Excludes = [.. MiriTo.Engine.Files.FileSelection.SuggestedExcludes]
            };
            job.Databases = [job.Files.Name];
        }
        // NewJobCreated receives the saved job, which SaveJobAsync made the selection. The unsaved
        // template is used only when nothing ends up selected.
        await SaveJobAsync(job).ConfigureAwait(true);
        Screen = Screen.Job;
        NewJobCreated?.Invoke(SelectedJob ?? job);
    }

    /// <summary>
    /// Local SQL Server on port 1433, first full backup at the next grid slot after local time now,
    /// KeepLast from the machine default. Email is on, for failures only, just when default
    /// recipients exist.
    /// </summary>
    private JobDto NewJobTemplate() => new()
    {
        Name = "New backup job",
        Connection = new ConnectionDto { Engine = DbEngine.SqlServer, Server = "localhost", Port = 1433 },
        Schedule = new ScheduleDto
        {
            FirstFullStart = ScheduleCalculator.NextGridSlot(DateTime.Now)
        },
        Retention = new RetentionDto { KeepLast = Settings.Retention },
        Email = new EmailDto
        {
            Enabled = !string.IsNullOrWhiteSpace(Settings.DefaultRecipients),
            Recipients = Settings.DefaultRecipients,
            OnFailure = true,
            OnSuccess = false
        }
    };

    public async Task RunNowAsync(BackupKind kind)
    {
        if (SelectedJob is null)
        {
            return;
        }
        // A job with a setup gap is not sent to the agent; a dialog explains what is missing
        // instead.
        if (SelectedJob.SetupGap is { Length: > 0 } gap)
        {
            MessageBox.Show(
                $"\"{SelectedJob.Name}\" is not ready to back anything up yet: {gap}.\n\n"
                    + "Finish setting it up and the run will work. Nothing has been recorded as a failure.",
                "Not ready yet", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        var run = await _client.CallAsync<RunDto>(
            "run.start", new RunNowRequest { JobId = SelectedJob.Id, Kind = kind }).ConfigureAwait(true);
        if (run is null)
        {
            return;
        }
        // Tracked before it is shown, so its end is reported even if it finishes before the next
        // poll sees it.
        TrackStarted(run);
        ActiveRun = run;
        // Cleared for the new run; the log is filled in by the next run load.
        RunLog.Clear();
    }

    private async Task StopRunAsync()
    {
        if (ActiveRun is null)
        {
            return;
        }
        // The returned flag is not used; the panel changes when polling reloads the run.
        await _client.CallAsync<bool>("run.stop", new IdRequest { Id = ActiveRun.Id }).ConfigureAwait(true);
    }

    private async Task RunDrillAsync()
    {
        if (SelectedJob is null)
        {
            return;
        }
        // A drill is started like a run and shown in the same panel and log.
        var run = await _client.CallAsync<RunDto>("drill.start", new IdRequest { Id = SelectedJob.Id }).ConfigureAwait(true);
        if (run is null)
        {
            return;
        }
        TrackStarted(run);
        ActiveRun = run;
        RunLog.Clear();
    }

    private async Task DeleteJobAsync()
    {
        if (SelectedJob is null)
        {
            return;
        }
        // Anything but OK on the confirmation leaves the job alone.
        if (MessageBox.Show(
                $"Delete the job \"{SelectedJob.Name}\"?\n\nArchives already stored at its destinations are left untouched, but MiriTo will stop tracking them and will no longer be able to build a restore chain from them.",
                "Delete backup job", MessageBoxButton.OKCancel, MessageBoxImage.Warning) != MessageBoxResult.OK)
        {
            return;
        }
        // After deletion a full reload picks the next selection and rebuilds the history filters.
        await _client.CallVoidAsync("jobs.delete", new IdRequest { Id = SelectedJob.Id }).ConfigureAwait(true);
        await ReloadAsync().ConfigureAwait(true);
    }

    /// <summary>The archive password, fetched fresh from the service each time it is asked for.</summary>
    public Task<ArchiveKeyDto?> GetArchivePasswordAsync() =>
        _client.CallAsync<ArchiveKeyDto>("settings.archivekey");

    /// <summary>
    /// Set only by ReloadAsync after a non-null "settings.get".
    /// </summary>
    public bool SettingsLoaded { get; private set; }

    public async Task SaveSettingsAsync(SettingsDto settings)
    {
        // Guards the save, not the control that triggers it, so there is exactly one
        // path able to overwrite the stored machine settings, however it is reached.
        if (!SettingsLoaded)
        {
            throw new AgentException("Settings have not been read from the backup service yet, so saving now would replace them with defaults. Start the service, then try again.");
        }
        // The copy the service returns becomes Settings. The startup entry is then written from
        // whatever Settings holds, saved or not.
        var saved = await _client.CallAsync<SettingsDto>("settings.save", settings).ConfigureAwait(true);
        if (saved is not null)
        {
            Settings = saved;
        }
        StartupEntry.Apply(Settings.LaunchOnStartup);
    }

    /// <summary>
    /// Exposes the same transport this view model uses.
    /// </summary>
    public IAgentTransport Client => _client;

    public void StopPolling()
    {
        // Cancelling the token ends the poll loop, including a pending "events.wait" or 5-second
        // delay. The watcher is disposed when there is one.
        _pollCancellation.Cancel();
        _serviceWatcher?.Dispose();
    }
}
