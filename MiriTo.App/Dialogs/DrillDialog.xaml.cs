/*
 * Edits a job's backup verification and restore-drill settings in a modal dialog. The constructor
 * copies the job's values into the controls, then hides or locks parts depending on the engine,
 * whether it is a file job, and whether the model reports Datacenter. Save and Run Now both go
 * through CollectAndSaveAsync. That method writes the controls back onto the shared job object,
 * passes it to the view model to save, and restores the old values if the save throws. Run Now
 * asks for confirmation, saves, and only then starts the view model's drill command.
 */
using System.Windows;
using System.Windows.Controls;
using MiriTo.App.ViewModels;
using MiriTo.Contracts;
using MiriTo.Core.Licensing;

namespace MiriTo.App.Dialogs;

public partial class DrillDialog : ModalWindow
{
    private readonly MainViewModel _model;
    private readonly JobDto _job;
    /// <summary>
    /// Trimmed copy of the drill target as loaded. NeedsPassword compares the typed target against
    /// it, so reopening a job with an unchanged target does not ask for the password again.
    /// </summary>
    private readonly string _savedTarget = "";

    public DrillDialog(MainViewModel model, JobDto job)
    {
        _model = model;
        _job = job;
        InitializeComponent();

        VerifyAfterBackup.IsChecked = job.VerifyAfterBackup;
        BackupServerObjects.IsChecked = job.BackupServerObjects;
        // Only SQL Server captures logins, jobs and links; showing the tick for
        // a MySQL job would promise a backup the engine never makes.
        bool server = job.Connection.Engine is DbEngine.SqlServer or DbEngine.AzureSql;
        ServerObjectsRow.Visibility = server ? Visibility.Visible : Visibility.Collapsed;
        ServerObjectsDivider.Visibility = server ? Visibility.Visible : Visibility.Collapsed;
        DrillEnabled.IsChecked = job.Drill.Enabled;
        EveryDays.Text = job.Drill.EveryDays.ToString();
        _savedTarget = job.Drill.TargetServer?.Trim() ?? "";
        TargetServer.Text = job.Drill.TargetServer;
        DrillPasswordLabel.Text = string.IsNullOrWhiteSpace(job.Connection.User)
            ? "Job password"
            : "Password for " + job.Connection.User;
        ScratchName.Text = job.Drill.ScratchNameTemplate;
        ValidationQuery.Text = job.Drill.ValidationQuery;

        if (job.IsFileJob)
        {
            IntroText.Text = "A backup that has never been restored is a hypothesis. " +
                             "The drill restores a sample of the newest backup into a " +
                             "scratch folder, checks every file against its SHA-256, " +
                             "then deletes it.";
            VerifyText.Text = "Re-reads the archive after every backup and checks each " +
                              "file in it against the SHA-256 recorded when it was " +
                              "read, so a damaged copy is found the night it is written.";
            TargetServerPanel.Visibility = Visibility.Collapsed;
            DatabaseDrillPanel.Visibility = Visibility.Collapsed;
            FileDrillNote.Visibility = Visibility.Visible;
        }

        // Locked only when the model is not Datacenter and the drill is off. A drill already
        // enabled stays editable, and Run Now stays usable as long as a drill has run before.
        bool locked = !model.IsDatacenter && !job.Drill.Enabled;
        bool lockedAndNeverRun = locked && job.Drill.LastRunUtc == null;
        DrillEnabled.IsEnabled = !locked;
        RunNowButton.IsEnabled = !lockedAndNeverRun;
        // The text is always filled in, but it is visible only when locked.
        DrillLocked.Text = FeatureGate.Explain("Automated restore drills", false);
        DrillLocked.Visibility = locked ? Visibility.Visible : Visibility.Collapsed;

        // The last result and its message show only after a first run. The colour follows the
        // result, and any value other than Passed or Failed is muted.
        LastResult.Text = job.Drill.LastRunUtc is null
            ? "Never run."
            : $"{job.Drill.LastResult} — {Format.When(job.Drill.LastRunUtc)}\n{job.Drill.LastMessage}";
        LastResult.Foreground = job.Drill.LastResult switch
        {
            VerificationResult.Passed => Format.Ok,
            VerificationResult.Failed => Format.Bad,
            _ => Format.Muted,
        };
    }

    /// <summary>
    /// True only when all four conditions hold: the connection has a stored password, the target is
    /// non-empty, and the target differs, ignoring case, from both the saved target and the job's
    /// own server. For example, with server "SQL01", typing "sql01" gives false and typing "SQL02"
    /// gives true.
    /// </summary>
    private bool NeedsPassword()
    {
        string target = TargetServer.Text.Trim();
        return _job.Connection.HasStoredPassword
               && target.Length > 0
               && !string.Equals(target, _savedTarget, StringComparison.OrdinalIgnoreCase)
               && !string.Equals(target, _job.Connection.Server.Trim(), StringComparison.OrdinalIgnoreCase);
    }

    private void OnTargetServerChanged(object sender, TextChangedEventArgs e)
    {
        if (DrillPasswordPanel == null)
        {
            // The early return happens while the tree is still building, because the panel is
            // still null then.
            return;       // fires while the tree is building
        }
        DrillPasswordPanel.Visibility = NeedsPassword() ? Visibility.Visible : Visibility.Collapsed;
    }

    private async Task CollectAndSaveAsync()
    {
        // These are snapshots of the previous values, so a failed save can put the job object back
        // as it was.
        bool previousVerify = _job.VerifyAfterBackup;
        bool previousServerObjects = _job.BackupServerObjects;
        DrillDto previousDrill = _job.Drill;

        _job.VerifyAfterBackup = VerifyAfterBackup.IsChecked == true;
        _job.BackupServerObjects = BackupServerObjects.IsChecked == true;
        _job.Drill = new DrillDto
        {
            Enabled = DrillEnabled.IsChecked == true,
            EveryDays = int.TryParse(EveryDays.Text, out int d) ? Math.Clamp(d, 1, 365) : 7,
            TargetServer = TargetServer.Text.Trim(),
            ScratchNameTemplate = string.IsNullOrWhiteSpace(ScratchName.Text) ? "{db}_mirito_drill" : ScratchName.Text.Trim(),
            ValidationQuery = ValidationQuery.Text.Trim(),
            LastRunUtc = previousDrill.LastRunUtc,
            LastResult = previousDrill.LastResult,
            LastMessage = previousDrill.LastMessage,
        };

        // A password is sent only when one is needed and something was typed; otherwise it is
        // null.
        _job.Connection.Password = NeedsPassword() && DrillPassword.Password.Length > 0
            ? DrillPassword.Password
            : null;

        try
        {
            await _model.SaveJobAsync(_job);
        }
        catch
        {
            _job.VerifyAfterBackup = previousVerify;
            _job.BackupServerObjects = previousServerObjects;
            _job.Drill = previousDrill;
            // The password is cleared on failure as well, before rethrowing to the handler that
            // reports the error.
            _job.Connection.Password = null;
            throw;
        }

        // The password is cleared after a successful save too, so it is never left on the job
        // object between saves.
        _job.Connection.Password = null;
    }

    private async void OnRunNow(object sender, RoutedEventArgs e)
    {
        string what = _job.IsFileJob
            ? $"Run a restore drill now?\n\n" +
              $"MiriTo will restore a sample of up to 2 GB of the newest backup of " +
              $"\"{_job.Files.Name}\" into a scratch folder, check every file against " +
              $"its SHA-256, then delete the folder. The original files are not touched."
            : $"Run a restore drill now?\n\n" +
              $"MiriTo will restore the newest backup of \"{_job.Databases.FirstOrDefault() ?? "(no database)"}\" " +
              $"into a scratch database named \"{ScratchName.Text.Replace("{db}", _job.Databases.FirstOrDefault() ?? "db")}\" " +
              $"on {(TargetServer.Text.Trim().Length > 0 ? TargetServer.Text.Trim() : _job.Connection.Server)}, " +
              $"check it comes online, then drop it. Production databases are not touched.";
        var answer = MessageBox.Show(what, "Restore drill",
                                     MessageBoxButton.OKCancel, MessageBoxImage.Question);
        if (answer != MessageBoxResult.OK)
        {
            return;
        }

        try
        {
            // Save first, so the server drills the job as it is now on screen.
            await CollectAndSaveAsync();
            _model.RunDrillCommand.Execute(null);
            // The dialog closes only when the save succeeded; on an error it stays open after
            // reporting.
            CloseWith(true);
        }
        catch (Exception ex)
        {
            Shell.ReportError(ex);
        }
    }

    private void OnCancel(object sender, RoutedEventArgs e)
    {
        CloseWith(false);
    }

    private async void OnSave(object sender, RoutedEventArgs e)
    {
        try
        {
            await CollectAndSaveAsync();
            CloseWith(true);
        }
        catch (Exception ex)
        {
            Shell.ReportError(ex);
        }
    }
}
