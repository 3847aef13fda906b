using System.IO;
using System.Windows;

using MiriTo.App.ViewModels;
using MiriTo.Contracts;
using MiriTo.Engine.Files;

namespace MiriTo.App.Dialogs;

/// <summary>
/// Opens the panes. Each one is a modal window bound to a job draft.
/// </summary>
public static class DialogHost
{
    public static void ShowConnect(Window owner, MainViewModel model, JobDto job) => Show(new ConnectDialog(model, job), owner);

    public static void ShowDatabases(Window owner, MainViewModel model, JobDto job) => Show(new SelectDatabasesDialog(model, job), owner);

    public static void ShowAddDestination(Window owner, MainViewModel model, JobDto job) => Show(new AddDestinationDialog(model, job), owner);

    public static void ShowSchedule(Window owner, MainViewModel model, JobDto job) => Show(new ScheduleDialog(model, job), owner);

    public static void ShowEmail(Window owner, MainViewModel model, JobDto job) => Show(new EmailDialog(model, job), owner);

    public static void ShowWebhook(Window owner, MainViewModel model, JobDto job) => Show(new WebhookDialog(model, job), owner);

    public static void ShowCommands(Window owner, MainViewModel model, JobDto job) => Show(new CommandsDialog(model, job), owner);

    public static void ShowRestoreCommands(Window owner, MainViewModel model, JobDto job) => Show(new RestoreCommandsDialog(model, job), owner);

    public static void ShowImportArchives(Window owner, MainViewModel model, JobDto job) => Show(new ImportArchivesDialog(model, job), owner);

    public static void ShowFolderLayout(Window owner, MainViewModel model, JobDto job, DestinationDto destination)
        => Show(new FolderLayoutDialog(model, job, destination), owner);

    public static void ShowRetention(Window owner, MainViewModel model, JobDto job) => Show(new RetentionDialog(model, job), owner);

    public static void ShowDrill(Window owner, MainViewModel model, JobDto job) => Show(new DrillDialog(model, job), owner);

    /// <summary>
    /// A file job's run of Restore: the archives, or - when a mirror
    /// destination is on - the folder to open, which holds the files
    /// whole and needs no extraction at all.
    /// </summary>
    public static void ShowRestore(Window owner, MainViewModel model, JobDto job, RunDto? sourceRun)
    {
        // Mirror is checked before the plain file case because a mirrored file job is also a file
        // job and would otherwise get the archive dialog.
        if (job.IsFileJob && job.Files.IsMirror)
        {
            // Discarded task: ShowMirrorAsync catches and reports its own exceptions, so nothing
            // is lost by not awaiting it.
            _ = ShowMirrorAsync(owner, model, job, sourceRun);
            return;
        }

        if (job.IsFileJob)
        {
            Show(new FileRestoreDialog(model, job, sourceRun), owner);
            return;
        }

        Show(new RestoreDialog(model, job, sourceRun), owner);
    }

    private static async Task ShowMirrorAsync(Window owner, MainViewModel model, JobDto job, RunDto? sourceRun)
    {
        try
        {
            // The catalogued zip archives are fetched first because both the run check and every
            // later prompt depend on their count.
            var restorable = await FileRestoreDialog.RestorableAsync(model, job, job.Files.Name);

            // A Restore opened from a run in History is an archive restore:
            // that is the point of that button, and it works whatever the
            // job does now, because it reads the zip named in the run.
            if (sourceRun is not null && restorable.Any(a => a.RunId == sourceRun.Id))
            {
                Show(new FileRestoreDialog(model, job, sourceRun), owner);
                return;
            }

            // Only the first enabled destination that FileMirror supports gives the folder; null
            // when none is on, which OpenMirrorFolder reports.
            var mirror = job.Destinations
                .Where(d => d.Enabled && FileMirror.Supports(d.Kind))
                .Select(d => FileMirror.RootFor(d.Target, job.Files))
                .FirstOrDefault();

            // When the mirror is held, the folder tells the truth about what
            // is safe right now: the files on it were left exactly as they
            // were, so opening it to look first is what this button is for.
            var held = (await model.Client.CallAsync<List<RunDto>>(
                    "history.list", new HistoryQuery { JobId = job.Id, Limit = 20 })
                ?? []).Where(r => r.IsBackupRun)
                .OrderByDescending(r => r.FinishedUtc)
                .FirstOrDefault();
            // Only the newest backup run (drills and restores are dropped) is checked, and only among the
            // last 20 returned, so an older hold is not raised here.
            var finding = held?.Findings.FirstOrDefault(f => f.Level == FindingLevel.Critical);
            if (finding is not null)
            {
                // Default button is No, so pressing Enter opens the folder to look rather than
                // accepting the change.
                var hold = MessageBox.Show(owner,
                    "The last run was held: " + finding.Headline + ".\n\n" +
                    "Nothing on the mirror was overwritten or removed, so the copies from before the change are still there. " +
                    "If the change was intended, choose Yes and the next run brings the mirror into line (replaced and removed files go to the recycle folder, if it is on).\n\n" +
                    "Choose No to open the mirror folder and look first." +
                    (restorable.Count > 0 ? "\n\nThe zip archives this job made before it became a mirror can still be restored: use Restore on one of those runs in History." : ""),
                    "Mirror held", MessageBoxButton.YesNoCancel, MessageBoxImage.Warning, MessageBoxResult.No);

                if (hold == MessageBoxResult.Cancel)
                {
                    return;
                }

                if (hold == MessageBoxResult.Yes)
                {
                    // The count released tells a real acceptance apart from a hold that had
                    // already cleared since the history was read.
                    var released = await model.Client.CallAsync<int>("artifacts.release",
                        new ReleaseHoldsRequest { JobId = job.Id, DatabaseName = job.Files.Name });
                    MessageBox.Show(owner, released > 0
                            ? "Accepted. The next run mirrors the change."
                            : "The mirror is no longer held, so there was nothing to accept.",
                        "Mirror", MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }

                OpenMirrorFolder(owner, mirror);
                return;
            }

            // The folder path is added only when there is one, so the text still reads right with
            // no mirror destination.
            var hint = "This job keeps a mirror: its files are on the destination as ordinary files, " +
                "so there is nothing to extract. Copy back what you need from the mirror folder, " +
                "or from its _mirito-recycle folder for a version the mirror has since replaced or removed.\n\n" +
                (mirror is null ? "" : mirror + "\n\n");

            if (restorable.Count > 0)
            {
                // Default is Yes, keeping the mirror folder as the usual answer and the older zip
                // archives as the choice to make.
                var toZip = MessageBox.Show(owner,
                    hint + $"Before it became a mirror this job made zip archives ({restorable.Count} catalogued), and they can " +
                    "still be restored.\n\nChoose Yes to open the mirror folder, or No to restore from an earlier zip archive.",
                    "Restore files", MessageBoxButton.YesNoCancel, MessageBoxImage.Information, MessageBoxResult.Yes);

                if (toZip == MessageBoxResult.Cancel)
                {
                    return;
                }

                if (toZip == MessageBoxResult.No)
                {
                    Show(new FileRestoreDialog(model, job, sourceRun), owner);
                    return;
                }
            }
            else if (MessageBox.Show(owner, hint + "Open the mirror folder?", "Restore files",
                    MessageBoxButton.OKCancel, MessageBoxImage.Information) != MessageBoxResult.OK)
            {
                return;
            }

            OpenMirrorFolder(owner, mirror);
        }
        catch (Exception ex)
        {
            // Errors from the history or release calls end here, since the task is not awaited by
            // ShowRestore.
            Shell.ReportError(ex);
        }
    }

    /// <summary>
    /// Opens the mirror folder in Windows Explorer. This console runs as the
    /// operator's own account, which cannot always see the same places as
    /// the service - a share the agent mounts, or a folder that names the
    /// remote machine rather than a drive. So say so.
    /// </summary>
    private static void OpenMirrorFolder(Window owner, string? folder)
    {
        if (folder is null)
        {
            MessageBox.Show(owner, "This job has no mirror destination switched on, so there is no folder to open.",
                "Restore files", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // A path containing a quote is refused outright along with one this account cannot see, so
        // the same explanation is shown for both.
        if (folder.Contains('"') || !Directory.Exists(folder))
        {
            MessageBox.Show(owner, folder + "\n\nThis folder cannot be reached from this console. The backup service writes the mirror as SYSTEM, or as the share account, which can reach places this Windows account cannot. Open it from an account or machine that can see it.",
                "Restore files", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // Explorer is started by full path from the Windows folder, not by name, so another
        // explorer.exe found on the search path is not run.
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "explorer.exe"))
        {
            // Without the shell, ArgumentList passes the folder as one argument, quoted as needed,
            // so spaces in the path stay inside it.
            UseShellExecute = false,
            ArgumentList = { folder }
        });
    }

    public static void ShowFileSet(Window owner, MainViewModel model, JobDto job) => Show(new FileSetDialog(model, job), owner);

    public static void ShowTableRestore(Window owner, MainViewModel model, JobDto job) => Show(new TableRestoreDialog(model, job), owner);

    public static void ShowFleet(Window owner, MainViewModel model) => Show(new FleetDialog(model), owner);

    public static void ShowRunDetails(Window owner, MainViewModel model) => Show(new RunDetailsDialog(model), owner);

    /// <summary>
    /// The description of one run, by id, for a run with no job MiriTo
    /// controls (one the SQL Server Agent step of a job MiriTo backs up
    /// ran).
    /// </summary>
    public static void ShowRunDetails(Window owner, MainViewModel model, RunDto run) => Show(new RunDetailsDialog(model, run), owner);

    /// <summary>
    /// Asks before a viewnodes sighting changes the identity already held
    /// for the same host: a second thumbprint on a name is the one thing the
    /// device never does by itself.
    /// </summary>
    public static bool ConfirmTrustNewIdentity(Window? owner, string problem)
    {
        var text = problem + "\n\nTrust the server as it is now? Choose Yes only if you know why its identity changed. MiriTo will test again and, if that works, expect the new identity from then on.";
        // With no owner window the message box is shown unowned, as this may be asked before any
        // window exists.
        var choice = owner is null
            ? MessageBox.Show(text, "Server identity changed", MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No)
            : MessageBox.Show(owner, text, "Server identity changed", MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No);
        // Only an explicit Yes trusts the new identity; No is the default and closing the box
        // counts as no.
        return choice == MessageBoxResult.Yes;
    }

    private static void Show(ModalWindow dialog, Window owner)
    {
        // Setting Owner keeps the modal dialog above and centred on the calling window.
        dialog.Owner = owner;

        try
        {
            dialog.ShowDialog();
        }
        catch (Exception ex)
        {
            // Any exception escaping a pane is reported instead of reaching the caller, so one
            // failing dialog does not take down the console.
            Shell.ReportError(ex);
        }
    }
}
