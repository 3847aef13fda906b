/*
 * Code-behind for a dashboard control whose buttons act on MainViewModel.SelectedJob, mostly by
 * passing that job and the model to DialogHost. Handlers read the model through DataContext and
 * the owner window through Window.GetWindow. They return early when no job is selected, or when
 * the clicked element's Tag holds no DTO of the expected type. A rename and a destination removal
 * change the job object in place first and then go through SaveOrRollBackAsync, which undoes the
 * change if saving throws. Destination tests call the backup service's "dest.test" directly and
 * show its probe steps in a message box.
 */
using System;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using MiriTo.App.Dialogs;
using MiriTo.App.ViewModels;
using MiriTo.Contracts;

namespace MiriTo.App.Views
{
    /// <summary>The job dashboard: header, cards and the live run console.</summary>
    public partial class JobDashboardView : UserControl
    {
        public JobDashboardView()
        {
            InitializeComponent();
            // The spinner and the column count start once the control is loaded; later width
            // changes only recompute the columns.
            Loaded += (_, _) => { StartSpinner(); ApplyCardColumns(); };
            SizeChanged += (_, _) => ApplyCardColumns();
        }

        void ApplyCardColumns()
        {
            // Does nothing when the named grid is absent.
            if (CardGrid == null) return;
            double w = ActualWidth;
            // Thresholds are inclusive and checked from widest down: width 2100 gives 4 columns,
            // 1600 gives 3, 820 gives 2 and 819 gives 1.
            CardGrid.Columns = w >= 2100 ? 4 : w >= 1560 ? 3 : w >= 820 ? 2 : 1;
        }

        /// <summary>
        /// Every handler assumes DataContext is a MainViewModel; any other non-null value makes
        /// this cast throw.
        /// </summary>
        MainViewModel Model => (MainViewModel)DataContext;
        /// <summary>
        /// Null when the control is not hosted in a window, and in that case dialogs get a null
        /// owner.
        /// </summary>
        Window Host => Window.GetWindow(this);

        void StartSpinner()
        {
            // One full turn every 0.8 seconds, repeated without end.
            var anim = new DoubleAnimation(0, 360, TimeSpan.FromSeconds(0.8)) { RepeatBehavior = RepeatBehavior.Forever };
            SpinnerRotation.BeginAnimation(RotateTransform.AngleProperty, anim);
        }

        async void OnRename(object sender, RoutedEventArgs e)
        {
            JobDto job = Model.SelectedJob; if (job == null) return;
            string name = TextPromptDialog.Ask(Host, "Rename backup job", "Job name", job.Name);
            // A cancelled or blank prompt, or an unchanged name, ends here. The comparison uses
            // the untrimmed input, so " Nightly " differs from "Nightly" and still gets saved.
            if (string.IsNullOrWhiteSpace(name) || name == job.Name) return;
            // The old name is captured so the rollback closure can restore it if the save fails.
            string previous = job.Name;
            job.Name = name.Trim();
            await SaveOrRollBackAsync(job, () => job.Name = previous);
        }

        /// <summary>
        /// Exceptions from the save are caught here and never reach the async void callers. The
        /// rollback runs before RefreshJobProjections so the projections are rebuilt from the
        /// restored job, and only then is the error reported.
        /// </summary>
        async Task SaveOrRollBackAsync(JobDto job, Action rollBack)
        {
            try { await Model.SaveJobAsync(job); }
            catch (Exception ex) { rollBack(); Model.RefreshJobProjections(); Shell.ReportError(ex); }
        }

        void OnChangeSource(object sender, RoutedEventArgs e)
        {
            JobDto job = Model.SelectedJob; if (job == null) return;
            // File jobs edit their file set; every other job opens the connection dialog instead.
            if (job.IsFileJob) DialogHost.ShowFileSet(Host, Model, job);
            else DialogHost.ShowConnect(Host, Model, job);
        }

        void OnSelectDatabases(object sender, RoutedEventArgs e) { if (Model.SelectedJob != null) DialogHost.ShowDatabases(Host, Model, Model.SelectedJob); }
        void OnAddDestination(object sender, RoutedEventArgs e) { if (Model.SelectedJob != null) DialogHost.ShowAddDestination(Host, Model, Model.SelectedJob); }

        /// <summary>
        /// Tests one destination through the backup service and shows the outcome of each probe step.
        /// </summary>
        async void OnTestDestination(object sender, RoutedEventArgs e)
        {
            if (!(sender is Button button) || !(button.Tag is DestinationDto destination)) return;
            // The button's content is kept so the finally block can restore it after success,
            // failure or an early return.
            object original = button.Content;
            button.IsEnabled = false;
            button.Content = "Testing…";
            try
            {
                // The service gets a separate copy, so setting TrustNewIdentity below leaves the
                // destination held by the button untouched.
                var probe = new DestinationDto
                {
                    Id = destination.Id, Kind = destination.Kind, Target = destination.Target,
                    Secondary = destination.Secondary, Region = destination.Region,
                    Immutability = destination.Immutability, ImmutableDays = destination.ImmutableDays,
                    AppendOnly = destination.AppendOnly
                };
                DestinationTestResultDto result = await Model.Client.CallAsync<DestinationTestResultDto>("dest.test", probe);
                // When the service reports a changed identity and the user accepts it, the test is
                // repeated with TrustNewIdentity set. If the user declines, the first result is
                // reported.
                if (result != null && result.IdentityChanged && DialogHost.ConfirmTrustNewIdentity(Window.GetWindow(this), result.Message))
                {
                    probe.TrustNewIdentity = true;
                    result = await Model.Client.CallAsync<DestinationTestResultDto>("dest.test", probe);
                }
                // A null result from either call is treated as no answer from the service; the
                // finally block still re-enables the button.
                if (result == null)
                {
                    MessageBox.Show("The backup service did not answer. Is it running?", "Test destination",
                        MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                var report = new StringBuilder();
                // The target is passed through CredentialRedaction.Redact before it appears in the
                // header line.
                report.AppendLine(destination.DisplayName + " — " + MiriTo.Core.Security.CredentialRedaction.Redact(destination.Target)).AppendLine();
                // One line per probe step, for example "✗ Upload: access denied" for a failed
                // step.
                foreach (ProbeStepDto step in result.Steps)
                    report.AppendLine((step.Ok ? "✓ " : "✗ ") + step.Name + ": " + step.Detail);
                // Identity, Warning and Remedy are each added after a blank line only when
                // non-empty; Length is read directly, so these are expected to be non-null.
                if (result.Identity.Length > 0)
                    report.AppendLine().AppendLine("Backups upload as " + result.Identity + ".");
                if (result.Warning.Length > 0) report.AppendLine().AppendLine(result.Warning);
                if (result.Remedy.Length > 0) report.AppendLine().AppendLine(result.Remedy);
                // TrimEnd drops the trailing newlines left by the last AppendLine. The title and
                // icon both follow Success.
                MessageBox.Show(report.ToString().TrimEnd(),
                    result.Success ? "This destination works" : "This destination is not working",
                    MessageBoxButton.OK, result.Success ? MessageBoxImage.Information : MessageBoxImage.Warning);
            }
            catch (Exception ex) { Shell.ReportError(ex); }
            finally { button.Content = original; button.IsEnabled = true; }
        }

        /// <summary>
        /// Removes a destination from the selected job after confirmation; archives already stored there stay.
        /// </summary>
        async void OnRemoveDestination(object sender, RoutedEventArgs e)
        {
            if (Model.SelectedJob == null || !(sender is Button button) || !(button.Tag is DestinationDto destination)) return;
            MessageBoxResult confirm = MessageBox.Show(
                "Remove the destination \"" + destination.DisplayName + " — " + MiriTo.Core.Security.CredentialRedaction.Redact(destination.Target) + "\" from this job?\n\n"
                + "Archives already stored there are left in place, but MiriTo will stop uploading "
                + "to it and will no longer count its copies towards retention.",
                "Remove destination", MessageBoxButton.OKCancel, MessageBoxImage.Warning);
            // Anything but OK, including closing the box, cancels the removal.
            if (confirm != MessageBoxResult.OK) return;

            // The index is kept so a failed save can put the destination back in its old position.
            JobDto job = Model.SelectedJob; int index = job.Destinations.IndexOf(destination);
            // A destination no longer in the list leaves the job unchanged and nothing is saved.
            if (index < 0) return;
            job.Destinations.RemoveAt(index);
            // Math.Min clamps the position if the list shrank meanwhile: index 3 with two items
            // left reinserts at 2, the end.
            await SaveOrRollBackAsync(job, () => job.Destinations.Insert(Math.Min(index, job.Destinations.Count), destination));
        }

        /// <summary>
        /// Like the other one-line handlers, each of these opens its dialog only when a job is
        /// selected.
        /// </summary>
        void OnSchedule(object sender, RoutedEventArgs e) { if (Model.SelectedJob != null) DialogHost.ShowSchedule(Host, Model, Model.SelectedJob); }
        void OnEmail(object sender, RoutedEventArgs e) { if (Model.SelectedJob != null) DialogHost.ShowEmail(Host, Model, Model.SelectedJob); }
        void OnWebhook(object sender, RoutedEventArgs e) { if (Model.SelectedJob != null) DialogHost.ShowWebhook(Host, Model, Model.SelectedJob); }
        void OnCommands(object sender, RoutedEventArgs e) { if (Model.SelectedJob != null) DialogHost.ShowCommands(Host, Model, Model.SelectedJob); }
        /// <summary>Opens the folder layout editor for the destination carried by the clicked button.</summary>
        void OnFolderLayout(object sender, RoutedEventArgs e)
        { if (Model.SelectedJob != null && sender is Button button && button.Tag is DestinationDto destination) DialogHost.ShowFolderLayout(Host, Model, Model.SelectedJob, destination); }
        void OnRestoreCommands(object sender, RoutedEventArgs e) { if (Model.SelectedJob != null) DialogHost.ShowRestoreCommands(Host, Model, Model.SelectedJob); }
        void OnFindBackups(object sender, RoutedEventArgs e) { if (Model.SelectedJob != null) DialogHost.ShowImportArchives(Host, Model, Model.SelectedJob); }

        /// <summary>For a mirror this opens the file-set editor; otherwise the retention editor.</summary>
        void OnRetention(object sender, RoutedEventArgs e)
        {
            JobDto job = Model.SelectedJob;
            // A file job whose Files is non-null and marked as a mirror has no retention editor
            // here; it opens the file-set editor.
            if (job != null && job.IsFileJob && job.Files is { IsMirror: true }) { DialogHost.ShowFileSet(Host, Model, job); return; }
            if (Model.SelectedJob != null) DialogHost.ShowRetention(Host, Model, Model.SelectedJob);
        }

        void OnDrillSettings(object sender, RoutedEventArgs e) { if (Model.SelectedJob != null) DialogHost.ShowDrill(Host, Model, Model.SelectedJob); }
        /// <summary>
        /// A null run opens the restore assistant without a preselected restore point.
        /// </summary>
        void OnTimeline(object sender, RoutedEventArgs e) { if (Model.SelectedJob != null) DialogHost.ShowRestore(Host, Model, Model.SelectedJob, null); }
        void OnRecoverTable(object sender, RoutedEventArgs e) { if (Model.SelectedJob != null) DialogHost.ShowTableRestore(Host, Model, Model.SelectedJob); }

        /// <summary>The run panel's Details button.</summary>
        void OnRunDetails(object sender, RoutedEventArgs e) { DialogHost.ShowRunDetails(Host, Model); }

        /// <summary>Opens the details of the run carried by the clicked element.</summary>
        void OnOpenRunLog(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // Any element whose Tag holds a RunDto can open its run.
            if (!(sender is FrameworkElement element) || !(element.Tag is RunDto run)) return;
            // Unlike the run panel's Details button, this passes the specific run shown in the
            // clicked row.
            DialogHost.ShowRunDetails(Host, Model, run);
        }

        /// <summary>Opens the restore assistant for the selected job at the row's restore point.</summary>
        void OnRestoreRun(object sender, RoutedEventArgs e)
        {
            if (Model.SelectedJob == null || !(sender is Button button) || !(button.Tag is RunDto run)) return;   // the row's Restore button carries its restore point
            // Unlike the timeline button, this passes the row's run, so the assistant starts at
            // that restore point.
            DialogHost.ShowRestore(Host, Model, Model.SelectedJob, run);
        }
    }
}
