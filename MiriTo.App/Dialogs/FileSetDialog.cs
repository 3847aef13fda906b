using System.Collections.ObjectModel;
using System.ComponentModel;
using System.DirectoryServices;
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using MiriTo.App.Controls;
using MiriTo.App.ViewModels;
using MiriTo.Contracts;
using MiriTo.Core.Licensing;
using MiriTo.Core.Util;
using Microsoft.Win32;

namespace MiriTo.App.Dialogs;

/// <summary>
/// Edit dialog for a job's <see cref="FileSetDto"/> — the named list of folders and files the job backs
/// up. Instead of a live connection test, it asks the service "what will this back up?".
///
/// The two decisions that are admin's and nobody else's here: <b>how many copies</b> (archive zips, or
/// one mirror that may keep replaced and removed files for some days) and <b>read as which account</b>
/// (used when a source is a network share).
/// </summary>
public partial class FileSetDialog : ModalWindow
{
    private readonly ObservableCollection<string> _sources = new();
    private readonly MainViewModel _model;
    private readonly JobDto _job;
    private bool _estimating;
    private bool _saving;

    public FileSetDialog(MainViewModel model, JobDto job)
    {
        _model = model;
        _job = job;
        InitializeComponent();

        var files = job.Files;
        NameBox.Text = files.Name;
        foreach (var path in files.Sources)
            _sources.Add(path);
        SourceList.ItemsSource = _sources;
        // The handler is attached after the initial fill, so loading the saved sources does not
        // run it once per item. Line 76 then runs it once.
        _sources.CollectionChanged += (_, _) => OnSourcesChanged();

        ExcludesBox.Text = string.Join(Environment.NewLine, files.Excludes);

        ShadowCopyBox.IsChecked = files.UseShadowCopy;

        // A plain mirror is stored as 0 days, but the box still shows 30, so switching to "keep"
        // offers a usable number instead of 0.
        KeepDaysBox.Text = (files.MirrorKeepDays > 0 ? files.MirrorKeepDays : 30).ToString();
        if (files.MirrorKeepDays > 0)
            MirrorKeep.IsChecked = true;
        else
            MirrorPlain.IsChecked = true;

        if (files.IsMirror)
            MethodMirror.IsChecked = true;
        else
            MethodArchive.IsChecked = true;

        MirrorSafetyNote.Text = model.IsPaidEdition
            ? "If most files change at once, or many are renamed to something like .locked, the run is held: " +
              "nothing on the mirror is overwritten or removed until you accept the change."
            : "On Server and Datacenter, a run in which most files change at once — what ransomware does — is " +
              "held instead of mirrored. Solo mirrors whatever it finds.";

        ShareUserBox.Text = files.ShareUser;
        StoredPasswordNote.Visibility =
            files.HasStoredSharePassword ? Visibility.Visible : Visibility.Collapsed;

        OnSourcesChanged();
        Loaded += (_, _) =>
        {
            NameBox.Focus();
            NameBox.SelectAll();
        };
    }

    private void OnMethodChanged(object sender, RoutedEventArgs e)
    {
        // Checked can be raised while the XAML is still loading, before MirrorPanel exists, so the
        // handler has to tolerate a null panel.
        if (MirrorPanel is null)
            return;
        MirrorPanel.Visibility = MethodMirror.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
    }

    private void OnMirrorKeepChanged(object sender, RoutedEventArgs e)
    {
        // Same as for MirrorPanel: Checked may arrive before KeepDaysBox is created.
        if (KeepDaysBox is null)
            return;
        KeepDaysBox.IsEnabled = MirrorKeep.IsChecked == true;
    }

    // -- sources -----------------------------------------------------------------

    private void OnSourcesChanged()
    {
        SourcesEmpty.Visibility = _sources.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        SharePanel.Visibility = _sources.Any(IsShare) ? Visibility.Visible : Visibility.Collapsed;
        // Removing the selected source leaves nothing selected, so Remove has to be re-evaluated
        // on every list change.
        RemoveButton.IsEnabled = SourceList.SelectedItem is not null;
        // Any change to the sources makes a shown estimate stale.
        ClearEstimate();
    }

    /// <summary>Network locations. The things that make the account matter, and nothing else.</summary>
    private static bool IsShare(string path) => path.StartsWith("\\\\", StringComparison.Ordinal);

    private void OnSourceSelectionChanged(object sender, SelectionChangedEventArgs e)
        => RemoveButton.IsEnabled = SourceList.SelectedItem is not null;

    private void OnAddFolder(object sender, RoutedEventArgs e)
    {
        using var dialog = new System.Windows.Forms.FolderBrowserDialog
        {
            Description = "Choose a folder to back up",
            UseDescriptionForTitle = true,
            // Start where the last pick was, so adding a second folder does not re-navigate from scratch.
            SelectedPath = _sources.LastOrDefault(s => !IsShare(s) && Directory.Exists(s)) ?? "",
        };
        if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            AddSource(dialog.SelectedPath);
    }

    private void OnAddFile(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog
        {
            Title = "Choose files to back up",
            Multiselect = true,
            CheckFileExists = true,
        };
        if (dialog.ShowDialog(this) != true)
            return;
        foreach (var path in dialog.FileNames)
            AddSource(path);
    }

    private void OnAddPath(object sender, RoutedEventArgs e) => AddTypedPath();

    private void OnPathKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter)
            return;
        AddTypedPath();
        e.Handled = true;
    }

    /// <summary>
    /// Typing a path is the fast route when the folder is somewhere a dialog makes walk: a large share
    /// two levels down, or one mistyped in the middle is quicker to fix in the box than to re-navigate.
    /// </summary>
    private void OnPathTextChanged(object sender, TextChangedEventArgs e)
    {
        AddPathButton.IsEnabled = PathBox.Text.Trim().Length > 0;
        PathHint.Foreground = (Brush)FindResource("Ink400");
        PathHint.Text = "Or type a path, such as D:\\Data or \\\\server\\share\\folder, and press Add.";
    }

    private void AddTypedPath()
    {
        // Surrounding quotes are removed, so a path pasted with quotes around it is accepted.
        var path = PathBox.Text.Trim().Trim('"');
        if (path.Length == 0)
            return;
        // Say why a path that cannot work is refused, rather than shrugging. "D:Data" is the one that
        // catches people: it looks right, and would only fail once the job runs.
        if (!Path.IsPathFullyQualified(path))
        {
            PathHint.Foreground = (Brush)Format.Bad;
            PathHint.Text = $"\"{path}\" is not a full path. Start with a drive letter, such as D:\\Data, " +
                            "or with \\\\ for a share.";
            return;
        }
        if (AddSource(path))
            PathBox.Clear();
    }

    /// <summary>
    /// Adds a source, in the form it was given: a path typed as <c>D:\Folder\</c> is the folder, not a
    /// request for some other folder inside it, so trailing separators go. Returns whether the path is
    /// now in the list, and selects the existing row when it already was.
    /// </summary>
    private bool AddSource(string path)
    {
        var trimmed = path.Trim();
        // Trailing separators are trimmed only beyond a drive root. "D:\Data\" becomes "D:\Data",
        // while "C:\" stays as it is. Without the separator, "C:" would be a drive-relative path.
        if (trimmed.Length > 3)                      // "C:\" is a drive root, and has to keep its separator
            trimmed = trimmed.TrimEnd('\\', '/');
        if (trimmed.Length == 0)
            return false;
        // Duplicates are compared ignoring case, as Windows paths are. Adding "d:\data" when
        // "D:\Data" is listed only selects the existing row.
        if (_sources.Any(s => s.Equals(trimmed, StringComparison.OrdinalIgnoreCase)))
        {
            SourceList.SelectedItem = _sources.First(s => s.Equals(trimmed, StringComparison.OrdinalIgnoreCase));
            return true;
        }
        _sources.Add(trimmed);
        SourceList.SelectedItem = trimmed;
        SourceList.ScrollIntoView(trimmed);
        return true;
    }

    private void OnRemoveSource(object sender, RoutedEventArgs e)
    {
        if (SourceList.SelectedItem is not string picked)
            return;
        var index = _sources.IndexOf(picked);
        _sources.Remove(picked);
        // The selection stays at the same position. Removing row 2 of 3 selects the new last row,
        // index 1, so Remove can be pressed repeatedly.
        if (_sources.Count > 0)
            SourceList.SelectedIndex = Math.Min(index, _sources.Count - 1);
    }

    // -- form --------------------------------------------------------------------

    /// <summary>
    /// Starts from a copy of the job's file set, so whatever the form does not show is kept. Everything
    /// else comes off the form.
    /// </summary>
    private FileSetDto Collect()
    {
        // Copy keeps fields the form does not show. Editing here never changes _job.Files until a
        // save succeeds.
        var files = _job.Files.Copy();
        files.Name = NameBox.Text.Trim();
        files.Sources = _sources.ToList();
        // One pattern per line. Blank lines and surrounding spaces go, and repeats that differ
        // only in case are kept once.
        files.Excludes = ExcludesBox.Text
            .Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

        files.UseShadowCopy = ShadowCopyBox.IsChecked == true;

        files.Method = MethodMirror.IsChecked == true ? FileBackupMethod.Mirror : FileBackupMethod.Archive;
        // Save rejects bad text through KeepDaysProblem, but an estimate can run with any text. So
        // this never fails: "abc" or "0" becomes 30, and "5000" becomes 3650.
        files.MirrorKeepDays = MirrorPlain.IsChecked == true
            ? 0
            : (int.TryParse(KeepDaysBox.Text.Trim(), out var days) && days > 0
                ? Math.Min(days, 3650)
                : 30);

        var touchesAShare = files.Sources.Any(IsShare);
        // With no share in the list, the stored account is kept, not overwritten by the box.
        // Removing a share and adding it back then does not lose the account.
        files.ShareUser = touchesAShare ? ShareUserBox.Text.Trim() : files.ShareUser;
        // Null means "no new password". An empty box keeps the stored one, as StoredPasswordNote
        // tells the user.
        files.SharePassword = touchesAShare && SharePasswordBox.Password.Length > 0
            ? SharePasswordBox.Password
            : null;
        return files;
    }

    private void ClearEstimate()
    {
        if (EstimateText is null)
            return;
        EstimateText.Text = "See how many files and how much data this would back up.";
        EstimateText.Foreground = (Brush)FindResource("Ink500");
        LimitNote.Visibility = Visibility.Collapsed;
        ProblemPanel.Visibility = Visibility.Collapsed;
    }

    private async void OnEstimate(object sender, RoutedEventArgs e)
    {
        // The handler is async void and the button can be clicked again while awaiting, so the
        // flag keeps only one estimate in flight.
        if (_estimating)
            return;
        var files = Collect();
        if (files.Sources.Count == 0)
        {
            EstimateText.Text = "Add a folder or file first.";
            return;
        }
        _estimating = true;
        EstimateButton.IsEnabled = false;
        ClearEstimate();
        EstimateText.Text = "Counting… a large share can take a minute.";
        try
        {
            // Only the file set and the destinations are meaningful to the service here; the rest is the
            // job the set belongs to, and a SQL connection's settings must not ride along.
            var job = new JobDto
            {
                Id = _job.Id,
                Name = _job.Name,
                Connection = new ConnectionDto { Engine = DbEngine.Files, Server = _job.Connection.Server },
                Destinations = _job.Destinations,
                Files = files,
            };
            var estimate = await _model.Client.CallAsync<FileEstimateDto>("files.estimate", job);
            // A null reply means the service gave no answer, which is not the same as an empty
            // result.
            if (estimate is null)
            {
                EstimateText.Text = "The backup service did not answer. Is it running?";
                EstimateText.Foreground = (Brush)Format.Bad;
                return;
            }
            ShowEstimate(estimate);
        }
        catch (Exception ex)
        {
            EstimateText.Text = ex.Message;
            EstimateText.Foreground = (Brush)Format.Bad;
        }
        finally
        {
            // The collected copy carries the typed password. It is dropped once the call is over,
            // whether the call succeeded or not.
            files.SharePassword = null;
            _estimating = false;
            EstimateButton.IsEnabled = true;
        }
    }

    private void ShowEstimate(FileEstimateDto estimate)
    {
        EstimateText.Text = $"{estimate.Files:N0} file{(estimate.Files == 1 ? "" : "s")} in {estimate.Folders:N0} " +
                            $"folder{(estimate.Folders == 1 ? "" : "s")} — {ByteSize.Format(estimate.Bytes)}";
        EstimateText.Foreground = (Brush)FindResource("Ink800");

        // The limit is read from the Solo edition's gate, because only non-paid editions are held
        // to it.
        var gate = new FeatureGate(Edition.Solo);
        if (!_model.IsPaidEdition && estimate.Bytes > gate.MaxFileSetBytes)
        {
            LimitNote.Text = $"That is more than the {ByteSize.Format(gate.MaxFileSetBytes)} a file set can " +
                             "hold in the Solo edition, so the backup would stop with an error. Leave out " +
                             "what does not need protecting, or move to the Server edition.";
            LimitNote.Visibility = Visibility.Visible;
        }

        if (estimate.Problems.Count > 0)
        {
            // When Truncated is set, the service returned only some of the failures, so no total
            // is claimed.
            ProblemTitle.Text = estimate.Truncated
                ? $"Some paths could not be read. The first {estimate.Problems.Count}:"
                : estimate.Problems.Count == 1
                    ? "One path could not be read:"
                    : $"{estimate.Problems.Count} paths could not be read:";
            // At most ten problems are listed, whatever the count in the title says.
            ProblemList.ItemsSource = estimate.Problems.Take(10).ToList();
            ProblemPanel.Visibility = Visibility.Visible;
        }

        // Bring into view only the result that appeared last: bringing both into view in order left the
        // size at the bottom of the window under a scroll line, while the warning below it stayed cut off.
        var last = ProblemPanel.Visibility == Visibility.Visible ? (FrameworkElement)ProblemPanel : LimitNote;
        if (last.Visibility == Visibility.Visible)
            Dispatcher.BeginInvoke(() => last.BringIntoView(), System.Windows.Threading.DispatcherPriority.Loaded);
    }

    private void OnCancel(object sender, RoutedEventArgs e) => CloseWith(false);

    private async void OnSave(object sender, RoutedEventArgs e)
    {
        // Same guard for saving. A second click while awaiting must not start a second save.
        if (_saving)
            return;
        var files = Collect();
        var problem =
            files.Name.Length == 0 ? "Give the file set a name." :
            files.Sources.Count == 0 ? "Add at least one folder or file to back up." :
            files.Sources.Any(IsShare) && files.ShareUser.Length == 0
                ? "Enter the account to read the shares as. The backup service runs as SYSTEM, which most shares refuse."
                : "";
        // The keep-days check runs only when the basic checks have passed, so one message is shown
        // at a time.
        if (problem.Length == 0)
            problem = KeepDaysProblem();
        if (problem.Length > 0)
        {
            MessageBox.Show(this, problem, "Files and folders", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        _saving = true;
        SaveButton.IsEnabled = false;
        try
        {
            // Renaming the set, or sending it to the mirror, strands an archive that was catalogued
            // under the old name — the restore screen lists those by name — so say so before that is done.
            if (!await ConfirmEarlierBackupsAsync(files))
                return;
            // The job also carries the name as an ordinary database the SQL backup chain would try to
            // connect to; the file set is the real subject, so keep that in step.
            var previousFiles = _job.Files;
            var previousDatabases = _job.Databases;
            _job.Files = files;
            // The database list always holds exactly one entry, the set's name.
            _job.Databases = [files.Name];
            bool accepted;
            try
            {
                accepted = await _model.SaveJobAsync(_job);
            }
            catch
            {
                _job.Files = previousFiles;
                _job.Databases = previousDatabases;
                throw;
            }
            finally
            {
                // As in OnEstimate, the password leaves this copy once the save has been
                // attempted, whatever the outcome.
                files.SharePassword = null;
            }
            // False means the service did not answer. The job is restored so the dialog can be
            // saved again or cancelled cleanly.
            if (!accepted)
            {
                _job.Files = previousFiles;
                _job.Databases = previousDatabases;
                MessageBox.Show(this, "The backup service did not answer, so the file set was not saved. Is it running?",
                    "Files and folders", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            CloseWith(true);
        }
        catch (Exception ex)
        {
            Shell.ReportError(ex);
        }
        finally
        {
            _saving = false;
            SaveButton.IsEnabled = true;
        }
    }

    /// <summary>
    /// How long a mirror keeps replaced and removed files: a whole number of days, at most ten years.
    /// Nothing to check for an archive or a plain mirror.
    /// </summary>
    private string KeepDaysProblem()
    {
        if (MethodMirror.IsChecked != true || MirrorPlain.IsChecked == true)
            return "";
        // NumberStyles.None accepts digits only. "-5", " 30 " before trimming, "1,000" and "+7"
        // are all refused here.
        if (!int.TryParse(KeepDaysBox.Text.Trim(), NumberStyles.None, CultureInfo.CurrentCulture, out var days))
            return "Enter how many days to keep replaced and removed files, as a whole number such as 30.";
        // Zero passes the parse but is refused, because a plain mirror already means keep nothing.
        if (days == 0)
            return "Keeping replaced and removed files for 0 days keeps nothing. If that is what you " +
                   "want, choose \"Plain mirror — keep nothing\" instead.";
        return days > 3650
            ? "Replaced and removed files can be kept for 3650 days (ten years) at most."
            : "";
    }

    /// <summary>
    /// Confirms a save that renames the file set or switches it to a mirror while backups are already
    /// catalogued under its old name. <b>Restore files</b> lists those under the name they were made with.
    /// </summary>
    private async Task<bool> ConfirmEarlierBackupsAsync(FileSetDto files)
    {
        var before = _job.Files;
        // Changing only the case of the name does not count as a rename and raises no warning.
        var renamed = !files.Name.Equals(before.Name, StringComparison.OrdinalIgnoreCase);
        var toMirror = files.IsMirror && !before.IsMirror;
        // A job with no Id has never been saved, so nothing can be catalogued under it. A save
        // that neither renames nor turns the set into a mirror needs no question either.
        if (string.IsNullOrEmpty(_job.Id) || (!renamed && !toMirror))
            return true;

        // The earlier backups are looked up under the old name, the one they were catalogued with.
        var earlier = await FileRestoreDialog.RestorableAsync(_model, _job, before.Name);
        if (earlier.Count == 0)
            return true;

        var count = earlier.Count == 1 ? "1 backup" : $"{earlier.Count} backups";
        var lines = new List<string>();
        if (renamed)
            lines.Add($"This job has {count} catalogued under the name \"{before.Name}\". They stay under that name, " +
                      $"and Restore files will not list them for \"{files.Name}\". Change the name back to see them again.");
        if (toMirror)
            lines.Add(renamed
                ? "As a mirror, the job makes no new zip archives from now on."
                : $"This job has {count} as zip archives. They stay restorable from Restore files, but as a " +
                  "mirror the job makes no new zip archives from now on.");
        lines.Add(renamed ? "Save the new name anyway?" : "Switch to the mirror?");

        // Cancel is the default button, so pressing Enter does not orphan earlier backups.
        return MessageBox.Show(this, string.Join("\n\n", lines), "Files and folders",
                   MessageBoxButton.OKCancel, MessageBoxImage.Warning, MessageBoxResult.Cancel)
               == MessageBoxResult.OK;
    }
}
