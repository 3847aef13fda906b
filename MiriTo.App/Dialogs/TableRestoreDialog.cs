/*
 * A modal WPF dialog for one job that picks a database, a backup point and a set of tables, then
 * starts a table recovery and watches it. On load it fetches the job's archive catalogue through
 * the model's client. The chosen database fills the point list, and each point change asks the
 * service for the tables recorded at that point. Ticked names live in _all across refreshes, while
 * the filter only changes what is shown. Start sends one request, then a timer polls the run until
 * it leaves Running, and _busy makes closing ask for confirmation meanwhile.
 */
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Threading;
using MiriTo.App.ViewModels;
using MiriTo.Contracts;

namespace MiriTo.App.Dialogs;

/// <summary>
/// Decide which tables to put back, what their replacement must be called, and wait.
/// </summary>
public partial class TableRestoreDialog : ModalWindow
{
   private readonly MainViewModel _model;
   private readonly JobDto _job;
   /// <summary>
   /// Bound to ConsoleLines and rebuilt in full from the run's log on every poll.
   /// </summary>
   private readonly ObservableCollection<LogLineDto> _log = new();
   private readonly DispatcherTimer _poll;
   /// <summary>
   /// Every table row the dialog knows, hand-typed names included. The visible list is a filtered
   /// copy, so ticks are kept here even while a row is filtered out.
   /// </summary>
   private readonly List<TableRow> _all = new();
   /// <summary>
   /// Filled by LoadAsync and filtered per database by RebuildPoints. It starts empty so both can
   /// read it before the catalogue arrives.
   /// </summary>
   private List<ArtifactDto> _artifacts = new();
   /// <summary>
   /// Set once the service accepts a run. PollAsync and OnStop do nothing while it is null.
   /// </summary>
   private string? _runId;
   /// <summary>
   /// True from an accepted start until polling sees a finished status or fails. Only then does
   /// closing ask for confirmation.
   /// </summary>
   private bool _busy;
   /// <summary>
   /// Together with _refreshPending, this allows one restore.tables call in flight and at most one
   /// more queued behind it.
   /// </summary>
   private bool _loading;
   private bool _refreshPending;

   public TableRestoreDialog(MainViewModel model, JobDto job)
   {
      _model = model;
      _job = job;

      InitializeComponent();
      // Side by side is the starting mode. OnStart sends SideBySide whenever ModeReplace is not
      // checked.
      ModeBeside.IsChecked = true;
      ConsoleLines.ItemsSource = _log;

      // The timer starts only after OnStart has a run id; before that it never ticks.
      _poll = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(700) };
      _poll.Tick += async (_, _) => await PollAsync();

      Subtitle.Text = $"{job.Name} — {job.EngineLabel} on {job.Connection.Server}";
      // The catalogue call waits for Loaded so every control it fills already exists.
      Loaded += async (_, _) => await LoadAsync();
   }

   // ===== data the pickers are built from ===================================

   private async Task LoadAsync()
   {
      try
      {
         // A null reply is treated the same as an empty catalogue.
         _artifacts = await _model.Client.CallAsync<List<ArtifactDto>>("artifacts.list", new IdRequest { Id = _job.Id }) ?? new();

         // Union of catalogued archives and the job's own databases, deduplicated ignoring case
         // and sorted. For example, "Sales" from an archive and "sales" from the job give one
         // entry, the first one seen.
         var databases = _artifacts.Select(a => a.DatabaseName).Concat(_job.Databases)
                                   .Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(n => n).ToList();
         DatabaseBox.ItemsSource = databases;
         // Changing the selection raises the selection-changed handler, which builds the point
         // list.
         DatabaseBox.SelectedItem = databases.FirstOrDefault();

         // Zero only when both the catalogue and the job's database list are empty.
         if (databases.Count == 0)
            ShowUnsupported("MiriTo has not catalogued any archives for this job yet, so there is nothing to recover a table from. Run a backup first.");
      }
      catch (Exception ex) { Shell.ReportError(ex); }
   }

   private void OnDatabaseChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e) => RebuildPoints();

   private void RebuildPoints()
   {
      // With no database selected, the point list is left as it was.
      if (DatabaseBox.SelectedItem is not string database) return;

      // Every archive of the selected database, newest first. Finish time is used where known,
      // creation time otherwise.
      var fulls = _artifacts.Where(a => a.DatabaseName.Equals(database, StringComparison.OrdinalIgnoreCase))
                            .OrderByDescending(a => a.BackupFinishUtc ?? a.CreatedUtc).ToList();

      // Point 0 is the newest archive.
      var points = new List<PointChoice> { new("The most recent backup", null) };
      // Each archive adds one choice carrying its own time, labelled with when, kind and size.
      points.AddRange(fulls.Select(a => new PointChoice(
         $"{Format.When(a.BackupFinishUtc ?? a.CreatedUtc)} · {Format.Kind(a.Kind)} · {Format.Size(a.SizeBytes)}",
         a.BackupFinishUtc ?? a.CreatedUtc)));

      PointBox.ItemsSource = points;
      PointBox.DisplayMemberPath = nameof(PointChoice.Label);
      // Index 0 has a null When, which the service receives as no point in time.
      PointBox.SelectedIndex = 0;

      // Fire-and-forget: errors are caught inside RefreshTablesAsync itself.
      _ = RefreshTablesAsync();
   }

   private void OnPointChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e) => _ = RefreshTablesAsync();

   private async Task RefreshTablesAsync()
   {
      // Guard against overlapping refreshes. Setting PointBox.SelectedIndex in RebuildPoints
      // raises OnPointChanged, and RebuildPoints then calls this method again, so one of those two
      // calls is queued here. A refresh asked for while one is still awaiting is queued, and the
      // reply of the one in flight is then discarded.
      if (_loading) { _refreshPending = true; return; }
      if (DatabaseBox.SelectedItem is not string database) return;
      _loading = true;

      try
      {
         // Ticked names are captured before the await, so they can be re-ticked in the new list,
         // matching ignoring case.
         var wasSelected = _all.Where(r => r.Selected).Select(r => r.Name).ToHashSet(StringComparer.OrdinalIgnoreCase);
         TableCount.Text = "reading…";

         // The point is read at call time; a null When asks for the most recent backup.
         var list = await _model.Client.CallAsync<TableListDto>("restore.tables",
            new TableListQuery { JobId = _job.Id, DatabaseName = database, PointInTimeUtc = (PointBox.SelectedItem as PointChoice)?.When });

         // A reply for a database or point that has since changed is not shown.
         if (_refreshPending) return;

         // A null reply keeps the old rows and leaves "reading…" showing.
         if (list is null) return;

         // An unsupported engine replaces the whole setup with the service's explanation and hides
         // Start.
         if (!list.EngineSupported) { ShowUnsupported(list.Problem); return; }

         // Rows are rebuilt, not merged. A ticked table missing from the new list comes back below
         // as typed by hand.
         _all.Clear();
         foreach (var table in list.Tables)
            _all.Add(new TableRow
            {
               Name = table.Name,
               Selected = wasSelected.Contains(table.Name),
               Detail = Rows(table),
               Badge = table.MissingFromServer ? "not on the server now" : "",
            });

         // Names already typed survive the refresh whether or not the backup still has them.
         foreach (var typed in wasSelected)
            if (!_all.Exists(r => r.Name.Equals(typed, StringComparison.OrdinalIgnoreCase)))
               _all.Add(new TableRow { Name = typed, Selected = true, Detail = "typed by hand" });

         ListProblem.Text = list.Problem;
         // An empty Problem hides the notice.
         ListProblem.Visibility = list.Problem.Length == 0 ? Visibility.Collapsed : Visibility.Visible;

         // For example, 12 rows from a backup with a recorded time show "12 table(s), as recorded
         // on" plus the local short date. Without a time, the shorter backup wording is used.
         TableCount.Text = list.Source switch
         {
            TableListSource.Backup => list.TakenUtc is { } taken
               ? $"{_all.Count} table(s), as recorded on {taken.ToLocalTime():g}"
               : $"{_all.Count} table(s) recorded in the backup",
            TableListSource.LiveServer => $"{_all.Count} table(s) on the server now",
            _ => "no list available",
         };

         ApplyFilter();
         UpdateSuffixPreview();
      }
      catch (Exception ex) { TableCount.Text = ""; ListProblem.Text = ex.Message; ListProblem.Visibility = Visibility.Visible; }
      finally
      {
         // Cleared first so the queued call below is not itself queued. It reruns with whatever
         // database and point are selected now.
         _loading = false;
         if (_refreshPending) { _refreshPending = false; _ = RefreshTablesAsync(); }
      }
   }

   /// <summary>
   /// For example, 1234 exact gives "1,234 rows", 1234 approximate gives "about 1,234 rows", and 0
   /// exact gives "empty". Separators follow the current culture.
   /// </summary>
   private static string Rows(TableChoiceDto table) =>
      table.Rows == 0 && table.Approximate ? "" // nothing was recorded, so saying "empty" would be a guess
      : table.Rows == 0 ? "empty"
      : (table.Approximate ? "about " : "") + $"{table.Rows:N0} rows";

   private void OnFilterChanged(object sender, System.Windows.Controls.TextChangedEventArgs e) => ApplyFilter();

   private void ApplyFilter()
   {
      var needle = FilterBox.Text.Trim();
      // Ticked rows stay visible whatever the filter says. A fresh list is assigned each time so
      // the control rebinds.
      TableList.ItemsSource = needle.Length == 0
         ? _all.ToList()
         : _all.Where(r => r.Selected || r.Name.Contains(needle, StringComparison.OrdinalIgnoreCase)).ToList();
   }

   private void OnAddManual(object sender, RoutedEventArgs e)
   {
      var name = ManualName.Text.Trim();
      if (name.Length == 0) return;

      // A name already present, compared ignoring case, is ticked instead of added twice.
      var existing = _all.Find(r => r.Name.Equals(name, StringComparison.OrdinalIgnoreCase));

      if (existing is not null) existing.Selected = true;
      else _all.Add(new TableRow { Name = name, Selected = true, Detail = "typed by hand" });

      ManualName.Clear();
      FilterBox.Clear(); // a filtered-out name would otherwise have just vanished
      ApplyFilter();
      UpdateSuffixPreview();
   }

   private void OnManualKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
   {
      if (e.Key != System.Windows.Input.Key.Enter) return;
      // Marked handled so Enter goes no further than adding the name.
      e.Handled = true;
      OnAddManual(sender, e);
   }

   private void OnModeChanged(object sender, RoutedEventArgs e)
   {
      if (SuffixBox is null) return; // fires while the layout is still being loaded

      var beside = ModeBeside.IsChecked == true;
      // The chosen card gets the accent tint and border, and the other goes white with the Line
      // border.
      BesideCard.Background = beside ? (System.Windows.Media.Brush)FindResource("AccentTint") : System.Windows.Media.Brushes.White;
      BesideCard.BorderBrush = beside ? (System.Windows.Media.Brush)FindResource("Accent") : (System.Windows.Media.Brush)FindResource("Line");
      ReplaceCard.Background = beside ? System.Windows.Media.Brushes.White : (System.Windows.Media.Brush)FindResource("AccentTint");
      ReplaceCard.BorderBrush = beside ? (System.Windows.Media.Brush)FindResource("Line") : (System.Windows.Media.Brush)FindResource("Accent");
      // The suffix only applies when recovering beside the live tables.
      SuffixBox.IsEnabled = beside;
      UpdateSuffixPreview();
   }

   private void OnSuffixChanged(object sender, System.Windows.Controls.TextChangedEventArgs e) => UpdateSuffixPreview();

   /// <summary>Shows the name the first ticked table will be recovered under.</summary>
   private void UpdateSuffixPreview()
   {
      if (SuffixPreview is null) return;

      if (ModeBeside.IsChecked != true) { SuffixPreview.Text = ""; return; }

      // "First" follows _all order: the service's list, then hand-typed names.
      var first = _all.Find(r => r.Selected);
      // An empty box falls back to "_recovered", the default OnStart also sends. For example,
      // Orders with an empty box previews "→ Orders_recovered".
      var tail = SuffixBox.Text.Length == 0 ? "_recovered" : SuffixBox.Text;

      SuffixPreview.Text = first is null ? "" : $"→ {first.Name}{tail}";
   }

   // ===== run ===============================================================

   private void ShowUnsupported(string why)
   {
      // The setup panel and Start button are hidden so nothing can be started against an
      // unsupported engine.
      UnsupportedText.Text = why;
      UnsupportedPanel.Visibility = Visibility.Visible;
      SetupPanel.Visibility = Visibility.Collapsed;
      StartButton.Visibility = Visibility.Collapsed;
   }

   private async void OnStart(object sender, RoutedEventArgs e)
   {
      if (DatabaseBox.SelectedItem is not string database) return;

      // Hand-typed names are sent too, even if no backup listed them.
      var tables = _all.Where(r => r.Selected).Select(r => r.Name).ToList();
      if (tables.Count == 0)
      {
         MessageBox.Show("Tick at least one table to recover.", "Recover a table", MessageBoxButton.OK, MessageBoxImage.Information);
         return;
      }

      // Replace mode needs an explicit OK. Cancel is the default result, so dismissing the box
      // aborts.
      if (ModeReplace.IsChecked == true &&
          MessageBox.Show($"Put the backup's rows back into {tables.Count} table(s) in the live database \"{database}\"?\n\n" +
                          string.Join("\n", tables.Select(t => "    " + t)) +
                          "\n\nEach of those tables is emptied first, and what is in them now cannot be recovered afterwards. " +
                          "Tables that no longer exist are recreated with their rows but without their keys, indexes and constraints.\n\n" +
                          "MiriTo refuses any table whose deletion would cascade into another one.",
                          "Replace live tables", MessageBoxButton.OKCancel, MessageBoxImage.Warning, MessageBoxResult.Cancel) != MessageBoxResult.OK)
         return;

      try
      {
         var request = new TableRestoreRequestDto
         {
            JobId = _job.Id,
            DatabaseName = database,
            Tables = tables,
            Mode = ModeReplace.IsChecked == true ? TableRestoreMode.ReplaceRows : TableRestoreMode.SideBySide,
            RecoveredSuffix = SuffixBox.Text.Trim() is { Length: > 0 } tail ? tail : "_recovered",
            PointInTimeUtc = (PointBox.SelectedItem as PointChoice)?.When,
         };

         var run = await _model.Client.CallAsync<RunDto>("restore.table", request);
         // A null reply leaves the dialog in setup, with nothing started.
         if (run is null) return;

         _runId = run.Id;
         _busy = true;

         // The setup view is swapped for the progress view before the first poll fills it.
         SetupPanel.Visibility = Visibility.Collapsed;
         SetupButtons.Visibility = Visibility.Collapsed;
         ProgressPanel.Visibility = Visibility.Visible;
         ProgressButtons.Visibility = Visibility.Visible;
         ProgressHead.Text = "Recovering…";

         _poll.Start();
      }
      catch (Exception ex) { Shell.ReportError(ex); }
   }

   private async Task PollAsync()
   {
      if (_runId is null) return;

      try
      {
         // A table recovery is restore.* too, so it is read through restore.get (which answers as run.get does).
         var run = await _model.Client.CallAsync<RunDto>("restore.get", new IdRequest { Id = _runId });
         if (run is null) return;

         // The log is replaced whole rather than appended, so the console mirrors the service's
         // full log on each tick.
         _log.Clear();
         foreach (var line in run.Log) _log.Add(line);
         ConsoleScroll.ScrollToEnd();

         Bar.Value = run.PercentComplete;
         ProgressPercent.Text = $"{run.PercentComplete}%";

         // While Running, the timer keeps going and the next tick polls again.
         if (run.Status == RunStatus.Running) return;

         _poll.Stop();
         _busy = false;

         StopButton.Visibility = Visibility.Collapsed;
         DoneButton.Visibility = Visibility.Visible;

         (ProgressHead.Text, ProgressHead.Foreground) = run.Status switch
         {
            RunStatus.Succeeded => ("Tables recovered", Format.Ok),
            RunStatus.Warning => ("Some tables were not recovered", Format.Warn),
            RunStatus.Cancelled => ("Recovery cancelled", Format.Warn),
            _ => ("Recovery failed", Format.Bad),
         };
      }
      catch (Exception ex)
      {
         // A failing poll ends watching for good. No stop is sent, so the run keeps whatever state
         // it has in the service.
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
      // This only asks the service to stop. Polling continues and shows the outcome, such as
      // Cancelled, when the status changes.
      try { await _model.Client.CallAsync<bool>("run.stop", new IdRequest { Id = _runId }); }
      catch (Exception ex) { Shell.ReportError(ex); }
   }

   private void OnCancel(object sender, RoutedEventArgs e) => OnCancelRequested();

   protected override void OnCancelRequested()
   {
      // Confirmation is asked only while _busy. Closing never stops the run.
      if (_busy && MessageBox.Show("A recovery is still running. Closing this window leaves it running in the service — use Stop first if you want to abort it.\n\nClose anyway?",
                                   "Recovery in progress", MessageBoxButton.OKCancel, MessageBoxImage.Warning) != MessageBoxResult.OK)
         return;

      // The timer stops before closing so no tick polls for a window that is gone.
      _poll.Stop();
      CloseWith(false);
   }

   /// <summary>
   /// A null When stands for the most recent backup.
   /// </summary>
   private sealed record PointChoice(string Label, DateTime? When);

   public sealed class TableRow : System.ComponentModel.INotifyPropertyChanged
   {
      private bool _selected;

      public string Name { get; init; } = "";
      public string Detail { get; init; } = "";
      public string Badge { get; init; } = "";

      public bool Selected
      {
         get => _selected;
         // Raises PropertyChanged only on a real change, so the bound checkbox is notified once
         // per tick.
         set { if (_selected == value) return; _selected = value; PropertyChanged?.Invoke(this, new(nameof(Selected))); }
      }

      public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;
   }
}
