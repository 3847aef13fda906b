/*
 * Loads the job's catalogued archives, lets the user pick a database and a restore point, and
 * previews the backup chain and a timeline before a restore starts through the service client.
 * Changing the database fetches trust ratings, then rebuilds the point list and the
 * recommendation. Rebuilding the points, or changing the point, queries the chain again, and the
 * chain decides whether Start is enabled. Start runs a series of confirmations, sends one restore
 * request and then polls the run on a timer until its status leaves Running. The _busy flag ties
 * polling, starting and closing together, so closing during a running restore asks first.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;
using MiriTo.App.ViewModels;
using MiriTo.Contracts;
using MiriTo.Core.Diagnostics;
using MiriTo.Core.Util;

namespace MiriTo.App.Dialogs;

/// <summary>
/// Restores a job's backups, either over the original database or into a new database,
/// on this server or another one. Before anything starts it previews the backup chain the
/// chosen point needs, and says so when that chain is incomplete.
/// </summary>
public partial class RestoreDialog
{
    private readonly MainViewModel _model;
    private readonly JobDto _job;
    private readonly RunDto? _sourceRun;
    /// <summary>
    /// Console lines for the running restore. PollAsync replaces the whole contents on each tick
    /// rather than appending.
    /// </summary>
    private readonly ObservableCollection<LogLineDto> _log = new();
    /// <summary>
    /// Polls the restore every 700 ms. It starts only after the service accepts a restore and stops
    /// on a final status, on a polling error or on close.
    /// </summary>
    private readonly DispatcherTimer _poll = new() { Interval = TimeSpan.FromMilliseconds(700) };

    /// <summary>
    /// Every archive catalogued for the job, across all databases. Each use filters it by database,
    /// and releasing holds edits these records in place.
    /// </summary>
    private List<ArtifactDto> _artifacts = new();
    /// <summary>
    /// The chain for the current database and point, as last returned. It keeps its previous value
    /// when a query throws or returns null.
    /// </summary>
    private RestoreChainDto? _chain;
    /// <summary>
    /// Trust ratings for the selected database, or null when none could be read. Null hides the
    /// recommendation card and leaves headlines, colours and pin marks out.
    /// </summary>
    private RestorePointsDto? _points;
    /// <summary>
    /// The last name filled in automatically, kept so a later database change can tell whether the
    /// user has typed a name of their own.
    /// </summary>
    private string _suggestedName = "";
    /// <summary>
    /// Id of the accepted restore run. PollAsync and OnStop do nothing while it is null.
    /// </summary>
    private string? _runId;
    /// <summary>
    /// True from an accepted start until polling sees a final status or fails. It blocks a second
    /// start and makes closing ask for confirmation.
    /// </summary>
    private bool _busy;

    public RestoreDialog(MainViewModel model, JobDto job, RunDto? sourceRun)
    {
        _model = model;
        _job = job;
        _sourceRun = sourceRun;

        // InitializeComponent has to run first, because every line below it touches controls that
        // the XAML creates.
        InitializeComponent();
        // Checking the mode here can raise OnModeChanged before the later fields exist, which is
        // why that handler guards on NewName being null.
        ModeNew.IsChecked = true;
        ConsoleLines.ItemsSource = _log;
        // Errors inside PollAsync are caught there, so this async event handler does not throw.
        _poll.Tick += async (_, _) => await PollAsync();

        Subtitle.Text = $"{job.Name} — {job.EngineLabel} on {job.Connection.Server}";
        // The service calls wait for Loaded, so the window is already shown while the catalogue is
        // fetched.
        Loaded += async (_, _) => await LoadAsync();
    }

    // --- load ----------------------------------------------------------------

    private async Task LoadAsync()
    {
        try
        {
            var artifacts = await _model.Client.CallAsync<List<ArtifactDto>>(
                "artifacts.list", new IdRequest { Id = _job.Id });
            // A null reply is treated as an empty catalogue.
            _artifacts = artifacts ?? new();

            // The list merges names that have archives with the job's configured databases, so a
            // configured database with no archive yet still appears. The comparison ignores case,
            // so "Sales" and "sales" appear once, and the spelling met first is kept.
            var databases = _artifacts.Select(a => a.DatabaseName)
                .Concat(_job.Databases)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(n => n)
                .ToList();
            DatabaseBox.ItemsSource = databases;

            // The preferred database is the one from the run the dialog was opened from, otherwise
            // the first sorted name. If the run's database is not in the list, the first entry is
            // selected instead.
            var preferred = _sourceRun?.PrimaryDatabase ?? databases.FirstOrDefault() ?? "";
            DatabaseBox.SelectedItem = databases.FirstOrDefault(d => d.Equals(preferred, StringComparison.OrdinalIgnoreCase))
                                       ?? databases.FirstOrDefault();

            // With no databases there is nothing to restore, so Start is disabled and the summary
            // says why.
            if (databases.Count == 0)
            {
                ChainSummary.Text = "MiriTo has not catalogued any archives for this job yet.";
                StartButton.IsEnabled = false;
            }
        }
        catch (Exception ex) { Shell.ReportError(ex); }
    }

    /// <summary>
    /// The returned task is discarded, so ReloadForDatabaseAsync has to deal with its own failures.
    /// </summary>
    private void OnDatabaseChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        => _ = ReloadForDatabaseAsync();

    private async Task ReloadForDatabaseAsync()
    {
        if (DatabaseBox.SelectedItem is not string database) return;

        // Cleared first, so that a failed ratings call leaves no ratings from the previously
        // selected database behind.
        _points = null;
        try
        {
            // Decorates what the catalogue already holds rather than replacing it, so a
            // rating that cannot be read never costs the user their restore.
            _points = await _model.Client.CallAsync<RestorePointsDto>(
                "artifacts.trust",
                new RestorePointsQuery { JobId = _job.Id, DatabaseName = database });
        }
        catch (Exception ex) { AppLog.Warn($"Restore point ratings could not be read for {database}: {ex.Message}"); }

        // Runs whether or not ratings were read, so the point list always matches the selected
        // database. Without ratings, the labels simply lack a headline.
        RebuildPoints();
        ShowRecommendation();
    }

    private void RebuildPoints()
    {
        if (DatabaseBox.SelectedItem is not string database) return;

        // Holds every archive of the database whatever its kind, newest first. When the finish
        // time is unknown, the creation time is used instead.
        var fulls = _artifacts
            .Where(a => a.DatabaseName.Equals(database, StringComparison.OrdinalIgnoreCase))
            .OrderByDescending(a => a.BackupFinishUtc ?? a.CreatedUtc)
            .ToList();

        var trust = TrustById();

        // First option is always "now" (the most recent recoverable point), then each full.
        var choices = new List<PointChoice> { new("Most recent recoverable point", null, "") };
        // Each later choice carries the archive's time and id. The first choice has no time and an
        // empty id; StartAsync sends that id as null and RefreshChainAsync turns the missing time
        // into the current time.
        choices.AddRange(fulls.Select(a =>
        {
            trust.TryGetValue(a.Id, out var pt);
            // A label reads time · kind · size, with " · " and the rating headline appended only
            // when the archive has a rating.
            var label = $"{Format.When(a.BackupFinishUtc ?? a.CreatedUtc)} · {Format.Kind(a.Kind)} · {Format.Size(a.SizeBytes)}"
                      + (pt is null ? "" : $" · {pt.Headline}");
            return new PointChoice(label, a.BackupFinishUtc ?? a.CreatedUtc, a.Id);
        }));

        PointBox.ItemsSource = choices;
        PointBox.DisplayMemberPath = "Label";

        // The default selection is index 0, the "most recent" entry.
        var focus = 0;
        if (_sourceRun is not null)
        {
            // When the dialog was opened from a run, that run's archive is found and then located
            // among the choices by its time. FindIndex returns -1 when no choice has that time,
            // and Math.Max turns that back into 0.
            var match = fulls.FirstOrDefault(a => a.RunId == _sourceRun.Id);
            if (match is not null)
                focus = choices.FindIndex(p => p.When == (match.BackupFinishUtc ?? match.CreatedUtc));
        }
        PointBox.SelectedIndex = Math.Max(0, focus);

        // The name is replaced only when it is blank or still equals the previous suggestion.
        // Moving from Sales to Hr turns "Sales_restored" into "Hr_restored" but leaves a typed
        // "Sales_copy" alone.
        if (NewName.Text.Trim().Length == 0 || NewName.Text.Trim() == _suggestedName)
        {
            _suggestedName = $"{database}_restored";
            NewName.Text = _suggestedName;
        }

        // The new point list has a new selection, so the chain must follow. RefreshChainAsync puts
        // its own errors in the summary.
        _ = RefreshChainAsync();
    }

    private void OnPointChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        => _ = RefreshChainAsync();

    // --- restoring elsewhere -------------------------------------------------

    private void OnTargetServerToggled(object sender, RoutedEventArgs e)
    {
        // The server box and its hint appear only while the different-server option is ticked.
        var other = OtherServer.IsChecked == true;
        TargetServerBox.Visibility = other ? Visibility.Visible : Visibility.Collapsed;
        TargetServerHint.Visibility = other ? Visibility.Visible : Visibility.Collapsed;

        // The password field is offered only for another server, and only when the job's
        // connection has a stored password. The label names the connection's user when one is set.
        var askPassword = other && _job.Connection.HasStoredPassword;
        TargetPasswordPanel.Visibility = askPassword ? Visibility.Visible : Visibility.Collapsed;
        TargetPasswordLabel.Text = string.IsNullOrWhiteSpace(_job.Connection.User)
            ? "Password on the target server"
            : $"Password for {_job.Connection.User} on the target server";

        // The first time the option is ticked, the box is filled with the job's own server and
        // selected, so the user edits it rather than retyping. A name already entered is kept.
        if (other && TargetServerBox.Text.Length == 0)
        {
            TargetServerBox.Text = _job.Connection.Server;
            TargetServerBox.Focus();
            TargetServerBox.SelectAll();
        }
    }

    private void OnModeChanged(object sender, RoutedEventArgs e)
    {
        // Fires whilst the window is still building itself, before the fields below exist.
        if (NewName is null) return;
        // The chosen card gets the accent tint and border, and the other gets white with the plain
        // line border. The new name box can be edited only in new-database mode.
        var isNew = ModeNew.IsChecked == true;
        NewCard.Background = isNew ? (Brush)FindResource("AccentTint") : Brushes.White;
        NewCard.BorderBrush = isNew ? (Brush)FindResource("Accent") : (Brush)FindResource("Line");
        OriginalCard.Background = isNew ? Brushes.White : (Brush)FindResource("AccentTint");
        OriginalCard.BorderBrush = isNew ? (Brush)FindResource("Line") : (Brush)FindResource("Accent");
        NewName.IsEnabled = isNew;
    }

    // --- held backups --------------------------------------------------------
    //
    // Retention never deletes a backup held back from it, so the screen has to say which
    // databases have copies that will never age out, and why, or the user is left wondering
    // why "for N days" turned out not to mean that.

    private void ShowHolds(string database)
    {
        // A held archive is a pinned archive of this database, matched without regard to case.
        var held = _artifacts.Where(a => a.Pinned
                                         && string.Equals(a.DatabaseName, database, StringComparison.OrdinalIgnoreCase))
                             .ToList();
        if (held.Count == 0)
        {
            HoldPanel.Visibility = Visibility.Collapsed;
            return;
        }

        // Counts distinct backups by run id, or by the remote file name when an archive has no run
        // id. Three archives from one run give 1, and the title then names the newest archive's
        // creation time.
        var runs = held.Select(a => a.RunId.Length > 0 ? a.RunId : Path.GetFileName(a.RemotePath))
                       .Distinct(StringComparer.OrdinalIgnoreCase).Count();
        var latest = held.OrderByDescending(a => a.CreatedUtc).First();

        HoldTitle.Text = runs == 1
            ? $"The backup from {latest.CreatedUtc.ToLocalTime():g} is held back from retention"
            : $"{runs} backups of {database} are held back from retention";

        // The reason is trimmed, loses its trailing full stops and gets a capital first letter
        // before ". " is added, so "data looked destroyed." becomes "Data looked destroyed. ". An
        // empty reason adds nothing.
        var why = latest.PinReason.Trim().TrimEnd('.');
        if (why.Length > 0) why = char.ToUpperInvariant(why[0]) + why[1..] + ". ";

        HoldText.Text = $"{why}Retention never deletes a held backup. Release it once you know the data is fine, or once you "
                      + "have restored what you needed.";
        HoldPanel.Visibility = Visibility.Visible;
    }

    private async void OnReleaseHold(object sender, RoutedEventArgs e)
    {
        if (DatabaseBox.SelectedItem is not string database) return;

        // Cancel is the default button, so pressing Enter does not release anything.
        if (MessageBox.Show(
                $"Release the hold on {database}'s held-back backups?\n\n" +
                "They were kept because a later backup found the data looked destroyed. Once released they follow this job's " +
                "retention like any other backup, so the next backup may delete them.\n\n" +
                "Release only if you have checked the data is fine, or have restored what you needed.",
                "Release hold", MessageBoxButton.OKCancel, MessageBoxImage.Warning, MessageBoxResult.Cancel)
            != MessageBoxResult.OK) return;

        // The button is disabled during the call so it cannot be pressed twice. The finally block
        // re-enables it whether the call succeeds or fails.
        ReleaseHoldButton.IsEnabled = false;
        try
        {
            // The service returns how many copies it released. That count is used only in the
            // message.
            var released = await _model.Client.CallAsync<int>(
                "artifacts.release", new ReleaseHoldsRequest { JobId = _job.Id, DatabaseName = database });

            // Updated in place, so the chain below sees copies that are back under retention
            // and the timeline stops marking them as held.
            foreach (var a in _artifacts.Where(a => a.Pinned
                                                    && string.Equals(a.DatabaseName, database, StringComparison.OrdinalIgnoreCase)))
            {
                a.Pinned = false;
                a.PinReason = "";
            }

            // With nothing pinned any more, the hold panel hides. RebuildPoints then refreshes the
            // point labels and, through RefreshChainAsync, the chain and the timeline.
            ShowHolds(database);
            RebuildPoints();
            MessageBox.Show(released == 1 ? "Released 1 held copy." : $"Released {released} held copies.",
                            "Release hold", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex) { Shell.ReportError(ex); }
        finally { ReleaseHoldButton.IsEnabled = true; }
    }

    private async Task RefreshChainAsync()
    {
        if (DatabaseBox.SelectedItem is not string database) return;

        // Holds are shown before the chain query, so they stay up to date even if the query fails.
        ShowHolds(database);

        // The "most recent" choice has no time, so the chain is asked for the current UTC time.
        var target = (PointBox.SelectedItem as PointChoice)?.When ?? DateTime.UtcNow;

        try
        {
            _chain = await _model.Client.CallAsync<RestoreChainDto?>(
                "artifacts.chain", new ChainQuery { JobId = _job.Id, DatabaseName = database, TargetUtc = target });
        }
        catch (Exception ex)
        {
            // On failure the error text replaces the summary. The problem line, the Start button
            // and the timeline keep their previous state.
            ChainSummary.Text = ex.Message;
            return;
        }
        // A null chain leaves the whole display as it was.
        if (_chain is null) return;

        ChainProblem.Visibility = string.IsNullOrEmpty(_chain.Problem) ? Visibility.Collapsed : Visibility.Visible;
        ChainProblem.Text = _chain.Problem;
        // The problem shows in the warning colour while the chain is still complete, and in the
        // bad colour when it is incomplete.
        ChainProblem.Foreground = _chain.IsComplete ? Format.Warn : Format.Bad;

        // Start needs only one step or more. An incomplete chain is still allowed, and StartAsync
        // asks the user about it.
        StartButton.IsEnabled = _chain.Steps.Count > 0;
        // For three steps, the summary lists the three kinds joined by arrows and the total
        // download size of all steps. The recoverable window is added only when an earliest point
        // is known.
        ChainSummary.Text = _chain.Steps.Count == 0
            ? "No restorable chain for this point."
            : $"{_chain.Steps.Count} step(s): "
              + string.Join(" → ", _chain.Steps.Select(s => Format.Kind(s.Kind)))
              + $" · {ByteSize.Format(_chain.Steps.Sum(s => s.SizeBytes))} to download"
              + (_chain.EarliestPoint is null
                  ? ""
                  : $" · recoverable window {_chain.EarliestPoint.Value.ToLocalTime():g} → {(_chain.LatestPoint?.ToLocalTime()):g}");

        BuildTimeline(database);
    }

    /// <summary>
    /// Shows the history, not just the chain behind the chosen point: the user needs to see
    /// what MiriTo is leaving behind as well as what it is restoring.
    /// </summary>
    private void BuildTimeline(string database)
    {
        // Takes only the newest 60 archives of the database, in ascending time, so the oldest is
        // on the left.
        var archives = _artifacts
            .Where(a => a.DatabaseName.Equals(database, StringComparison.OrdinalIgnoreCase))
            .OrderBy(a => a.BackupFinishUtc ?? a.CreatedUtc)
            .TakeLast(60)
            .ToList();

        // With no chain the set is empty, so every bar is drawn faded.
        var inChain = _chain?.Steps.Select(s => s.Id).ToHashSet(StringComparer.Ordinal) ?? new HashSet<string>();
        var trust = TrustById();
        // With no ratings the id is empty, which matches no archive, so no bar is marked as
        // recommended.
        var recommended = _points?.RecommendedArtifactId ?? "";

        // One bar per archive, the newest on the right. Tall is a full, middling a differential,
        // short a log; the colour is the trust rating.
        TimelineStrip.ItemsSource = archives.Select(a =>
        {
            // Any kind other than full or differential is drawn as a short log bar marked "L".
            var (height, marker) = a.Kind switch
            {
                BackupKind.Full => (28d, "F"),
                BackupKind.Differential => (18d, "D"),
                _ => (10d, "L"),
            };

            trust.TryGetValue(a.Id, out var pt);
            // An archive with no rating gets a null trust, which TrustBrush draws in the fallback
            // grey.
            var colour = TrustBrush(pt?.Trust);

            var tip = $"{Format.Kind(a.Kind)} · {(a.BackupFinishUtc ?? a.CreatedUtc).ToLocalTime():g}\n"
                      + $"{Format.Size(a.SizeBytes)} · {a.DestinationLabel}";
            if (pt is not null) tip += $"\n\n{pt.Headline} — {pt.Why}";
            if (pt?.Pinned == true) tip += $"\n\nHeld back from retention: {pt.PinReason}";
            if (a.Id == recommended) tip += "\n\nThis is the point MiriTo would restore to.";
            if (inChain.Contains(a.Id)) tip += "\n\nIncluded in this restore.";

            // Bars in the chain are fully opaque and the rest sit at 0.42. The pin mark follows
            // the rating's Pinned flag, so without ratings no pin marks appear.
            return new TimelineBar(height, marker, colour, tip, inChain.Contains(a.Id) ? 1.0 : 0.42,
                                   pt?.Pinned == true ? Visibility.Visible : Visibility.Collapsed);
        }).ToList();
    }

    /// <summary>What MiriTo thinks of an archive, as a colour.</summary>
    private static Brush TrustBrush(RestorePointTrust? trust) => trust switch
    {
        RestorePointTrust.KnownGood => Format.Freeze("#0F7B0F"),
        RestorePointTrust.Verified => Format.Freeze("#0067C0"),
        RestorePointTrust.Suspect => Format.Freeze("#C42B1C"),
        _ => Format.Freeze("#B4BBC6"),
    };

    /// <summary>
    /// Trust ratings by artifact id, so the combo box and the timeline agree on what they
    /// are saying. An archive the service has no rating for is simply absent, not assumed
    /// healthy.
    /// </summary>
    private Dictionary<string, RestorePointDto> TrustById()
    {
        // A later rating for the same id overwrites an earlier one. With no ratings the map comes
        // back empty.
        var map = new Dictionary<string, RestorePointDto>(StringComparer.Ordinal);
        foreach (var pt in _points?.Points ?? new())
            map[pt.Artifact.Id] = pt;
        return map;
    }

    /// <summary>
    /// The headline answer, above the pickers: which point MiriTo recommends restoring to.
    /// </summary>
    private void ShowRecommendation()
    {
        // The card is hidden when no ratings were read or the list of points is empty.
        if (_points is null || _points.Points.Count == 0)
        {
            RecommendCard.Visibility = Visibility.Collapsed;
            return;
        }

        RecommendCard.Visibility = Visibility.Visible;
        RecommendText.Text = _points.Recommendation;

        // The recommendation text shows even without a recommended archive, but the button appears
        // only when there is an id to select.
        var hasRecommendation = _points.RecommendedArtifactId.Length > 0;
        UseRecommended.Visibility = hasRecommendation ? Visibility.Visible : Visibility.Collapsed;
        var recommended = _points.Points.Find(p => p.Artifact.Id == _points.RecommendedArtifactId);
        // The wording says "last known-good" only when the recommended point is rated KnownGood.
        UseRecommended.Content = recommended?.Trust == RestorePointTrust.KnownGood
            ? "Use last known-good point"
            : "Use this point";

        // Colours follow a priority: any suspect point wins, then having a recommendation, and
        // otherwise the third colour applies.
        RecommendCard.BorderBrush = _points.HasSuspectPoints ? Format.Freeze("#C42B1C")
            : hasRecommendation ? Format.Freeze("#0F7B0F")
            : Format.Freeze("#C98A00");
        RecommendCard.Background = _points.HasSuspectPoints ? Format.Freeze("#FDF3F2")
            : hasRecommendation ? Format.Freeze("#F1F8F1")
            : Format.Freeze("#FDF8EC");
    }

    /// <summary>Selects the recommended point in the drop-down rather than reimplementing
    /// the chain logic client-side: RebuildPoints already builds the combo box from these
    /// same artifact records, so matching RecommendedArtifactId here means RefreshChainAsync
    /// and the server agree on which archive is being restored to.</summary>
    private void OnUseRecommended(object sender, RoutedEventArgs e)
    {
        if (_points is null || _points.RecommendedArtifactId.Length == 0) return;
        if (PointBox.ItemsSource is not IEnumerable<PointChoice> choices) return;

        // When no choice carries the recommended id, the current selection is left unchanged.
        var match = choices.FirstOrDefault(c => c.ArtifactId == _points.RecommendedArtifactId);
        if (match is not null) PointBox.SelectedItem = match;
    }

    // --- restoring -----------------------------------------------------------

    private bool _starting;

    /// <summary>
    /// _starting covers the time spent in the confirmation boxes and the start call, before _busy
    /// is set. The finally block clears it whatever StartAsync did.
    /// </summary>
    private async void OnStart(object sender, RoutedEventArgs e)
    {
        if (_starting || _busy) return;
        _starting = true;
        try { await StartAsync(); }
        finally { _starting = false; }
    }

    private async Task StartAsync()
    {
        if (DatabaseBox.SelectedItem is not string database) return;

        // "The server you are sitting on" is only the *normal* answer. MiriTo is a backup
        // product: the server being backed up can be fine while this one is dead, and then
        // the only way this screen gets the data back is to restore it somewhere else.
        var target = OtherServer.IsChecked == true ? TargetServerBox.Text.Trim() : "";
        // A ticked option with a blank server stops here, before any confirmation.
        if (OtherServer.IsChecked == true && target.Length == 0)
        {
            MessageBox.Show("Enter the server to restore into, or clear the \"different server\" tick box.",
                            "Restore", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        // This value is used only in the wording of the overwrite confirmation.
        var connectedTo = target.Length > 0 ? target : _job.Connection.Server;

        // Overwriting the live database needs an explicit OK, and Cancel is the default button.
        if (ModeOriginal.IsChecked == true)
        {
            if (MessageBox.Show(
                    $"Restore over the live database \"{database}\" on {connectedTo}?\n\n" +
                    "Everything currently in it is replaced and cannot be recovered afterwards. The database is taken into single-user mode for the duration.",
                    "Overwrite production database",
                    MessageBoxButton.OKCancel, MessageBoxImage.Warning, MessageBoxResult.Cancel) != MessageBoxResult.OK)
                return;
        }

        // Asks only when a chain is present and incomplete. A null chain skips the question.
        if (_chain is { IsComplete: false }
            && MessageBox.Show($"{_chain.Problem}\n\nRestore as far as the chain allows?",
                               "Incomplete backup chain", MessageBoxButton.OKCancel, MessageBoxImage.Warning) != MessageBoxResult.OK)
            return;

        var skipCommands = false;
        var commands = _job.RestoreCommands;
        // Asks only when the commands are enabled and at least one of the three scripts is
        // non-empty. Yes runs them, No sets SkipRestoreCommands, and Cancel stops the start.
        if (commands is { Enabled: true }
            && (commands.Before.Length > 0 || commands.AfterSql.Length > 0 || commands.After.Length > 0))
        {
            var ran = new List<string>();
            if (commands.Before.Length > 0) ran.Add("before:  " + FirstLine(commands.Before));
            if (commands.AfterSql.Length > 0) ran.Add("SQL in the restored database:  " + FirstLine(commands.AfterSql));
            if (commands.After.Length > 0) ran.Add("after:  " + FirstLine(commands.After));

            var answer = MessageBox.Show(
                "This job runs commands around a restore:\n\n" + string.Join("\n", ran) + "\n\n"
                + "Run them for this restore?\n\n"
                + "Yes runs them.  No restores without them.  Cancel stops here.",
                "Commands around a restore",
                MessageBoxButton.YesNoCancel, MessageBoxImage.Question, MessageBoxResult.Cancel);
            if (answer == MessageBoxResult.Cancel) return;
            skipCommands = answer == MessageBoxResult.No;
        }

        // Records whether the service accepted a run. The finally block re-enables Start only if
        // it did not, so an error or a null reply lets the user try again.
        var started = false;
        StartButton.IsEnabled = false;
        try
        {
            var point = PointBox.SelectedItem as PointChoice;
            // The empty id of "most recent" is sent as a null ArtifactId. The password is sent
            // only for another server, and only when something was typed.
            var run = await _model.Client.CallAsync<RunDto>("restore.start", new RestoreRequestDto
            {
                JobId = _job.Id,
                DatabaseName = database,
                Mode = ModeOriginal.IsChecked == true ? RestoreMode.OverOriginal : RestoreMode.AsNewDatabase,
                NewDatabaseName = NewName.Text.Trim(),
                PointInTimeUtc = point?.When,
                ArtifactId = point?.ArtifactId is { Length: > 0 } ? point.ArtifactId : null,
                TargetServer = target,
                TargetPassword = target.Length > 0 && TargetPasswordBox.Password.Length > 0
                    ? TargetPasswordBox.Password : null,
                Verify = true,
                SkipRestoreCommands = skipCommands,
            });
            // A null reply counts as not started, so Start comes back.
            if (run is null) return;

            started = true;
            _runId = run.Id;
            _busy = true;
            SetupPanel.Visibility = Visibility.Collapsed;
            ProgressPanel.Visibility = Visibility.Visible;
            ProgressHead.Text = "Restoring…";
            // Polling starts last, once _runId is set, because PollAsync does nothing without it.
            _poll.Start();
        }
        catch (Exception ex) { Shell.ReportError(ex); }
        finally { if (!started) StartButton.IsEnabled = true; }
    }

    private async Task PollAsync()
    {
        if (_runId is null) return;
        try
        {
            var run = await _model.Client.CallAsync<RunDto>("restore.get", new IdRequest { Id = _runId });
            if (run is null) return;

            // The log is rebuilt from the service's full copy on every tick.
            _log.Clear();
            foreach (var line in run.Log) _log.Add(line);
            ConsoleScroll.ScrollToEnd();

            Bar.Value = run.PercentComplete;
            ProgressPercent.Text = $"{run.PercentComplete}%";

            // Any status other than Running is treated as final. A status that is neither
            // Succeeded nor Cancelled is shown as a failure.
            if (run.Status != RunStatus.Running)
            {
                _poll.Stop();
                _busy = false;
                StopButton.Visibility = Visibility.Collapsed;
                DoneButton.Visibility = Visibility.Visible;
                (ProgressHead.Text, ProgressHead.Foreground) = run.Status switch
                {
                    RunStatus.Succeeded => ("Restore complete", Format.Ok),
                    RunStatus.Cancelled => ("Restore cancelled", Format.Warn),
                    _ => ("Restore failed", Format.Bad),
                };
            }
        }
        catch (Exception ex)
        {
            // A polling error ends polling for good and clears _busy, so the window closes without
            // asking. The Stop button is left visible.
            _poll.Stop();
            _busy = false;
            ProgressHead.Text = ex.Message;
            ProgressHead.Foreground = Format.Bad;
            DoneButton.Visibility = Visibility.Visible;
        }
    }

    private async void OnStop(object sender, RoutedEventArgs e)
    {
        if (_runId is null) return;
        // This only asks the service to stop. The outcome arrives through the next poll.
        try { await _model.Client.CallAsync<bool>("run.stop", new IdRequest { Id = _runId }); }
        catch (Exception ex) { Shell.ReportError(ex); }
    }

    private void OnCancel(object sender, RoutedEventArgs e) => OnCancelRequested();

    protected override void OnCancelRequested()
    {
        // A restore left running in the service is the one thing a stray click must not cost,
        // so closing mid-flight asks rather than assuming.
        if (_busy && MessageBox.Show(
                "A restore is still running. Closing this window leaves it running in the service — use Stop first if you want to abort it.\n\nClose anyway?",
                "Restore in progress", MessageBoxButton.OKCancel, MessageBoxImage.Warning) != MessageBoxResult.OK)
            return;
        // Polling is stopped before closing so the timer does not keep calling the service.
        _poll.Stop();
        CloseWith(false);
    }

    /// <summary>The first non-blank line of a script, shortened to fit in a message box.</summary>
    private static string FirstLine(string script)
    {
        // Input "\r\n  SELECT 1\r\nGO" gives the lines "SELECT 1" and "GO", and the result is
        // "SELECT 1 …". A line over 70 characters is cut to 70 plus "…", and then no second marker
        // is added.
        var lines = script.Replace("\r\n", "\n").Split('\n')
                          .Select(l => l.Trim())
                          .Where(l => l.Length > 0)
                          .ToList();
        if (lines.Count == 0) return "";

        var first = lines[0].Length > 70 ? lines[0][..70] + "…" : lines[0];
        return lines.Count > 1 && !first.EndsWith('…') ? first + " …" : first;
    }

    /// <summary>
    /// A null When with an empty ArtifactId stands for the most recent recoverable point.
    /// </summary>
    private sealed record PointChoice(string Label, DateTime? When, string ArtifactId);

    /// <summary>One bar of the timeline: Height is the bar's height, Marker the kind's initial,
    /// Colour the trust verdict, Tip the hover wording, Fade its opacity and PinMark whether it
    /// is held back from retention.</summary>
    public sealed record TimelineBar(double Height, string Marker, Brush Colour, string Tip, double Fade,
                                     Visibility PinMark);
}
