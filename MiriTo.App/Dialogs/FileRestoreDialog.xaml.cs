/*
 * Restores a job's file set from one of its catalogued full or differential backups, either all of
 * it or chosen folders, files and patterns, into another folder or back to the original sources.
 * When the window loads, RestorableAsync fetches the backups and FillChoices puts them in the
 * choice box. Picking "some" lets RefreshListAsync ask the service for the folder or search
 * listing, polling while the list is still pending, and Show turns the answer into BrowseRow items
 * whose ticks read and write _picks. StartAsync sends the restore request, then the _poll timer
 * calls PollAsync until the run stops running. _listVersion is shared by every listing path so
 * that late answers and abandoned polling loops drop out, and _busy and _starting keep one restore
 * per window.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using MiriTo.App.ViewModels;
using MiriTo.Contracts;
using MiriTo.Engine.Files;

namespace MiriTo.App.Dialogs;

/// <summary>
/// Restores files from a file backup: everything it holds or only what is picked, into another folder or back where the
/// files came from. Every list here comes from the service.
/// </summary>
public partial class FileRestoreDialog : ModalWindow
{
    // How long a file list the service is still reading from the destination is waited for before the console stops asking.
    private static readonly TimeSpan ListPatience = TimeSpan.FromMinutes(30);

    private readonly MainViewModel _model;
    private readonly JobDto _job;
    /// <summary>
    /// The run the dialog was opened from, if any. LoadAsync uses it only to preselect the backup
    /// that run produced.
    /// </summary>
    private readonly RunDto? _sourceRun;
    /// <summary>
    /// Fires PollAsync every 700 ms once a restore has started. It stops when the run leaves
    /// Running, when a poll throws, or when the window closes.
    /// </summary>
    private readonly DispatcherTimer _poll;
    /// <summary>
    /// The console lines, refilled from the run's whole log on each poll rather than appended to.
    /// </summary>
    private readonly ObservableCollection<LogLineDto> _log = new();

    /// <summary>
    /// The backups catalogued for the file set, newest first.
    /// </summary>
    private List<ArtifactDto> _artifacts = new();
    /// <summary>
    /// Rows of the listing on screen. RefreshListAsync clears them first, and Show refills them
    /// once the answer is current.
    /// </summary>
    private readonly ObservableCollection<BrowseRow> _rows = new();
    /// <summary>
    /// What a "some" restore sends. Ticked folders and files have IsPattern false; typed paths and
    /// wildcard patterns have IsPattern true. Every Path here, in order, becomes the request's
    /// Include list.
    /// </summary>
    private readonly ObservableCollection<Pick> _picks = new();

    // Top-level folder paths of the backup and where they came from, so the crumbs can name such a folder by its original
    // place and Up goes straight back to the top from one. Filled only from an unfiltered, top-level listing.
    private readonly Dictionary<string, string> _roots = new(StringComparer.OrdinalIgnoreCase);

    // Where the browser is; empty is the top level.
    private string _folder = "";

    // Each listing takes a new version, so an older listing that answers late does not overwrite a newer one.
    private int _listVersion;

    // The backup the listing on screen belongs to, so going back to picking does not read it again. Null until something
    // has been listed.
    private string? _listedFor;

    // A search box only asks for the next list once a beat of typing has stopped.
    private readonly DispatcherTimer _searchDelay;

    // True while the search box is cleared by code, so doing that does not also fire a search.
    private bool _suppressSearch;

    // True while the "which backup" box is being filled, so filling it does not fire a listing.
    private bool _fillingChoices;

    /// <summary>
    /// Id of the run returned by restore.files. PollAsync and OnStop do nothing while it is null.
    /// </summary>
    private string? _runId;
    /// <summary>
    /// True from a successful start until PollAsync sees the run end or fails. While true, closing
    /// asks first.
    /// </summary>
    private bool _busy;
    /// <summary>
    /// Covers the awaits inside StartAsync, before _busy is set, so a second press during the start
    /// is ignored too.
    /// </summary>
    private bool _starting;

    // True once "Restore the NTFS permissions" carries the user's own choice. Until then it follows the destination card, so
    // switching to the original locations keeps the default — the permissions of the folder — rather than the opposite one
    // a person made earlier in the sitting. A tick they made is never taken from them.
    private bool _permissionsChosen;

    /// <summary>
    /// The fields are assigned before InitializeComponent. The null checks at the top of several
    /// handlers cover events raised while the named controls are still being created.
    /// </summary>
    public FileRestoreDialog(MainViewModel model, JobDto job, RunDto? sourceRun)
    {
        _model = model;
        _job = job;
        _sourceRun = sourceRun;
        InitializeComponent();

        // The lists are bound to the observable collections once. After that, only the collections
        // change and the controls follow them.
        BrowseList.ItemsSource = _rows;
        PickedList.ItemsSource = _picks;

        // A one-shot delay: OnSearchChanged restarts it on every change, so a burst of typing ends
        // in a single listing 450 ms after the last key.
        _searchDelay = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(450) };
        _searchDelay.Tick += async (_, _) =>
        {
            // Stopped before awaiting, so a slow listing is not started again every 450 ms while
            // it runs.
            _searchDelay.Stop();
            await RefreshListAsync();
        };

        // The defaults are everything, into a folder, and skip existing files.
        WhatAll.IsChecked = true;
        ToFolder.IsChecked = true;
        ConflictSkip.IsChecked = true;
        ConsoleLines.ItemsSource = _log;

        _poll = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(700) };
        _poll.Tick += async (_, _) => await PollAsync();

        Subtitle.Text = job.Name + " — " + job.Files.Name;
        IncludeHint.Text = IncludeExample(job.Files.Sources);
        // For example, with three sources the hint reads "Back into <first> and 2 other sources";
        // with two it reads "and 1 other source".
        OriginalHint.Text = job.Files.Sources.Count switch
        {
            0 => "Where each file was when it was backed up",
            1 => "Back into " + job.Files.Sources[0],
            _ => "Back into " + job.Files.Sources[0] + $" and {job.Files.Sources.Count - 1} other source" + (job.Files.Sources.Count == 2 ? "" : "s")
        };
        // _picks is still empty here, so this shows the empty note and hides the picked list.
        ShowPicks();
        // Backups are only fetched once the window has loaded. OnBackupChanged and OnWhatChanged
        // also check IsLoaded, so nothing is listed before that.
        Loaded += async (_, _) => await LoadAsync();
    }

    // Three example lines for the pattern box, written with the first source's own folder name when the selection knows it.
    internal static string IncludeExample(IReadOnlyList<string> sources)
    {
        // These fallbacks stand when there is no source, or when the first source has no entry
        // root.
        string root = "Data";
        string from = "D:\\Data";

        if (sources.Count > 0)
        {
            // The first source's key is looked up in the entry roots built from all the sources.
            // Only on a hit do the examples use that root and that source path.
            string? key = FileSelection.SourceKey(sources[0]);
            if (key is not null && FileSelection.EntryRootsFor(sources, null).TryGetValue(key, out var entryRoot))
            {
                from = sources[0];
                root = entryRoot;
            }
        }

        string[] examples = { root, root + "/Invoices", root + "/**/*.xlsx" };
        // Worked example with root "Data": the lengths are 4, 13 and 14, so width is 17 and every
        // description starts at the same column. They line up only in a monospaced font.
        int width = examples.Max(p => p.Length) + 3;

        return string.Join("\n",
            examples[0].PadRight(width) + "everything from " + from,
            examples[1].PadRight(width) + "one folder in it",
            examples[2].PadRight(width) + "every workbook below it");
    }

    // The full and differential backups of one file set, newest first.
    internal static async Task<List<ArtifactDto>> RestorableAsync(MainViewModel model, JobDto job, string setName)
    {
        // A job with no id is not asked about; it gets an empty list without a service call.
        if (string.IsNullOrEmpty(job.Id))
        {
            return new List<ArtifactDto>();
        }

        // A null reply counts as no backups.
        List<ArtifactDto> all = await model.Client.CallAsync<List<ArtifactDto>>("artifacts.list", new IdRequest { Id = job.Id })
                                ?? new List<ArtifactDto>();

        // The set name is matched case-insensitively against DatabaseName, and only full and
        // differential kinds are kept. They are ordered by finish time, falling back to creation
        // time when there is none.
        return all.Where(a => a.DatabaseName.Equals(setName, StringComparison.OrdinalIgnoreCase)
                              && a.Kind is BackupKind.Full or BackupKind.Differential)
                  .OrderByDescending(a => a.BackupFinishUtc ?? a.CreatedUtc)
                  .ToList();
    }

    private async Task LoadAsync()
    {
        try
        {
            _artifacts = await RestorableAsync(_model, _job, _job.Files.Name);

            // The preselected backup is the one whose RunId matches the source run. With no source
            // run or no match it stays null, and FillChoices lands on the "Newest backup" entry.
            string? select = _sourceRun is null ? null : _artifacts.FirstOrDefault(a => a.RunId == _sourceRun.Id)?.Id;
            FillChoices(select);
            // The hold panel depends on the Pinned flags of the backups just fetched, so it is
            // drawn after them.
            ShowHolds();

            // With nothing catalogued, the note turns red and Start is disabled. Nothing in this
            // window enables it again.
            if (_artifacts.Count == 0)
            {
                BackupNote.Text = "MiriTo has not catalogued any backups of these files yet. Run the job once, or use Find backups if an earlier installation made them.";
                BackupNote.Foreground = Format.Bad;
                StartButton.IsEnabled = false;
            }

            // If the user switched to picking before the backups arrived, the listing that switch
            // could not do is done now.
            if (WhatSome.IsChecked == true)
            {
                await RefreshListAsync();
            }
        }
        catch (Exception ex)
        {
            // Any failure while loading is reported, and the dialog stays open with whatever was
            // already filled.
            Shell.ReportError(ex);
        }
    }

    // --- Which backup --------------------------------------------------------------------------------------------------

    private static string Describe(ArtifactDto artifact) =>
        $"{Format.Kind(artifact.Kind)} · {Format.When(artifact.BackupFinishUtc ?? artifact.CreatedUtc)} · {Format.Size(artifact.SizeBytes)} · {artifact.DestinationLabel}"
        + (artifact.Pinned ? " · held back" : "");

    /// <summary>
    /// The list always starts with a "Newest backup" entry whose ArtifactId is null, so the request
    /// then carries no artifact id. Its Artifact is the newest backup and feeds only the label and
    /// the note.
    /// </summary>
    private void FillChoices(string? select)
    {
        ArtifactDto? newest = _artifacts.FirstOrDefault();
        string newestLabel = newest is null
            ? "Newest backup"
            : "Newest backup — " + Format.Kind(newest.Kind).ToLowerInvariant() + ", " + Format.When(newest.BackupFinishUtc ?? newest.CreatedUtc);

        var choices = new List<BackupChoice> { new(newestLabel, null, newest) };
        choices.AddRange(_artifacts.Select(a => new BackupChoice(Describe(a), a.Id, a)));

        // Setting ItemsSource and SelectedIndex raises selection changes. The flag makes
        // OnBackupChanged ignore them, so filling never starts a listing.
        _fillingChoices = true;
        try
        {
            BackupBox.ItemsSource = choices;
            BackupBox.DisplayMemberPath = "Label";
            // FindIndex gives -1 when the id is not found, and Math.Max turns that into 0, the
            // newest entry. A null select matches the first entry's null id, which is also 0.
            BackupBox.SelectedIndex = Math.Max(0, choices.FindIndex(c => c.ArtifactId == select));
        }
        finally
        {
            _fillingChoices = false;
        }

        ShowBackupNote();
    }

    private void ShowBackupNote()
    {
        // With no backups, the red note set by LoadAsync stays in place.
        if (_artifacts.Count == 0)
        {
            return;
        }

        string count = _artifacts.Count == 1 ? "1 backup catalogued." : $"{_artifacts.Count} backups catalogued, newest first.";
        // The differential remark follows the artifact of the selected entry, so "Newest backup"
        // gets it too when the newest backup is a differential.
        bool differential = BackupBox.SelectedItem is BackupChoice { Artifact.Kind: BackupKind.Differential };

        BackupNote.Text = differential
            ? count + " A differential holds what changed since its full backup; MiriTo restores the two together."
            : count;
    }

    private async void OnBackupChanged(object sender, SelectionChangedEventArgs e)
    {
        // Ignored while FillChoices is filling the box or before the window has loaded.
        if (_fillingChoices || !IsLoaded)
        {
            return;
        }

        ShowBackupNote();
        // Another backup starts at the top level with no search. Forgetting _listedFor makes a
        // later switch to picking read the list again. Picks already made are kept.
        _folder = "";
        ClearSearch();
        _listedFor = null;

        if (WhatSome.IsChecked == true)
        {
            await RefreshListAsync();
        }
    }

    // --- Held-back backups ---------------------------------------------------------------------------------------------

    private void ShowHolds()
    {
        // Only pinned backups among those already fetched are considered. With none, the panel is
        // hidden.
        List<ArtifactDto> held = _artifacts.Where(a => a.Pinned).ToList();
        if (held.Count == 0)
        {
            HoldPanel.Visibility = Visibility.Collapsed;
            return;
        }

        // Distinct backups are counted by RunId, or by the remote file name when RunId is empty.
        // Two pinned artifacts sharing one RunId count as one backup.
        int backups = held.Select(a => a.RunId.Length > 0 ? a.RunId : Path.GetFileName(a.RemotePath))
                          .Distinct(StringComparer.OrdinalIgnoreCase)
                          .Count();
        // The most recently created held backup supplies the time in the title and the reason in
        // the text.
        ArtifactDto latest = held.OrderByDescending(a => a.CreatedUtc).First();

        HoldTitle.Text = backups == 1
            ? $"The backup from {latest.CreatedUtc.ToLocalTime():g} is held back from retention"
            : $"{backups} backups of {_job.Files.Name} are held back from retention";

        // The reason is tidied into a sentence: " found files gone. " becomes "Found files gone.
        // ". An empty reason adds nothing.
        string reason = latest.PinReason.Trim().TrimEnd('.');
        if (reason.Length > 0)
        {
            reason = char.ToUpperInvariant(reason[0]) + reason[1..] + ". ";
        }

        bool mirror = _job.Files.IsMirror;
        HoldText.Text = reason + (mirror
            ? "This job now keeps a mirror, so no retention runs and nothing deletes this backup. Restore from it if the files were damaged."
            : "Retention never deletes a held backup. Restore from it if the files were damaged, then release it once you know the files are fine.");
        // A mirror job has no retention to release a backup from, so the release button is hidden.
        ReleaseHoldButton.Visibility = mirror ? Visibility.Collapsed : Visibility.Visible;
        HoldPanel.Visibility = Visibility.Visible;
    }

    private async void OnReleaseHold(object sender, RoutedEventArgs e)
    {
        string setName = _job.Files.Name;
        // The default button is Cancel, and anything but OK leaves the holds in place.
        if (System.Windows.MessageBox.Show(this,
                "Release the hold on the held-back backups of " + setName + "?\n\n" +
                "They were kept because a later backup found a large share of the files changed or gone at once — what ransomware or a mass deletion looks like. " +
                "Once released they follow this job's retention like any other backup, so the next backup may delete them.\n\n" +
                "Release only if you have checked the files are fine, or have restored what you needed.",
                "Release hold", MessageBoxButton.OKCancel, MessageBoxImage.Warning, MessageBoxResult.Cancel) != MessageBoxResult.OK)
        {
            return;
        }

        ReleaseHoldButton.IsEnabled = false;
        try
        {
            // The service releases every hold for this job and set, and returns how many copies it
            // released.
            int released = await _model.Client.CallAsync<int>("artifacts.release", new ReleaseHoldsRequest { JobId = _job.Id, DatabaseName = setName });

            // The local copies are unpinned to match, instead of fetching the backups again.
            foreach (ArtifactDto artifact in _artifacts.Where(a => a.Pinned))
            {
                artifact.Pinned = false;
                artifact.PinReason = "";
            }

            ShowHolds();
            // Refilled so the " · held back" labels disappear, keeping the entry that was
            // selected.
            FillChoices((BackupBox.SelectedItem as BackupChoice)?.ArtifactId);
            System.Windows.MessageBox.Show(this, released == 1 ? "Released 1 held copy." : $"Released {released} held copies.",
                "Release hold", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            Shell.ReportError(ex);
        }
        finally
        {
            // Enabled again whether or not the release worked. ShowHolds may already have hidden
            // it.
            ReleaseHoldButton.IsEnabled = true;
        }
    }

    // --- Browsing -------------------------------------------------------------------------------------------------------

    private async Task RefreshListAsync()
    {
        // With no selected entry or no backups, nothing can be listed. The browser is emptied, and
        // a status is shown only when there are no backups at all.
        if (BackupBox.SelectedItem is not BackupChoice backup || _artifacts.Count == 0)
        {
            _rows.Clear();
            // Nothing backed up at all is said plainly. Until the dialog has filled its choices there is nothing to say but
            // that the list has not been read yet.
            ShowStatus(_artifacts.Count == 0 ? "There is no backup to look inside yet." : "", Format.Muted);
            ShowCrumbs("");
            return;
        }

        // This listing's version is taken before any await. Each later check compares it with the
        // field, which a newer listing, leaving the picker, or closing will have moved on.
        int version = ++_listVersion;
        string search = SearchBox.Text.Trim();

        // The folder the browser was in has to be cleared whether or not a search is about to answer, so what is on screen
        // never belongs to an earlier listing.
        _rows.Clear();
        // The note and crumbs are reset too, so nothing from the previous folder shows while this
        // one loads.
        BrowseNote.Text = "";
        ShowCrumbs(search);
        ShowStatus("Reading the file list…", Format.Muted);

        try
        {
            FileListRequestDto request = new()
            {
                JobId = _job.Id,
                ArtifactId = backup.ArtifactId,
                Folder = _folder,
                Search = search
            };

            // The first reply can be Pending when the list has to be fetched from the destination.
            // The same request is then repeated once a second until it is not.
            FileListDto? result = await _model.Client.CallAsync<FileListDto>("files.list", request);
            // The clock starts after the first reply, so ListPatience measures how long the list
            // has been pending.
            Stopwatch waiting = Stopwatch.StartNew(); // how long the list has been on its way, rather than how long we have been asking

            while (result is not null && result.Pending)
            {
                // Checked before every status update, so a listing that has been replaced never
                // writes into the browser.
                if (version != _listVersion)
                {
                    // A later listing owns the browser now.
                    return;
                }

                // After 30 minutes pending, the loop gives up and leaves the pattern box as the
                // way to pick.
                if (waiting.Elapsed > ListPatience)
                {
                    // Half an hour of the destination not having answered is beyond being patient with.
                    ShowStatus(
                        "The file list has taken more than half an hour to read from the destination, so the console has " +
                        "stopped waiting for it. Check that the destination is reachable, then choose the backup again.\n\n" +
                        "You can still name folders and files with Add a pattern below.",
                        Format.Bad);
                    return;
                }

                ShowStatus(
                    $"{result.PendingMessage}… {result.PendingPercent}%\n\n" +
                    "This machine does not hold this backup's file list, " +
                    "so it is being read from the destination. It is kept afterwards, so this is only slow once. " +
                    "The rest of the console keeps working meanwhile.",
                    Format.Muted);

                await Task.Delay(1000);
                // Checked again after the delay, because the user may have moved on during that
                // second.
                if (version != _listVersion)
                {
                    return;
                }

                result = await _model.Client.CallAsync<FileListDto>("files.list", request);
            }

            // A reply that arrived after a newer listing began is dropped without touching the
            // screen.
            if (version != _listVersion)
            {
                return;
            }

            // Remembered only now that a list is on screen: _listedFor is what stops going back to picking from asking
            // a second time for a list this read has already put up.
            _listedFor = backup.ArtifactId ?? "";
            // A null final reply is shown as an empty list.
            Show(result ?? new FileListDto(), search);
        }
        catch (Exception ex)
        {
            // Errors from a listing that is no longer current are swallowed, so they cannot cover
            // a newer list.
            if (version != _listVersion)
            {
                return;
            }

            ShowStatus("The file list could not be read: " + ex.Message + "\n\nYou can still name folders and files with Add a pattern below.", Format.Bad);
        }
    }

    // The list as the browser holds it.
    private void Show(FileListDto list, string search)
    {
        // Remember where the folders sit, to say where a restored one goes — only from an unfiltered, top-level read, and only
        // for the ones that actually have one. Keys are the backup's own paths, which are the same ones Up climbs by.
        if (search.Length == 0 && _folder.Length == 0)
        {
            // Only items that carry an original path are remembered. Entries are added or
            // overwritten, not removed, so roots seen in earlier listings remain.
            foreach (FileListItemDto item in list.Items.Where(i => i.OriginalPath.Length > 0))
            {
                _roots[item.Path] = item.OriginalPath;
            }
        }

        // Each row holds a reference back to the dialog, so its tick state is worked out from
        // _picks when it is bound.
        foreach (FileListItemDto item in list.Items)
        {
            // A search shows the whole path, since what it finds can sit anywhere in the backup.
            _rows.Add(new BrowseRow(this, item, search.Length > 0 ? item.Path : item.Name));
        }

        // Search results get a count note. It turns to the warning colour when the service cut the
        // matches short.
        if (search.Length > 0)
        {
            BrowseNote.Text = list.Truncated
                ? $"Showing the first {list.Items.Count:N0} matches — narrow the search to see the rest."
                : list.Items.Count == 1 ? "1 file matches." : $"{list.Items.Count:N0} files match.";
            BrowseNote.Foreground = list.Truncated ? Format.Warn : Format.Muted;
            ShowStatus(list.Items.Count == 0 ? $"Nothing in this backup matches \"{search}\"." : "", Format.Muted);
            return;
        }

        // For a folder listing, the totals are those the service reports for the whole backup, not
        // just this folder.
        BrowseNote.Foreground = Format.Muted;
        BrowseNote.Text =
            $"This backup holds {list.TotalFiles:N0} file{(list.TotalFiles == 1 ? "" : "s")}, {Format.Size(list.TotalBytes)}. " +
            "Tick what to restore; a ticked folder brings everything below it.";
        // An empty answer says whether the whole backup or just this folder is empty.
        ShowStatus(list.Items.Count == 0 ? (_folder.Length == 0 ? "This backup holds no files." : "This folder is empty in the backup.") : "", Format.Muted);
    }

    private void ShowStatus(string text, System.Windows.Media.Brush colour)
    {
        BrowseStatus.Text = text;
        BrowseStatus.Foreground = colour;
        // Empty text hides the status entirely rather than leaving a blank line.
        BrowseStatus.Visibility = text.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    private void ShowCrumbs(string search)
    {
        // The first crumb always opens the top level, whose folder is "".
        var crumbs = new List<Crumb> { new("All sources", "") };
        if (search.Length > 0)
        {
            // A search crumb has a null folder, so CanOpen is false and OnCrumb ignores a click on
            // it.
            crumbs.Add(new Crumb($"files matching \"{search}\"", null));
        }
        else if (_folder.Length > 0)
        {
            // The part of the current path a remembered root accounts for is the backup's own folder, named for where it came from.
            string? root = _roots.Keys.Where(r => _folder.Equals(r, StringComparison.OrdinalIgnoreCase) || _folder.StartsWith(r + "/", StringComparison.OrdinalIgnoreCase))
                                     .OrderByDescending(r => r.Length).FirstOrDefault();

            // The longest remembered root that equals or prefixes _folder becomes one crumb
            // labelled with its original path. Example: with root "S1" and _folder
            // "S1/Invoices/Old", the crumbs are All sources, the original path of S1 (opens "S1"),
            // Invoices (opens "S1/Invoices") and Old (opens "S1/Invoices/Old").
            string rest = _folder;
            string built = "";
            if (root is not null)
            {
                crumbs.Add(new Crumb(_roots[root], root));
                // The root and the slash after it are cut off, leaving the parts below the root.
                // When _folder is the root itself, nothing remains.
                rest = _folder.Length > root.Length ? _folder[(root.Length + 1)..] : "";
                built = root;
            }

            foreach (string part in rest.Split('/', StringSplitOptions.RemoveEmptyEntries))
            {
                built = built.Length == 0 ? part : built + "/" + part;
                crumbs.Add(new Crumb(part, built));
            }
        }

        for (int i = 0; i < crumbs.Count; i++)
        {
            // The records are immutable, so each one is replaced by a copy marking whether it is
            // first or last. The last crumb is not openable.
            crumbs[i] = crumbs[i] with { IsFirst = i == 0, IsLast = i == crumbs.Count - 1 };
        }
        Crumbs.ItemsSource = crumbs;

        // Up has work to do inside a folder or while a search is showing. Otherwise it is disabled
        // and dimmed.
        UpButton.IsEnabled = _folder.Length > 0 || search.Length > 0;
        UpButton.Opacity = UpButton.IsEnabled ? 1 : .45;
    }

    private async Task OpenAsync(string folder)
    {
        // The folder is set before the search is cleared, so the refresh lists this folder and not
        // a search.
        _folder = folder;
        ClearSearch();
        await RefreshListAsync();
    }

    private async void OnOpenFolder(object sender, RoutedEventArgs e)
    {
        // Only folder rows open; a file row does nothing.
        if (sender is FrameworkElement { DataContext: BrowseRow { IsFolder: true } row })
        {
            await OpenAsync(row.Path);
        }
    }

    private async void OnBrowseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (BrowseList.SelectedItem is BrowseRow { IsFolder: true } row)
        {
            await OpenAsync(row.Path);
        }
    }

    private async void OnCrumb(object sender, RoutedEventArgs e)
    {
        // Requires a non-null Folder, so the search crumb is skipped while the top-level crumb's
        // "" still opens.
        if (sender is FrameworkElement { DataContext: Crumb { Folder: string folder } })
        {
            await OpenAsync(folder);
        }
    }

    private async void OnUp(object sender, RoutedEventArgs e)
    {
        // During a search, Up leaves the search and shows the folder it was made in.
        if (SearchBox.Text.Trim().Length > 0)
        {
            await OpenAsync(_folder);
            return;
        }

        if (_folder.Length == 0)
        {
            return;
        }

        // Example: "S1/Invoices" goes up to "S1", while a remembered root such as "S1", or a path
        // with no slash, goes straight to the top level "".
        int slash = _folder.LastIndexOf('/');

        // A remembered root was listed at the top level, so climbing from it goes straight back there.
        string above = _roots.ContainsKey(_folder) || slash < 0 ? "" : _folder[..slash];

        await OpenAsync(above);
    }

    private void ClearSearch()
    {
        // Stopped too, so a search typed just before a folder is opened does not fire after it.
        _searchDelay.Stop();
        // The flag lets OnSearchChanged update the placeholder without restarting the delay.
        _suppressSearch = true;
        SearchBox.Text = "";
        _suppressSearch = false;
    }

    // --- Search --------------------------------------------------------------------------------------------------------

    private void OnSearchChanged(object sender, TextChangedEventArgs e)
    {
        // The placeholder control may not exist yet when a change arrives, so nothing is done
        // until it does.
        if (SearchPlaceholder is null)
        {
            return;
        }

        SearchPlaceholder.Visibility = SearchBox.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
        if (_suppressSearch)
        {
            return;
        }

        // Stop then Start restarts the full 450 ms interval on each keystroke.
        _searchDelay.Stop();
        _searchDelay.Start();
    }

    private async void OnSearchKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter)
        {
            return;
        }

        // Marked handled so Enter does nothing else in the window. The pending delayed search is
        // dropped because this listing replaces it.
        e.Handled = true;
        _searchDelay.Stop();
        await RefreshListAsync();
    }

    // --- What to restore -----------------------------------------------------------------------------------------------

    private bool IsPicked(string path) => _picks.Any(p => !p.IsPattern && p.Path.Equals(path, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Finds a picked folder that contains the path. The "/" after the folder keeps "Data/Inv" from
    /// covering "Data/Invoices". Patterns and typed paths never cover anything.
    /// </summary>
    private string? CoveredBy(string path) =>
        _picks.FirstOrDefault(p => !p.IsPattern && p.IsFolder && path.StartsWith(p.Path + "/", StringComparison.OrdinalIgnoreCase))?.Path;

    private void SetPicked(BrowseRow row, bool picked)
    {
        if (picked)
        {
            // Ticking something already picked, or something under a picked folder, changes
            // nothing.
            if (IsPicked(row.Path) || CoveredBy(row.Path) is not null)
            {
                return;
            }

            if (row.IsFolder)
            {
                // Picking a folder absorbs the folder and file picks below it, which it now brings
                // anyway. Patterns and typed paths under it stay.
                foreach (Pick existing in _picks.Where(p => !p.IsPattern && p.Path.StartsWith(row.Path + "/", StringComparison.OrdinalIgnoreCase)).ToList())
                {
                    _picks.Remove(existing);
                }
            }

            _picks.Add(new Pick(row.Path, row.IsFolder ? "folder" : "file", row.IsFolder, false));
        }
        else
        {
            // Unticking removes only an exact match. A row covered by a picked folder cannot be
            // unticked because CanTick is false.
            foreach (Pick existing in _picks.Where(p => !p.IsPattern && p.Path.Equals(row.Path, StringComparison.OrdinalIgnoreCase)).ToList())
            {
                _picks.Remove(existing);
            }
        }

        // Every row on screen is told to re-read its tick, since covering can change many rows at
        // once.
        ShowPicks();
    }

    private void ShowPicks()
    {
        PickedEmpty.Visibility = _picks.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        PickedList.Visibility = _picks.Count == 0 ? Visibility.Collapsed : Visibility.Visible;

        // Refresh raises Ticked, CanTick and TickTip on each row so the bound checkboxes follow
        // _picks.
        foreach (BrowseRow row in _rows)
        {
            row.Refresh();
        }
    }

    private void OnRemovePick(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement { DataContext: Pick pick })
        {
            return;
        }

        // Removing a pick refreshes the rows, so anything that picked folder covered becomes
        // tickable again.
        _picks.Remove(pick);
        ShowPicks();
    }

    private void OnAddPattern(object sender, RoutedEventArgs e) => AddPattern();

    private void OnPatternKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter)
        {
            return;
        }

        e.Handled = true;
        AddPattern();
    }

    private void AddPattern()
    {
        // Surrounding spaces and quotes are dropped, so a pasted "D:\Data" in quotes counts as
        // plain text.
        string text = PatternBox.Text.Trim().Trim('"');
        if (text.Length == 0)
        {
            return;
        }

        // A text already present as any pick, ticked or typed, is not added twice. The box is
        // still cleared.
        if (!_picks.Any(p => p.Path.Equals(text, StringComparison.OrdinalIgnoreCase)))
        {
            // A '*' or '?' makes it a pattern; otherwise it is listed as a typed path. Both are
            // sent unchanged in Include.
            bool pattern = text.IndexOfAny(['*', '?']) >= 0;
            _picks.Add(new Pick(text, pattern ? "pattern" : "typed path", false, true));
        }

        PatternBox.Text = "";
        ShowPicks();
    }

    // --- Before starting -----------------------------------------------------------------------------------------------

    private async void OnWhatChanged(object sender, RoutedEventArgs e)
    {
        // The handler can run before the named controls exist, and does nothing until they do.
        if (IncludeHint is null)
        {
            return;
        }

        bool specific = WhatSome.IsChecked == true;
        IncludePanel.IsEnabled = specific;
        IncludePanel.Opacity = specific ? 1 : .5;

        // The list is read only once someone asks to pick from it, and only again when it belongs to another backup.
        string? backupId = (BackupBox.SelectedItem as BackupChoice)?.ArtifactId ?? "";
        // The list is read on switching to picking only if the one on screen belongs to another
        // backup.
        if (specific && IsLoaded && _listedFor != backupId)
        {
            await RefreshListAsync();
        }
        else if (!specific && _listedFor != backupId)
        {
            // Leaving the picker drops a listing still on its way, so its answer does not turn up later.
            _listVersion++;
            ShowStatus("", Format.Muted);
        }
    }

    private void OnWhereChanged(object sender, RoutedEventArgs e)
    {
        if (BrowseButton is null)
        {
            return;
        }

        bool toFolder = ToFolder.IsChecked == true;
        // The selected card gets the accent tint and border, and the other goes back to white with
        // the plain line colour.
        FolderCard.Background = toFolder ? (System.Windows.Media.Brush)FindResource("AccentTint") : System.Windows.Media.Brushes.White;
        FolderCard.BorderBrush = toFolder ? (System.Windows.Media.Brush)FindResource("Accent") : (System.Windows.Media.Brush)FindResource("Line");

        OriginalCard.Background = toFolder ? System.Windows.Media.Brushes.White : (System.Windows.Media.Brush)FindResource("AccentTint");
        OriginalCard.BorderBrush = toFolder ? (System.Windows.Media.Brush)FindResource("Line") : (System.Windows.Media.Brush)FindResource("Accent");

        // The folder box and its browse button only apply to restoring into a folder.
        TargetBox.IsEnabled = toFolder;
        BrowseButton.IsEnabled = toFolder;

        // Until the user clicks the box, permissions follow the destination: restored for the
        // original locations, not restored for another folder.
        if (!_permissionsChosen && PermissionsBox is not null)
        {
            PermissionsBox.IsChecked = !toFolder;
        }

        UpdateConflictHint();
        UpdatePermissionsHint();
    }

    private void OnPermissionsClicked(object sender, RoutedEventArgs e)
    {
        // From the first click on, switching destination leaves the box as the user set it.
        _permissionsChosen = true;
        UpdatePermissionsHint();
    }

    private void UpdatePermissionsHint()
    {
        if (PermissionsHint is null || PermissionsBox is null)
        {
            return;
        }

        bool restore = PermissionsBox.IsChecked == true;
        PermissionsHint.Text = !restore
            ? "Restored files take the permissions of the folder they are restored into."
            : ToFolder.IsChecked == true
                ? "Each file and folder gets back its owner and the access it had. Folders that had inheritance switched off keep only their own entries, which can leave the copy unreadable to you — use this to stage a share for moving it back."
                : "Each file and folder gets back its owner and the access it had. Backups made before 4.11.2 hold no permissions.";
        // Restoring permissions into another folder is shown in red, because the copy can become
        // unreadable.
        PermissionsHint.Foreground = restore && ToFolder.IsChecked == true ? Format.Bad : (System.Windows.Media.Brush)FindResource("Ink400");
    }

    private void OnConflictChanged(object sender, RoutedEventArgs e) => UpdateConflictHint();

    /// <summary>
    /// The first checked option wins, and Skip is the fallback when none of the other three is
    /// checked.
    /// </summary>
    private FileConflictMode Conflicts =>
        ConflictIfOlder.IsChecked == true ? FileConflictMode.OverwriteIfOlder :
        ConflictOverwrite.IsChecked == true ? FileConflictMode.Overwrite :
        ConflictKeepBoth.IsChecked == true ? FileConflictMode.KeepBoth :
        FileConflictMode.Skip;

    private void UpdateConflictHint()
    {
        if (ConflictHint is null || ConflictKeepBoth is null)
        {
            return;
        }

        ConflictHint.Text = Describe(Conflicts);
        // Overwriting at the original locations is shown in red, since newer files there would be
        // replaced.
        ConflictHint.Foreground = ToOriginal.IsChecked == true && Conflicts == FileConflictMode.Overwrite ? Format.Bad : (System.Windows.Media.Brush)FindResource("Ink400");
    }

    private static string Describe(FileConflictMode mode) => mode switch
    {
        FileConflictMode.OverwriteIfOlder => "A file is replaced only when the copy in the backup is newer than it.",
        FileConflictMode.Overwrite => "Every file in the backup replaces the one there now, even if that one is newer.",
        FileConflictMode.KeepBoth => "The backed-up copy is written beside it, as \"name (restored).ext\".",
        _ => "Files that exist are not touched; only missing files are put back."
    };

    private void OnBrowse(object sender, RoutedEventArgs e)
    {
        // The current text is offered as the starting folder. The box changes only when the user
        // confirms with OK.
        using var dialog = new System.Windows.Forms.FolderBrowserDialog
        {
            Description = "Choose the folder to restore the files into",
            UseDescriptionForTitle = true,
            SelectedPath = TargetBox.Text.Trim(),
            ShowNewFolderButton = true
        };
        if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
        {
            TargetBox.Text = dialog.SelectedPath;
        }
    }

    // --- Running -------------------------------------------------------------------------------------------------------

    private async void OnStart(object sender, RoutedEventArgs e)
    {
        // Guarded explicitly: a second press while a restore is starting or running would start another one.
        if (_starting || _busy)
        {
            return;
        }

        // The flag is cleared in finally, so a failed or abandoned start allows another press.
        _starting = true;
        try
        {
            await StartAsync();
        }
        finally
        {
            _starting = false;
        }
    }

    private async Task StartAsync()
    {
        // A name still sitting in the box when Restore was pressed is clearly meant — the Enter key path adds it the same
        // way — and it must be counted before Include is built, or the restore runs on zero picks and says it has finished.
        if (WhatSome.IsChecked == true && PatternBox.Text.Trim().Length > 0)
        {
            AddPattern();
        }

        // "Everything" sends an empty Include list, so an empty list in the request means the
        // whole backup.
        List<string> include = WhatSome.IsChecked == true ? _picks.Select(p => p.Path).ToList() : new List<string>();
        if (WhatSome.IsChecked == true && include.Count == 0)
        {
            System.Windows.MessageBox.Show(this, "Pick at least one folder or file to restore, or choose Everything in the backup.", "Restore files", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        bool original = ToOriginal.IsChecked == true;
        string target = TargetBox.Text.Trim().Trim('"');
        // IsPathFullyQualified rejects relative paths and drive-relative ones such as
        // "D:Restored", so only a full path passes.
        if (!original && (target.Length == 0 || !Path.IsPathFullyQualified(target)))
        {
            System.Windows.MessageBox.Show(this, "Choose the folder to restore into, as a full path such as D:\\Restored.", "Restore files", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // Sending files back to their sources needs confirmation. The message lists at most six
        // sources, plus a count of the rest.
        if (original &&
            System.Windows.MessageBox.Show(this,
                "Put the files back where they came from?\n\n" + string.Join("\n", _job.Files.Sources.Take(6)) +
                (_job.Files.Sources.Count > 6 ? $"\n…and {_job.Files.Sources.Count - 6} more" : "") +
                "\n\nIf a file is already there: " + Describe(Conflicts) + (Conflicts == FileConflictMode.Overwrite ? "\n\nChanges made since this backup are lost and cannot be recovered." : ""),
                "Restore to the original locations", MessageBoxButton.OKCancel,
                Conflicts == FileConflictMode.Overwrite ? MessageBoxImage.Warning : MessageBoxImage.Question,
                MessageBoxResult.Cancel) != MessageBoxResult.OK)
        {
            return;
        }

        bool started = false;
        StartButton.IsEnabled = false;
        try
        {
            // TargetFolder is sent empty for the original locations. ArtifactId is null when
            // "Newest backup" is selected.
            FileRestoreRequestDto request = new()
            {
                JobId = _job.Id,
                ArtifactId = (BackupBox.SelectedItem as BackupChoice)?.ArtifactId,
                Include = include,
                ToOriginalLocation = original,
                TargetFolder = original ? "" : target,
                Conflicts = Conflicts,
                RestorePermissions = PermissionsBox.IsChecked == true
            };

            // A null reply means no run started. The method returns with started still false, so
            // Start is enabled again.
            RunDto? run = await _model.Client.CallAsync<RunDto>("restore.files", request);
            if (run is null)
            {
                return;
            }

            // From here the window switches from the setup panels to the progress panels and
            // starts polling.
            started = true;
            _runId = run.Id;
            _busy = true;

            // A search still waiting to fire has nothing to show once the restore is running.
            _searchDelay.Stop();
            SetupPanel.Visibility = Visibility.Collapsed;
            SetupButtons.Visibility = Visibility.Collapsed;
            ProgressPanel.Visibility = Visibility.Visible;
            ProgressButtons.Visibility = Visibility.Visible;
            ProgressHead.Text = "Restoring files…";
            _poll.Start();
        }
        catch (Exception ex)
        {
            Shell.ReportError(ex);
        }
        finally
        {
            // Start stays disabled only once a restore has really begun.
            if (!started)
            {
                StartButton.IsEnabled = true;
            }
        }
    }

    private async Task PollAsync()
    {
        if (_runId is null)
        {
            return;
        }

        try
        {
            // Each poll reads the whole run, including its full log and percentage.
            RunDto? run = await _model.Client.CallAsync<RunDto>("restore.get", new IdRequest { Id = _runId });
            if (run is null)
            {
                return;
            }

            // The console is rebuilt from the complete log each time, then scrolled to its end.
            _log.Clear();
            foreach (LogLineDto line in run.Log)
            {
                _log.Add(line);
            }
            ConsoleScroll.ScrollToEnd();

            Bar.Value = run.PercentComplete;
            ProgressPercent.Text = $"{run.PercentComplete}%";

            // While the run is still running, polling goes on and the buttons stay as they are.
            if (run.Status == RunStatus.Running)
            {
                return;
            }

            // Any other status ends polling and swaps Stop for Done. Unlisted statuses are shown
            // as a failure.
            _poll.Stop();
            _busy = false;
            StopButton.Visibility = Visibility.Collapsed;
            DoneButton.Visibility = Visibility.Visible;
            (ProgressHead.Text, ProgressHead.Foreground) = run.Status switch
            {
                RunStatus.Succeeded => ("Restore complete", Format.Ok),
                RunStatus.Warning => ("Restore finished with warnings — see the log", Format.Warn),
                RunStatus.Cancelled => ("Restore cancelled", Format.Warn),
                _ => ("Restore failed", Format.Bad)
            };
        }
        catch (Exception ex)
        {
            // A failed poll also stops polling and shows the error. The run itself may still be
            // going on in the service.
            _poll.Stop();
            _busy = false;
            ProgressHead.Text = ex.Message;
            ProgressHead.Foreground = Format.Bad;
            StopButton.Visibility = Visibility.Collapsed;
            DoneButton.Visibility = Visibility.Visible;
        }
    }

    private async void OnStop(object sender, RoutedEventArgs e)
    {
        if (_runId is null)
        {
            return;
        }

        try
        {
            // Only asks the service to stop. The Cancelled status and final heading arrive through
            // the next PollAsync.
            await _model.Client.CallAsync<bool>("run.stop", new IdRequest { Id = _runId });
        }
        catch (Exception ex)
        {
            Shell.ReportError(ex);
        }
    }

    private void OnCancel(object sender, RoutedEventArgs e) => OnCancelRequested();

    protected override void OnCancelRequested()
    {
        // While a restore is running, closing needs confirmation. Closing leaves the run going in
        // the service.
        if (_busy &&
            System.Windows.MessageBox.Show(this, "A restore is still running. Closing this window leaves it running in the service — use Stop first if you want to abort it.\n\nClose anyway?",
                "Restore in progress", MessageBoxButton.OKCancel, MessageBoxImage.Warning) != MessageBoxResult.OK)
        {
            return;
        }

        // Both timers are stopped and the listing version is moved on, so no poll, search or
        // listing loop touches the window after it closes.
        _poll.Stop();
        _searchDelay.Stop();
        _listVersion++;
        CloseWith(false);
    }

    // --- Rows and choices ----------------------------------------------------------------------------------------------

    private sealed record BackupChoice(string Label, string? ArtifactId, ArtifactDto? Artifact);

    /// <summary>
    /// A breadcrumb. A null Folder marks the search crumb, which cannot be opened.
    /// </summary>
    public sealed record Crumb(string Label, string? Folder)
    {
        public bool IsFirst { get; init; }

        public bool IsLast { get; init; }

        /// <summary>
        /// The last crumb is where the browser already is, so it is never openable.
        /// </summary>
        public bool CanOpen => !IsLast && Folder is not null;
    }

    /// <summary>
    /// One entry in the picked list. IsFolder is true only for ticked folders, and only those can
    /// cover other rows.
    /// </summary>
    public sealed record Pick(string Path, string Kind, bool IsFolder, bool IsPattern);

    /// <summary>
    /// A browse row that asks the dialog about _picks each time it is read, so one Refresh call is
    /// enough to bring a row up to date.
    /// </summary>
    public sealed class BrowseRow : Observable
    {
        private readonly FileRestoreDialog _owner;
        private readonly FileListItemDto _item;

        internal BrowseRow(FileRestoreDialog owner, FileListItemDto item, string display)
        {
            _owner = owner;
            _item = item;
            Display = display;
        }

        public string Path => _item.Path;

        public bool IsFolder => _item.IsFolder;

        public string Display { get; }

        /// <summary>
        /// For a file, the size and the local modified time, if known. For a folder, its file count
        /// and size, or "empty" when it holds no files.
        /// </summary>
        public string Detail
        {
            get
            {
                if (!IsFolder)
                {
                    string modified = _item.ModifiedUtc is DateTime when ? $" · {when.ToLocalTime():d MMM yyyy HH:mm}" : "";
                    return Format.Size(_item.Size) + modified;
                }

                return _item.Files == 0
                    ? "empty"
                    : $"{_item.Files:N0} file{(_item.Files == 1 ? "" : "s")} · {Format.Size(_item.Size)}";
            }
        }

        /// <summary>
        /// When the original path differs from the backup path, the tip shows both. Otherwise it
        /// shows the backup path only.
        /// </summary>
        public string Tip => _item.OriginalPath.Length > 0 && _item.OriginalPath != _item.Path
            ? _item.OriginalPath + "\nIn the backup as " + _item.Path
            : _item.Path;

        /// <summary>
        /// A row reads as ticked when picked itself or when it sits under a picked folder. Setting
        /// it goes through SetPicked, which applies the covering rules.
        /// </summary>
        public bool Ticked
        {
            get => _owner.IsPicked(Path) || _owner.CoveredBy(Path) is not null;
            set => _owner.SetPicked(this, value);
        }

        /// <summary>
        /// A row under a picked folder is locked, since unticking it there would change nothing.
        /// </summary>
        public bool CanTick => _owner.CoveredBy(Path) is null;

        public string TickTip
        {
            get
            {
                string? coveredBy = _owner.CoveredBy(Path);
                if (coveredBy is not null)
                {
                    return "Included: " + coveredBy + " is picked, and brings everything below it";
                }

                return IsFolder ? "Restore this folder and everything below it" : "Restore this file";
            }
        }

        /// <summary>
        /// Called by ShowPicks after any change to _picks. Path, Display and Detail never change,
        /// so they are not raised.
        /// </summary>
        public void Refresh()
        {
            Raise(nameof(Ticked));
            Raise(nameof(CanTick));
            Raise(nameof(TickTip));
        }
    }
}
