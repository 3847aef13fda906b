/*
 * Lists the MiriTo archives already on one of a job's listable destinations, groups them by
 * database and imports the ticked groups into the job's catalogue. A search calls "artifacts.find"
 * and "artifacts.list", and only then sets _resultsFrom to the destination it searched. Changing
 * destination or starting a new search clears _resultsFrom, so Refresh and OnImport never act on
 * results from a different destination. Every tick change runs Refresh, which enables Import and
 * predicts how many picks the destination's retention would delete. After a successful import,
 * _imported keeps Import disabled and becomes the dialog's result on close.
 */
using System.Windows;
using Contracts = MiriTo.Contracts;
using MiriTo.App.ViewModels;
using MiriTo.Contracts;
using MiriTo.Core.Diagnostics;
using MiriTo.Core.Security;
using MiriTo.Core.Util;
using MiriTo.Engine.Destinations;
using MiriTo.Engine.Retention;

namespace MiriTo.App.Dialogs;

/// <summary>
/// Takes over the databases of an old server by taking over its backups — you add the
/// destination the old server backed up to and MiriTo adopts the archives already sitting
/// there, so the next backup is a Differential or a Transaction log backup instead of a
/// second Full one.
/// </summary>
public partial class ImportArchivesDialog
{
    private readonly MainViewModel _model;
    private readonly JobDto _job;
    /// <summary>
    /// Set once an import call returns. Refresh then keeps Import disabled, and OnClose passes it
    /// to CloseWith.
    /// </summary>
    private bool _imported;
    /// <summary>
    /// The artifacts the job already knows, fetched with each search. It is only used to preview
    /// retention in Refresh.
    /// </summary>
    private List<ArtifactDto> _catalogue = new();
    private List<FoundArchiveDto> _found = new();
    /// <summary>
    /// The destination whose archives are on screen, or null when no current results exist.
    /// </summary>
    private DestinationDto? _resultsFrom;

    public ImportArchivesDialog(MainViewModel model, JobDto job)
    {
        _model = model;
        _job = job;
        InitializeComponent();

        // Only destinations whose kind can be listed are offered. Each item's Tag holds the DTO so
        // Selected can recover it, and the target is redacted before display.
        var sources = job.Destinations.Where(d => ListingSupport.CanEnumerate(d.Kind)).ToList();
        DestinationBox.ItemsSource = sources.Select(d => new System.Windows.Controls.ComboBoxItem
        {
            Content = $"{d.DisplayName} — {CredentialRedaction.Redact(d.Target)}",
            Tag = d
        }).ToList();
        if (sources.Count > 0)
        {
            // Selecting the first item raises OnDestinationChanged, which resets the results area.
            DestinationBox.SelectedIndex = 0;
        }
        else
        {
            // With nothing to search, both controls stay disabled. The message depends on whether
            // the job has no destinations at all or only ones that cannot be listed.
            DestinationBox.IsEnabled = false;
            SearchButton.IsEnabled = false;
            Status.Text = job.Destinations.Count == 0
                ? "Add the destination the old server backed up to — the same folder, share, FTP site, bucket or container — then search it here."
                : "None of this job's destinations can be searched. MiriTo can list local folders, network shares, FTP and SFTP, S3-compatible buckets and Azure Blob; for a cloud drive, download the archives to a folder and add that folder as a destination.";
        }
    }

    private DestinationDto? Selected =>
        (DestinationBox.SelectedItem as System.Windows.Controls.ComboBoxItem)?.Tag as DestinationDto;

    /// <summary>
    /// Any change of destination invalidates the shown results, so _resultsFrom is cleared and
    /// Import is disabled until a new search.
    /// </summary>
    private void OnDestinationChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        _resultsFrom = null;
        ResultsPanel.Visibility = Visibility.Collapsed;
        ImportButton.IsEnabled = false;
        Outcome.Visibility = Visibility.Collapsed;
        if (Status != null && Selected != null)
        {
            Status.Text = "";
        }
    }

    private async void OnSearch(object sender, RoutedEventArgs e)
    {
        var destination = Selected;
        if (destination == null)
        {
            return;
        }
        // Results stay invalid until both calls below succeed. A failure therefore leaves Import
        // disabled and no results shown.
        _resultsFrom = null;
        DestinationBox.IsEnabled = false;
        SearchButton.IsEnabled = false;
        ImportButton.IsEnabled = false;
        ResultsPanel.Visibility = Visibility.Collapsed;
        Outcome.Visibility = Visibility.Collapsed;
        Status.Foreground = Format.Muted;
        Status.Text = "Searching " + CredentialRedaction.Redact(destination.Target) + "…";

        try
        {
            // The two calls run one after the other. A null reply becomes an empty result, so
            // ShowResults and Refresh always get lists.
            var result = await _model.Client.CallAsync<FindArchivesResult>("artifacts.find",
                new FindArchivesRequest { JobId = _job.Id, DestinationId = destination.Id })
                         ?? new FindArchivesResult();
            _catalogue = await _model.Client.CallAsync<List<ArtifactDto>>(
                             "artifacts.list", new IdRequest { Id = _job.Id })
                         ?? new List<ArtifactDto>();
            _found = result.Archives;
            _resultsFrom = destination;
            ShowResults(destination, result.Unrecognised);
        }
        catch (Exception ex)
        {
            Status.Foreground = Format.Bad;
            Status.Text = "✗ " + ex.Message;
        }
        finally
        {
            // The selectors come back whether or not the search worked. The Import button is left
            // to Refresh.
            DestinationBox.IsEnabled = true;
            SearchButton.IsEnabled = true;
        }
    }

    private void ShowResults(DestinationDto destination, int unrecognised)
    {
        // The note is appended to either status message. With 1 unrecognised file it reads "1
        // other zip file is … was left alone", and with 3 it reads "3 other zip files are … were
        // left alone".
        var note = unrecognised switch
        {
            0 => "",
            _ => $" {unrecognised} other zip file{(unrecognised == 1 ? " is" : "s are")} not named the way MiriTo names archives and {(unrecognised == 1 ? "was" : "were")} left alone."
        };

        if (_found.Count == 0)
        {
            Status.Text = "No MiriTo archives were found on " + destination.DisplayName + "." + note;
            return;
        }

        // Grouping ignores case, so differently cased names share one row. Descending order on a
        // bool puts the job's own databases before the others.
        var groups = _found
            .GroupBy(a => a.DatabaseName, StringComparer.OrdinalIgnoreCase)
            .Select(g => new FoundGroup(g.Key, g.ToList()))
            // This job's databases first, then someone else's that happens to sit here too.
            .OrderByDescending(g => g.MatchesJob)
            .ThenBy(g => g.Name, StringComparer.OrdinalIgnoreCase)
            .ToList();

        // Counts archives the job does not yet catalogue, which are the only ones that can be
        // imported.
        var show = _found.Count(a => !a.AlreadyCatalogued);
        Status.Text = show == 0
            ? $"Found {_found.Count} archives; this job already knows every one of them." + note
            : $"Found {_found.Count} archives, {show} of them not yet known to this job." + note;
        Groups.ItemsSource = groups;
        ResultsPanel.Visibility = Visibility.Visible;
        // Groups are pre-ticked in FoundGroup, so Import and the retention warning must be
        // computed right away.
        Refresh();
    }

    private void OnGroupToggled(object sender, RoutedEventArgs e) => Refresh();

    /// <summary>
    /// Yields only the new archives of ticked groups, so catalogued archives are never sent again.
    /// Before any search it is empty.
    /// </summary>
    private IEnumerable<FoundArchiveDto> Chosen =>
        (Groups.ItemsSource as IEnumerable<FoundGroup> ?? Array.Empty<FoundGroup>())
        .Where(g => g.IsChecked)
        .SelectMany(g => g.New);

    private void Refresh()
    {
        var chosen = Chosen.ToList();
        ImportButton.IsEnabled = chosen.Count > 0 && !_imported;
        ImportButton.Content = chosen.Count > 0 ? $"Import {chosen.Count}" : "Import";
        RetentionWarning.Visibility = Visibility.Collapsed;

        // No warning is shown without picks or without results tied to a destination.
        if (chosen.Count == 0 || _resultsFrom is not { } destination)
        {
            return;
        }
        // Importing is only half the job: the destination's retention reaches back over
        // whatever is already there, and the next backup will prune anything it judges too
        // old — quietly, well after this dialog has closed.
        var artifacts = _catalogue
            .Where(a => a.DestinationId == destination.Id)
            .Concat(chosen.Select(a => new ArtifactDto
            {
                Id = "import:" + a.RemotePath,
                DestinationId = destination.Id,
                DatabaseName = a.DatabaseName,
                Kind = a.Kind,
                CreatedUtc = a.TakenUtc,
                RemotePath = a.RemotePath
            }))
            .ToList();
        // Plans with the job's retention for this destination, its AppendOnly flag and the current
        // UTC time. For example, if 5 archives are ticked and the plan drops 2 of them, the
        // warning says it "would delete 2 of these 5".
        var wouldExpire = RetentionPlanner.Plan(artifacts, _job.RetentionFor(destination), destination.AppendOnly, DateTime.UtcNow)
            .Count(d => !d.Keep && d.Artifact.Id.StartsWith("import:", StringComparison.Ordinal));
        if (wouldExpire == 0)
        {
            return;
        }
        RetentionText.Text = $"This job's retention on {destination.DisplayName} would delete {wouldExpire} of these {chosen.Count} "
            + "archives from the destination on its next backup — imported archives count towards it like any other. "
            + "To keep them, raise the job's retention first (Retention › Change… on the dashboard).";
        RetentionWarning.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Imports from _resultsFrom rather than the current selection, so the paths always belong to
    /// the destination that was searched.
    /// </summary>
    private async void OnImport(object sender, RoutedEventArgs e)
    {
        var destination = _resultsFrom;
        if (destination == null)
        {
            return;
        }
        var chosen = Chosen.ToList();
        if (chosen.Count == 0)
        {
            return;
        }
        ImportButton.IsEnabled = false;
        SearchButton.IsEnabled = false;
        DestinationBox.IsEnabled = false;
        Outcome.Visibility = Visibility.Visible;
        Outcome.Foreground = Format.Muted;
        Outcome.Text = $"Importing {chosen.Count} archives and checking the password…";

        try
        {
            // Only remote paths are sent. An empty password box sends null instead of an empty
            // string.
            var result = await _model.Client.CallAsync<ImportArchivesResult>("artifacts.import",
                new ImportArchivesRequest
                {
                    JobId = _job.Id,
                    DestinationId = destination.Id,
                    RemotePaths = chosen.Select(a => a.RemotePath).ToList(),
                    ArchivePassword = Password.Password.Length > 0 ? Password.Password : null
                }) ?? new ImportArchivesResult();

            // Marks the import as done, so Close reports true and Refresh will not re-enable
            // Import.
            _imported = true;
            var note = $"Added {result.Imported} archive{(result.Imported == 1 ? "" : "s")} to this job.";
            // PasswordWorks has three states. False is shown in the failure colour even though
            // archives were added, true adds where to find them, and null shows the message alone.
            Outcome.Foreground = result.PasswordWorks == false ? Format.Bad : Format.Ok;
            Outcome.Text = result.PasswordWorks switch
            {
                false => note + " ✗ " + result.PasswordMessage,
                true => $"✓ {note} {result.PasswordMessage} They now appear under Point-in-time recovery › Open.",
                null => "✓ " + note + " " + result.PasswordMessage
            };
            CloseButton.Content = "Close";
            // Reloads the main model so the newly imported archives show there.
            await _model.ReloadAsync();
        }
        catch (Exception ex)
        {
            Outcome.Foreground = Format.Bad;
            Outcome.Text = "✗ " + ex.Message;
            ImportButton.IsEnabled = true;
        }
        finally
        {
            DestinationBox.IsEnabled = true;
            SearchButton.IsEnabled = true;
        }
    }

    /// <summary>
    /// Reports whether anything was imported as the dialog result.
    /// </summary>
    private void OnClose(object sender, RoutedEventArgs e) => CloseWith(_imported);

    /// <summary>What one row of a search looks like on screen.</summary>
    private sealed class FoundGroup
    {
        /// <summary>
        /// Builds one row per database. The archives come from a GroupBy and are never empty, so
        /// Min and Max always have a value. A row is pre-ticked only when it is one of the job's
        /// databases and has something new.
        /// </summary>
        public FoundGroup(string name, List<FoundArchiveDto> archives)
        {
            Name = name;
            New = archives.Where(a => !a.AlreadyCatalogued).ToList();
            MatchesJob = archives.Any(a => a.MatchesJob);
            IsChecked = MatchesJob && New.Count > 0;

            var taken = archives.Min(a => a.TakenUtc).ToLocalTime();
            var latest = archives.Max(a => a.TakenUtc).ToLocalTime();
            Title = $"{name} — {archives.Count} archive{(archives.Count == 1 ? "" : "s")}";
            var parts = new List<string>
            {
                taken.Date == latest.Date ? $"{taken:d MMM yyyy}" : $"{taken:d MMM yyyy} → {latest:d MMM yyyy}",
                ByteSize.Format(archives.Sum(a => a.SizeBytes))
            };
            var alreadyKnown = archives.Count - New.Count;
            if (alreadyKnown > 0)
            {
                // "all already known" replaces the count when nothing in the group is new.
                parts.Add(New.Count == 0 ? "all already known" : $"{alreadyKnown} already known");
            }
            if (!MatchesJob)
            {
                parts.Add("not one of this job's databases");
            }
            Detail = string.Join(" · ", parts);
        }

        public string Name { get; }
        public List<FoundArchiveDto> New { get; }
        public bool MatchesJob { get; }
        public bool CanImport => New.Count > 0;
        /// <summary>Bound to the checkbox's IsChecked two-way; plain property so WPF writes back.</summary>
        public bool IsChecked { get; set; }
        public string Title { get; }
        public string Detail { get; }
    }
}
