/*
 * Lets the user edit a job's schedule in a modal dialog and previews the runs it would produce.
 * Load fills the controls from the job's stored schedule, Collect reads them back into a cloned
 * ScheduleDto with every value clamped or normalised, and Recalculate passes that copy to
 * ScheduleCalculator.Plan and Next to rebuild the preview and the start-time warning. The _loading
 * flag stops recalculation while controls are being filled in code. OnSave swaps the collected
 * schedule into the job, asks the model to save it, and puts the old schedule back if saving
 * throws.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using MiriTo.App.ViewModels;
using MiriTo.Contracts;
using MiriTo.Core.Licensing;
using MiriTo.Engine.Scheduling;

namespace MiriTo.App.Dialogs;

/// <summary>
/// The schedule planner: three interval ladders, a window, days, and a month, with a plan
/// recalculated on every change.
/// </summary>
public partial class ScheduleDialog : ModalWindow
{
    private readonly MainViewModel _model;
    private readonly JobDto _job;
    private readonly CheckBox[] _days = new CheckBox[7];
    /// <summary>
    /// Starts true so that change events raised while the constructor fills the controls do not run
    /// Collect against half-filled controls; it is cleared only after Load, followed by one
    /// explicit Recalculate.
    /// </summary>
    private bool _loading = true;

    public ScheduleDialog(MainViewModel model, JobDto job)
    {
        _model = model;
        _job = job;
        InitializeComponent();

        // Exactly 24 entries in hour order, so a combo's SelectedIndex equals the hour; Load and
        // Collect both rely on that mapping.
        for (var hour = 0; hour < 24; hour++)
        {
            var label = ScheduleCalculator.FormatHour(hour);
            WindowFrom.Items.Add(label);
            WindowTo.Items.Add(label);
        }

        // Must run before Load, which writes into the _days array this fills.
        BuildDayToggles();
        Load();
        _loading = false;
        Recalculate();
    }

    private void BuildDayToggles()
    {
        for (var i = 0; i < 7; i++)
        {
            var box = new CheckBox
            {
                Content = ScheduleCalculator.DayNames[i],
                Style = (Style)FindResource("TickBox"),
                Margin = new Thickness(0, 0, 14, 6),
                Foreground = i < 2 ? Format.Freeze("#B3423A") : (System.Windows.Media.Brush)FindResource("Ink700"),
            };
            box.Click += OnRecalculate;
            _days[i] = box;
            DayPanel.Children.Add(box);
        }
    }

    private void Load()
    {
        var schedule = _job.Schedule;

        FullOn.IsChecked = schedule.FullEnabled;
        FullHours.Text = schedule.FullHours.ToString();
        FullMinutes.Text = schedule.FullMinutes.ToString();

        DiffOn.IsChecked = schedule.DiffEnabled;
        DiffHours.Text = schedule.DiffHours.ToString();
        DiffMinutes.Text = schedule.DiffMinutes.ToString();

        LogOn.IsChecked = schedule.LogEnabled;
        LogMinutes.Text = schedule.LogMinutes.ToString();

        WindowOn.IsChecked = schedule.WindowEnabled;
        // Clamping keeps an out-of-range stored hour from becoming an invalid index.
        WindowFrom.SelectedIndex = System.Math.Clamp(schedule.WindowFromHour, 0, 23);
        WindowTo.SelectedIndex = System.Math.Clamp(schedule.WindowToHour, 0, 23);

        MonthOnly.IsChecked = schedule.MonthDaysOnly;
        MonthDays.Text = string.Join(", ", schedule.MonthDays);

        StartBox.Text = schedule.FirstFullStart.ToString("g", System.Globalization.CultureInfo.CurrentCulture);

        for (var i = 0; i < 7; i++)
        {
            // A missing or wrongly sized Days array ticks every day.
            _days[i].IsChecked = schedule.Days is { Length: 7 } ? schedule.Days[i] : true;
        }

        var paid = _model.IsPaidEdition;
        // Differential is locked only when the edition is unpaid and it is currently off, so a
        // schedule that already uses it can still be switched off.
        var locked = !paid && !schedule.DiffEnabled;
        DiffOn.IsEnabled = !locked;
        DiffLocked.Text = FeatureGate.Explain("Differential backup", true);
        DiffLocked.Visibility = locked ? Visibility.Visible : Visibility.Collapsed;

        var datacenter = _model.IsDatacenter;
        var logLocked = !datacenter && !schedule.LogEnabled;
        LogOn.IsEnabled = !logLocked;
        LogLocked.Text = FeatureGate.Explain("Transaction-log backup", false);
        // The log lock notice is hidden for file jobs, whose log row is collapsed below.
        LogLocked.Visibility = logLocked && !_job.IsFileJob ? Visibility.Visible : Visibility.Collapsed;

        if (_job.IsFileJob)
        {
            LogRow.Visibility = Visibility.Collapsed;
            IntroText.Text = "Full backups copy every file; differentials copy only what changed since the last full.";
            IntervalNote.Text = "Backups run at most once an hour; 60 minutes entered as minutes becomes 1 hr.";
            CapabilityNote.Text = "";
        }

        if (!_job.IsFileJob)
        {
            // Say out loud what an engine does NOT do, rather than promising a grid of backups it
            // cannot produce.
            var provider = MiriTo.Engine.Providers.ProviderFactory.Create(_job.Connection.Engine);
            var gaps = new List<string>();
            if (!provider.Supports(BackupKind.Differential))
            {
                gaps.Add("differential");
            }

            if (!provider.Supports(BackupKind.TransactionLog))
            {
                gaps.Add("transaction log");
            }

            // With both kinds unsupported, the two gaps are joined as "differential or transaction
            // log".
            CapabilityNote.Text = gaps.Count == 0
                ? ""
                : _job.EngineLabel + " does not support " + string.Join(" or ", gaps) + " backups — " +
                  "those slots run a full backup instead, and the run is flagged with a warning.";
        }
    }

    private ScheduleDto Collect()
    {
        // Works on a clone so edits never touch the job's schedule until OnSave assigns the
        // result.
        var schedule = _job.Schedule.Clone();
        schedule.FullEnabled = FullOn.IsChecked == true;
        schedule.DiffEnabled = DiffOn.IsChecked == true;
        schedule.LogEnabled = LogOn.IsChecked == true;

        if (_job.IsFileJob)
        {
            // File jobs never get log backups, whatever the checkbox says.
            schedule.LogEnabled = false;
        }

        (schedule.FullHours, schedule.FullMinutes) = ScheduleCalculator.NormaliseInterval(
            Int(FullHours, 24, 0, 720), Int(FullMinutes, 0, 0, 5000), 720);
        (schedule.DiffHours, schedule.DiffMinutes) = ScheduleCalculator.NormaliseInterval(
            Int(DiffHours, 6, 0, 720), Int(DiffMinutes, 0, 0, 5000), 720);

        // The full and differential ladders above feed hours (fallbacks 24 and 6, clamp 0–720) and
        // minutes (clamp 0–5000) to NormaliseInterval with a 720 cap, while log minutes are only
        // clamped to 5–720, with 15 when unparsable.
        schedule.LogMinutes = Int(LogMinutes, 15, 5, 720);

        schedule.WindowEnabled = WindowOn.IsChecked == true;
        // Max maps "no selection" (-1) to hour 0.
        schedule.WindowFromHour = System.Math.Max(0, WindowFrom.SelectedIndex);
        schedule.WindowToHour = System.Math.Max(0, WindowTo.SelectedIndex);

        schedule.MonthDaysOnly = MonthOnly.IsChecked == true;
        // Example: "5, 5; x 40" splits to 5, 5, x, 40; these map to 5, 5, 0, 32; the zero is
        // dropped and Distinct leaves {5, 32}. Text with no valid number becomes {1}.
        schedule.MonthDays = MonthDays.Text
            .Split(new[] { ',', ' ', ';' }, System.StringSplitOptions.RemoveEmptyEntries)
            .Select(t => int.TryParse(t, out var d) ? System.Math.Clamp(d, 1, 32) : 0)
            .Where(d => d > 0)
            .DefaultIfEmpty(1)
            .Distinct()
            .ToArray();

        // Day order follows the _days index, matching the order Load reads them in.
        schedule.Days = _days.Select(d => d.IsChecked == true).ToArray();

        // Unparsable text keeps the stored start time instead of failing.
        schedule.FirstFullStart = System.DateTime.TryParse(StartBox.Text,
            System.Globalization.CultureInfo.CurrentCulture,
            System.Globalization.DateTimeStyles.None, out var start)
            ? start
            : _job.Schedule.FirstFullStart;

        return schedule;
    }

    /// <summary>
    /// Parsed values are clamped, e.g. "9999" with max 720 gives 720, but a fallback is returned as
    /// given without clamping.
    /// </summary>
    private static int Int(TextBox box, int fallback, int min, int max)
    {
        return int.TryParse(box.Text, out var value) ? System.Math.Clamp(value, min, max) : fallback;
    }

    private void OnRecalculate(object sender, RoutedEventArgs e) => Recalculate();
    private void OnRecalculateText(object sender, TextChangedEventArgs e) => Recalculate();

    /// <summary>
    /// Normalise a ladder the moment it loses focus, not on every keystroke — so that typing
    /// "120" does not get rewritten as "2 hr" while it is still being typed.
    /// </summary>
    private void OnIntervalCommitted(object sender, RoutedEventArgs e)
    {
        if (_loading)
        {
            return;
        }

        // Collect does the normalising, and writing its results back shows the user the canonical
        // form.
        var schedule = Collect();
        // Raising _loading makes any recalculation triggered by these text rewrites return early,
        // so only the single Recalculate at the end runs.
        _loading = true;
        FullHours.Text = schedule.FullHours.ToString();
        FullMinutes.Text = schedule.FullMinutes.ToString();
        DiffHours.Text = schedule.DiffHours.ToString();
        DiffMinutes.Text = schedule.DiffMinutes.ToString();
        LogMinutes.Text = schedule.LogMinutes.ToString();
        _loading = false;

        Recalculate();
    }

    private void OnStartNow(object sender, RoutedEventArgs e)
    {
        // The start anchor becomes the next grid slot after the current local time.
        StartBox.Text = ScheduleCalculator.NextGridSlot(System.DateTime.Now)
            .ToString("g", System.Globalization.CultureInfo.CurrentCulture);
        Recalculate();
    }

    private void OnRecalculateSelection(object sender, SelectionChangedEventArgs e) => Recalculate();

    /// <summary>Rebuild the plan: what the next runs of this profile would do.</summary>
    private void Recalculate()
    {
        if (_loading)
        {
            return;
        }

        var schedule = Collect();
        // The preview is limited to the next nine planned runs.
        var runs = ScheduleCalculator.Plan(schedule, 9);

        // Any kind other than Full or Differential is labelled "Log"; full runs get the darker
        // brush.
        PlanList.ItemsSource = runs.Select(p => new PlanRow(
            p.WhenLocal.ToString("g", System.Globalization.CultureInfo.CurrentCulture),
            p.Kind switch
            {
                BackupKind.Full => "Full",
                BackupKind.Differential => "Diff",
                _ => "Log",
            },
            p.Kind == BackupKind.Full ? Format.Freeze("#16191F") : Format.Freeze("#5A6068"))).ToList();

        PlanEmpty.Visibility = runs.Count == 0 ? Visibility.Visible : Visibility.Collapsed;

        var next = ScheduleCalculator.Next(schedule, System.DateTime.Now);
        var fromNow = schedule.FirstFullStart - System.DateTime.Now;
        // The warning shows only when the start is more than five minutes ahead and Next still
        // finds a run, since every slot is measured from that start.
        if (fromNow > System.TimeSpan.FromMinutes(5) && next is not null)
        {
            AnchorWarning.Visibility = Visibility.Visible;
            AnchorWarning.Text =
                $"Nothing will run for {FormatWait(fromNow)}. Every slot is measured from the start time above, " +
                $"which is still in the future — the first backup would be {next.WhenLocal:g}. " +
                "Use \"Start now\" unless you deliberately want it to begin later.";
        }
        else
        {
            AnchorWarning.Visibility = Visibility.Collapsed;
        }
    }

    /// <summary>
    /// At one day or more minutes are dropped, e.g. "1d 3h"; below a day total hours are used, e.g.
    /// 150 minutes gives "2h 30m".
    /// </summary>
    private static string FormatWait(System.TimeSpan span) =>
        span.TotalDays >= 1 ? $"{span.Days}d {span.Hours}h" : $"{(int)span.TotalHours}h {span.Minutes}m";

    private void OnCancel(object sender, RoutedEventArgs e) => CloseWith(false);

    private async void OnSave(object sender, RoutedEventArgs e)
    {
        try
        {
            // The old schedule is kept so that a failed save leaves the job's schedule as it was
            // before rethrowing.
            var previous = _job.Schedule;
            _job.Schedule = Collect();
            try
            {
                await _model.SaveJobAsync(_job);
            }
            catch
            {
                _job.Schedule = previous;
                throw;
            }

            CloseWith(true);
        }
        catch (System.Exception ex)
        {
            // Any error, including a failed save, is reported and the dialog stays open.
            Shell.ReportError(ex);
        }
    }

    /// <summary>One row of the "what it will do" list.</summary>
    public sealed record PlanRow(string When, string Label, System.Windows.Media.Brush Colour);
}
