/*
 * Shows the backup status that machines publish to a shared destination, one row per machine with
 * a nested row per job. When the window loads, it first checks the edition. Without Datacenter it
 * replaces the content with an upgrade note. With Datacenter it asks the service for the candidate
 * destinations ("fleet.sources") and fills SourceBox with them. Choosing a destination or pressing
 * Refresh calls "fleet.get" for that destination and turns each machine and job into display
 * records. SourceBox's index and _sources must stay in step, and _loading keeps estate loads from
 * overlapping.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using MiriTo.App.ViewModels;
using MiriTo.Contracts;

namespace MiriTo.App.Dialogs;

/// <summary>
/// Every machine that publishes to a shared backup destination — the fleet view.
///
/// A machine writes a small status file beside its archives on the backup storage
/// after each run. The service reads those statuses and this window draws them.
/// Reading a file is not talking to another machine: it needs nothing to be
/// installed there and nothing to be enrolled.
/// </summary>
public partial class FleetDialog : ModalWindow
{
    private readonly MainViewModel _model;
    /// <summary>
    /// True while a "fleet.get" call is in flight, so selection changes or Refresh clicks during it
    /// return at once instead of starting a second request.
    /// </summary>
    private bool _loading;
    /// <summary>
    /// Same order as the SourceBox entries, so SelectedIndex indexes it directly. It stays empty if
    /// loading fails or there are no destinations.
    /// </summary>
    private List<FleetSourceDto> _sources = [];

    public FleetDialog(MainViewModel model)
    {
        _model = model;
        InitializeComponent();
        Loaded += async (_, _) => await LoadSourcesAsync();
    }

    /// <summary>
    /// Returns true when the upgrade note has taken over the window. SourceBox and Refresh are then
    /// disabled, so no estate load can start.
    /// </summary>
    private bool ShowUpsellIfNotLicensed()
    {
        if (_model.IsDatacenter)
        {
            return false;
        }

        SourceBox.IsEnabled = false;
        RefreshButton.IsEnabled = false;
        SourceNote.Text = "";
        MachineList.ItemsSource = null;

        ProblemBox.BorderBrush = Brushes.Transparent;
        ProblemBox.Background = (Brush)FindResource("AccentTint");
        ProblemText.Text =
            "The estate view is part of Datacenter. It reads the status files your machines already write beside their archives and shows every one of them in a single list — run outcomes, how much data is at risk, measured recovery time, drill coverage and what runs next.\n\n"
            + "This machine is publishing its own status now, whatever edition it holds. One Datacenter licence anywhere on this storage — including on this machine — shows you the whole estate immediately, with nothing to install on the others and nothing to enrol.";
        ProblemBox.Visibility = Visibility.Visible;
        UpgradeLink.Visibility = Visibility.Visible;

        return true;
    }

    private async Task LoadSourcesAsync()
    {
        if (ShowUpsellIfNotLicensed())
        {
            return;
        }

        try
        {
            var sources = await _model.Client.CallAsync<List<FleetSourceDto>>("fleet.sources");
            // A null reply is treated as no destinations and ends in the message below.
            _sources = sources ?? [];
        }
        catch (Exception ex)
        {
            ShowProblem(ex.Message);
            return;
        }

        if (_sources.Count == 0)
        {
            ShowProblem("No job has a destination yet, so there is no shared storage to read an estate from.");
            SourceBox.IsEnabled = false;
            RefreshButton.IsEnabled = false;
            return;
        }

        // Built from _sources in the same order, which is what lets LoadEstateAsync map the
        // selected index back to a source.
        SourceBox.ItemsSource = _sources.Select(s =>
            $"{s.Label} — {s.Target}"
            + (s.CanEnumerate ? "" : "  (cannot be listed)")).ToList();
        // Selects the first destination, so one is chosen as soon as the list appears.
        SourceBox.SelectedIndex = 0;
    }

    /// <summary>
    /// Fire-and-forget: LoadEstateAsync catches failures of the service call itself and shows them
    /// in the problem box.
    /// </summary>
    private void OnSourceChanged(object sender, SelectionChangedEventArgs e) => _ = LoadEstateAsync();

    private async Task LoadEstateAsync()
    {
        // SelectedIndex is -1 when nothing is selected. The upper bound covers a list that no
        // longer matches the box.
        if (_loading || SourceBox.SelectedIndex < 0 || SourceBox.SelectedIndex >= _sources.Count)
        {
            return;
        }

        var source = _sources[SourceBox.SelectedIndex];
        SourceNote.Text = source.CanEnumerate
            ? $"Held by \"{source.JobName}\". Machines publish here after each of their own backups."
            : source.Why;

        // Returns before _loading is set, so a destination that cannot be listed never blocks
        // later loads.
        if (!source.CanEnumerate)
        {
            MachineList.ItemsSource = null;
            ShowProblem(source.Why);
            return;
        }

        _loading = true;
        RefreshButton.IsEnabled = false;
        // Hides the previous message before the new request, so an old error does not linger
        // beside fresh results.
        ProblemBox.Visibility = Visibility.Collapsed;
        MachineList.ItemsSource = null;

        try
        {
            var report = await _model.Client.CallAsync<FleetReportDto>("fleet.get", new FleetQuery { DestinationId = source.DestinationId });
            if (report == null)
            {
                ShowProblem("The agent returned nothing.");
                return;
            }

            // A reported problem does not stop the machines from being listed, so a partial estate
            // is still shown.
            if (report.Problem.Length > 0)
            {
                ShowProblem(report.Problem);
            }

            MachineList.ItemsSource = report.Machines.Select(Row).ToList();
        }
        catch (Exception ex)
        {
            ShowProblem(ex.Message);
        }
        finally
        {
            // Also runs after the early return for a null report, so Refresh is re-enabled on
            // every path.
            _loading = false;
            RefreshButton.IsEnabled = true;
        }
    }

    private static MachineRow Row(FleetMachineDto machine)
    {
        var status = machine.Status;
        // A job counts as failing if its last run failed or it has any failures in the recent
        // count, even when the last run succeeded.
        var anyFailing = status.Jobs.Exists(j => j.LastResult == RunStatus.Failed || j.RecentFailures > 0);

        // The order sets the precedence: an unreadable status is Bad, and a stale machine is Warn
        // even when a job is failing. Only fresh machines show Bad for failing jobs.
        var accent = machine.Problem.Length > 0 ? Format.Bad
            : machine.Stale ? Format.Warn
            : anyFailing ? Format.Bad
            : Format.Ok;

        // A default WrittenUtc means no status was ever written. Stale and fresh both report the
        // age, worded differently.
        var freshness = machine.Problem.Length > 0 ? "unreadable"
            : status.WrittenUtc == default ? "never published"
            : machine.Stale ? $"last heard from {Format.Duration(machine.Age)} ago"
            : $"updated {Format.Duration(machine.Age)} ago";

        var summary = status.Jobs.Count == 0
            ? "No jobs published."
            : $"{status.Jobs.Count} job(s), {status.DatabaseCount} database(s) · MiriTo {status.ProductVersion}";

        return new MachineRow(
            status.MachineName,
            summary,
            freshness,
            accent,
            machine.IsThisMachine ? Visibility.Visible : Visibility.Collapsed,
            machine.Problem,
            machine.Problem.Length > 0 ? Visibility.Visible : Visibility.Collapsed,
            [.. status.Jobs.Select(JobRow)]);
    }

    private static FleetJobRow JobRow(FleetJobDto job)
    {
        // With no completed run the dot is muted, whatever LastResult holds.
        var dot = !job.LastRunUtc.HasValue ? Format.Muted : job.LastResult switch
        {
            RunStatus.Succeeded => Format.Ok,
            RunStatus.Cancelled => Format.Warn,
            RunStatus.Failed => Format.Bad,
            _ => Format.Muted,
        };

        // Joined with " · " after the engine and server, for example "Sql on db1 · 2h exposed · 3
        // of 4 test-restored · disabled".
        var parts = new List<string>();
        if (!job.LastRunUtc.HasValue)
        {
            parts.Add("no completed backup yet");
        }
        if (job.WorstExposure.HasValue)
        {
            parts.Add($"{Format.Duration(job.WorstExposure.Value)} exposed");
        }
        if (job.SlowestRestore.HasValue)
        {
            parts.Add($"{Format.Duration(job.SlowestRestore.Value)} to restore");
        }
        // Always added, so every job line has at least one part after the server.
        parts.Add(job.DrillsTotal == 0
            ? "no databases to drill"
            : $"{job.DrillsTested} of {job.DrillsTotal} test-restored");
        if (job.RecentFailures > 0)
        {
            parts.Add($"{job.RecentFailures} failure(s) in 7 days");
        }
        if (!job.Enabled)
        {
            parts.Add("disabled");
        }
        if (job.NextRunUtc.HasValue)
        {
            parts.Add($"next {Format.When(job.NextRunUtc)}");
        }

        // Lists the databases after the job name only when there are any.
        var name = job.Databases.Count > 0
            ? $"{job.JobName} — {string.Join(", ", job.Databases)}"
            : job.JobName;

        return new FleetJobRow(name, $"{job.Engine} on {job.Server} · {string.Join(" · ", parts)}", dot);
    }

    /// <summary>
    /// Leaves the list and the source controls as they are, so callers clear or disable what they
    /// need to themselves.
    /// </summary>
    private void ShowProblem(string message)
    {
        ProblemText.Text = message;
        ProblemBox.Visibility = Visibility.Visible;
    }

    private void OnCompareEditions(object sender, RoutedEventArgs e)
    {
        try
        {
            Process.Start(new ProcessStartInfo("https://product.example/backup/#compare") { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            Shell.ReportError(ex);
        }
    }

    private void OnRefresh(object sender, RoutedEventArgs e) => _ = LoadEstateAsync();

    private void OnCancel(object sender, RoutedEventArgs e) => CloseWith(false);

    /// <summary>
    /// Display shape of one machine. The visibilities are already worked out, so the badge and the
    /// problem text show only when they apply.
    /// </summary>
    public sealed record MachineRow(
        string MachineName,
        string Subtitle,
        string Freshness,
        Brush Accent,
        Visibility ThisMachineBadge,
        string Problem,
        Visibility ProblemVisibility,
        List<FleetJobRow> Jobs);

    public sealed record FleetJobRow(string Name, string Detail, Brush Dot);
}
