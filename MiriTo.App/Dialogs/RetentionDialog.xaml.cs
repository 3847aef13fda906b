/*
 * Lets the user edit a job's retention rules, either for the whole job or separately for each
 * destination, and previews how many stored archives each destination would lose. Each scope has a
 * draft in one dictionary: the job under JobScope and each destination under its id, where a null
 * draft means the destination follows the job. Changing scope first validates the boxes on screen
 * and stores them into the current draft, then fills the boxes from the next draft. The preview
 * loads the archive list once, then replans after every edit. Save writes all drafts into the job
 * and puts the old rules back if saving throws.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using MiriTo.App.ViewModels;
using MiriTo.Contracts;
using MiriTo.Core.Licensing;
using MiriTo.Core.Security;
using MiriTo.Engine.Retention;

namespace MiriTo.App.Dialogs;

public partial class RetentionDialog
{
    /// <summary>
    /// Upper bound for every count and day box, enforced by TryReadCount and quoted in the error
    /// messages.
    /// </summary>
    private const int Ceiling = 9999;
    private const string JobScope = "";
    private readonly MainViewModel _model;
    private readonly JobDto _job;
    /// <summary>
    /// The JobScope entry is set in the constructor and is never null. A null destination entry
    /// means that destination follows the job's rules.
    /// </summary>
    private readonly Dictionary<string, RetentionDto?> _drafts = new(StringComparer.Ordinal);
    /// <summary>
    /// Captured after InitializeComponent so the help text can be restored when the floor lock note
    /// is no longer needed.
    /// </summary>
    private readonly string _floorHelp;
    private readonly bool _gfsLocked;
    private readonly bool _floorLocked;
    private string _scope = JobScope;
    private List<ArtifactDto>? _artifacts;
    /// <summary>
    /// Starts true so that change events raised while the window and ScopeBox are being set up are
    /// ignored.
    /// </summary>
    private bool _loading = true;

    public RetentionDialog(MainViewModel model, JobDto job)
    {
        _model = model;
        _job = job;
        InitializeComponent();
        _floorHelp = FloorNote.Text;
        // The drafts are copies, so edits leave the job untouched until Save. A job with no
        // retention starts from a default RetentionDto.
        _drafts[JobScope] = (job.Retention ?? new RetentionDto()).Copy();
        foreach (var destination in job.Destinations)
            _drafts[destination.Id] = destination.Retention?.Copy();

        // Both locks are computed once, over every policy in the job. A feature that some policy
        // already uses is never locked.
        var anyPolicy = job.AllRetention().ToList();
        _gfsLocked = !model.IsDatacenter && !anyPolicy.Any(r => r.GfsEnabled);
        _floorLocked = !model.IsPaidEdition && !anyPolicy.Any(r => r.MinimumAgeDays > 0);

        var scopes = new List<ComboBoxItem>
        {
            new() { Content = job.Destinations.Count > 1
                        ? "This job — every destination that follows it"
                        : "This job", Tag = JobScope },
        };
        scopes.AddRange(job.Destinations.Select(destination => new ComboBoxItem
        {
            Content = destination.DisplayName + " — " + CredentialRedaction.Redact(destination.Target),
            Tag = destination.Id,
        }));
        ScopeBox.ItemsSource = scopes;
        // Setting the index raises OnScopeChanged, but _loading is still true, so the handler
        // returns early. ShowScope below fills the boxes instead.
        ScopeBox.SelectedIndex = 0;
        if (job.Destinations.Count <= 1)
        {
            ScopeBox.Visibility = Visibility.Collapsed;
            ScopeCaption.Visibility = Visibility.Collapsed;
        }
        _loading = false;
        ShowScope(JobScope);
        // Not awaited. LoadAsync catches its own failures and shows them in Preview.
        _ = LoadAsync();
    }

    private static string Text(int value) => value.ToString(System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// Trims the text, parses it with the invariant culture and checks that it lies between min and
    /// Ceiling. For example, " 12 " gives 12, while "0" with min 1 and "10000" both fail.
    /// </summary>
    internal static bool TryReadCount(TextBox box, int min, out int value) =>
        int.TryParse(box.Text.Trim(), System.Globalization.NumberStyles.Integer,
                     System.Globalization.CultureInfo.InvariantCulture, out value)
        && value >= min && value <= Ceiling;

    // ------------------------------------------------------------- load

    private async System.Threading.Tasks.Task LoadAsync()
    {
        try
        {
            // A null reply is treated as an empty list, so every destination shows "nothing stored
            // yet".
            _artifacts = await _model.Client.CallAsync<List<ArtifactDto>>(
                "artifacts.list", new IdRequest { Id = _job.Id }) ?? new List<ArtifactDto>();
        }
        catch (Exception exception)
        {
            // _artifacts stays null after a failure, so RefreshPreview returns before touching
            // Preview and this message stays visible.
            Preview.Text = "Could not read the stored archives: " + exception.Message;
            return;
        }
        RefreshPreview();
    }

    // ------------------------------------------------------------ scopes

    private bool IsDestinationScope => _scope != JobScope;

    private void ShowScope(string scope)
    {
        _loading = true;
        _scope = scope;
        // A following destination shows the job's draft, read-only, so the user sees the rules it
        // inherits.
        var ownRules = scope == JobScope || _drafts[scope] != null;
        var shown = _drafts[scope] ?? _drafts[JobScope]!;

        OwnRulesPanel.Visibility = scope == JobScope ? Visibility.Collapsed : Visibility.Visible;
        OwnRulesToggle.IsChecked = ownRules;
        OwnRulesNote.Text = ownRules
            ? "This destination keeps what is set below, whatever the job's own rules say."
            : "Follows the job's rules, shown below. Turn this on to keep more or less here — " +
              "for example a week on a local disk and a year of monthlies in the cloud.";

        // ReadPolicy rejects 0 here, so a stored 0 is shown as 1 and reads back as a valid value.
        KeepLast.Text = Text(Math.Max(1, shown.KeepLast));
        GfsToggle.IsChecked = shown.GfsEnabled;
        KeepDaily.Text = Text(shown.KeepDaily);
        KeepWeekly.Text = Text(shown.KeepWeekly);
        KeepMonthly.Text = Text(shown.KeepMonthly);
        KeepYearly.Text = Text(shown.KeepYearly);
        MinimumAge.Text = Text(shown.MinimumAgeDays);

        RulesPanel.IsEnabled = ownRules;
        RulesPanel.Opacity = ownRules ? 1 : 0.6;

        // The toggle is disabled only when GFS is locked and off in the rules shown.
        var gfsBlocked = _gfsLocked && !shown.GfsEnabled;
        GfsToggle.IsEnabled = !gfsBlocked;
        GfsLocked.Text = FeatureGate.Explain("Grandfather-father-son retention", false);
        GfsLocked.Visibility = gfsBlocked ? Visibility.Visible : Visibility.Collapsed;

        var floorLocked = _floorLocked && shown.MinimumAgeDays == 0;
        MinimumAge.IsEnabled = !floorLocked;
        FloorNote.Text = floorLocked
            ? FeatureGate.Explain("A minimum retention age", true)
            : _floorHelp;
        // Cleared before UpdateGfsState and RefreshPreview, because both read the boxes that were
        // just filled.
        _loading = false;

        UpdateGfsState();
        RefreshPreview();
    }

    /// <summary>
    /// Returns false, with the problem shown, when the boxes are invalid. A destination that
    /// follows the job stores null without reading the boxes.
    /// </summary>
    private bool StoreScope()
    {
        if (IsDestinationScope && OwnRulesToggle.IsChecked != true)
        {
            _drafts[_scope] = null;
            return true;
        }
        var (policy, problem) = ReadPolicy();
        ShowProblem(problem);
        if (policy == null)
            return false;
        _drafts[_scope] = policy;
        return true;
    }

    private void OnScopeChanged(object sender, SelectionChangedEventArgs e)
    {
        // Ignores selections made in code and reselection of the scope already shown.
        if (_loading || ScopeBox.SelectedItem is not ComboBoxItem { Tag: string scope } || scope == _scope)
            return;
        // Invalid input keeps the user on the current scope. The old item is reselected under
        // _loading so this handler does not run again.
        if (!StoreScope())
        {
            _loading = true;
            ScopeBox.SelectedItem = ((System.Collections.IEnumerable)ScopeBox.ItemsSource)
                .Cast<ComboBoxItem>().First(i => (string)i.Tag == _scope);
            _loading = false;
            return;
        }
        ShowScope(scope);
    }

    private void OnOwnRulesChanged(object sender, RoutedEventArgs e)
    {
        if (_loading || !IsDestinationScope)
            return;
        // Turning own rules on starts from a copy of the job's stored draft. Turning it off
        // discards the destination's draft.
        _drafts[_scope] = OwnRulesToggle.IsChecked == true ? _drafts[JobScope]!.Copy() : null;
        ShowScope(_scope);
    }

    private void OnInputChanged(object sender, RoutedEventArgs e)
    {
        if (_loading)
            return;
        UpdateGfsState();
        RefreshPreview();
    }

    private void UpdateGfsState()
    {
        GfsGrid.IsEnabled = GfsToggle.IsChecked == true;
        GfsGrid.Opacity = GfsGrid.IsEnabled ? 1 : 0.5;
    }

    private void ShowProblem(string problem)
    {
        Error.Text = problem;
        Error.Visibility = problem.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>Reads the boxes on screen into a policy, or an inline problem when a number is wrong.</summary>
    private (RetentionDto? Policy, string Problem) ReadPolicy()
    {
        if (!TryReadCount(KeepLast, 1, out var keepLast))
            return (null, $"Keep the newest of each kind: enter a whole number from 1 to {Ceiling}.");
        if (!TryReadCount(MinimumAge, 0, out var minimumAge))
            return (null, $"Minimum age: enter a number of days from 0 to {Ceiling}.");

        // The result starts from a copy of the scope's draft. When GFS is off, the daily to yearly
        // counts keep their earlier values instead of being read from the boxes.
        var policy = (_drafts[_scope] ?? _drafts[JobScope]!).Copy();
        policy.KeepLast = keepLast;
        policy.MinimumAgeDays = minimumAge;
        policy.GfsEnabled = GfsToggle.IsChecked == true;
        if (policy.GfsEnabled)
        {
            if (!TryReadCount(KeepDaily, 0, out var daily) || !TryReadCount(KeepWeekly, 0, out var weekly)
                || !TryReadCount(KeepMonthly, 0, out var monthly) || !TryReadCount(KeepYearly, 0, out var yearly))
                return (null, $"Long-term copies: enter whole numbers from 0 to {Ceiling}.");
            // For example, GFS on with counts 0, 0, 0, 0 is rejected, but 7, 0, 0, 0 is accepted.
            if (daily + weekly + monthly + yearly == 0)
                return (null, "Long-term copies are on but every count is 0. Set at least one, or turn them off.");
            policy.KeepDaily = daily;
            policy.KeepWeekly = weekly;
            policy.KeepMonthly = monthly;
            policy.KeepYearly = yearly;
        }
        return (policy, "");
    }

    /// <summary>The drafts as they stand, using the values in the boxes for the scope on
    /// screen. Null, with the problem, when the boxes hold no valid policy.</summary>
    private Dictionary<string, RetentionDto?>? CurrentDrafts(out string problem)
    {
        // Built as a new dictionary, so only the copy gets the on-screen policy and the preview
        // never commits unsaved edits to _drafts.
        var drafts = new Dictionary<string, RetentionDto?>(_drafts, StringComparer.Ordinal);
        problem = "";
        if (IsDestinationScope && OwnRulesToggle.IsChecked != true)
        {
            drafts[_scope] = null;
            return drafts;
        }
        var (policy, message) = ReadPolicy();
        problem = message;
        if (policy == null)
            return null;
        drafts[_scope] = policy;
        return drafts;
    }

    private void RefreshPreview()
    {
        var drafts = CurrentDrafts(out var problem);
        ShowProblem(problem);
        // Problems are shown even before the archives arrive, but the plan needs the archive list.
        if (_artifacts == null)
            return;
        Preview.Foreground = Format.Muted;
        if (drafts == null)
        {
            Preview.Text = "—";
            return;
        }
        if (_job.Destinations.Count == 0)
        {
            Preview.Text = "This job has no destinations yet.";
            return;
        }
        var now = DateTime.UtcNow;
        var text = new StringBuilder();
        var willRemove = 0;
        foreach (var destination in _job.Destinations)
        {
            // Safe to use the null-forgiving operator because the JobScope entry is always set.
            var policy = drafts[destination.Id] ?? drafts[JobScope]!;
            // The "(own rules)" tag appears only when there is more than one destination to tell
            // apart.
            var own = _job.Destinations.Count > 1 && drafts[destination.Id] != null ? " (own rules)" : "";
            var stored = _artifacts.Where(a => a.DestinationId == destination.Id).ToList();
            if (text.Length > 0)
                text.AppendLine();
            if (stored.Count == 0)
            {
                text.Append($"{destination.DisplayName}{own}: nothing stored yet.");
                continue;
            }
            // Counts decisions whose Keep is false. For example, 10 stored archives with 3 not
            // kept shows "keeps 7 of 10, removes 3".
            var removed = RetentionPlanner.Plan(stored, policy, destination.AppendOnly, now)
                                          .Count(decision => !decision.Keep);
            willRemove += removed;
            text.Append(removed == 0
                ? $"{destination.DisplayName}{own}: keeps all {stored.Count} archives."
                : $"{destination.DisplayName}{own}: keeps {stored.Count - removed} of {stored.Count}, removes {removed}.");
        }
        Preview.Text = text.ToString();
        if (willRemove > 0)
            Preview.Foreground = Format.Bad;
    }

    // ------------------------------------------------------- save / cancel

    private void OnCancel(object sender, RoutedEventArgs e) => CloseWith(false);

    /// <summary>
    /// Declared async void, so every exception is caught below and reported through
    /// Shell.ReportError.
    /// </summary>
    private async void OnSave(object sender, RoutedEventArgs e)
    {
        try
        {
            // Commits the boxes on screen first. Invalid input stops the save and leaves the
            // problem visible.
            if (!StoreScope())
                return;
            var previousJob = _job.Retention;
            // Snapshots the current rules so the job object is not left holding unsaved rules if
            // the save fails.
            var previousDestinations = _job.Destinations.ToDictionary(d => d.Id, d => d.Retention);
            _job.Retention = _drafts[JobScope];
            foreach (var destination in _job.Destinations)
                destination.Retention = _drafts[destination.Id];
            try
            {
                await _model.SaveJobAsync(_job);
            }
            catch
            {
                _job.Retention = previousJob;
                foreach (var destination in _job.Destinations)
                    destination.Retention = previousDestinations[destination.Id];
                // Rethrown to the outer catch, which reports the error; the dialog stays open.
                throw;
            }
            CloseWith(true);
        }
        catch (Exception exception) { Shell.ReportError(exception); }
    }
}
