/*
 * Edits the commands a job runs around a restore. The constructor fills the fields from the job's
 * existing restore commands, or from a fresh default object when there are none. Saving checks the
 * input, swaps a new commands object onto the job and saves the job through the view model. If
 * that save fails, the previous commands are put back and the dialog stays open.
 */
using System.Globalization;
using System.Windows;

using MiriTo.App.ViewModels;
using MiriTo.Contracts;

namespace MiriTo.App.Dialogs;

// The commands a restore runs: before it, on the database it just recreated, and after it — for
// the common case of a restored development database whose settings must be retargeted away from
// the live one.
public partial class RestoreCommandsDialog : ModalWindow
{
    private readonly MainViewModel _model;
    private readonly JobDto _job;

    public RestoreCommandsDialog(MainViewModel model, JobDto job)
    {
        _model = model;
        _job = job;
        InitializeComponent();
        // When the job has no restore commands, the fields show the defaults of a new object, so
        // its commands are not changed until Save succeeds.
        var commands = job.RestoreCommands ?? new RestoreCommandsDto();
        EnabledToggle.IsChecked = commands.Enabled;
        Before.Text = commands.Before;
        AfterSql.Text = commands.AfterSql;
        // A timeout that is not positive shows as 300; for example, 0 becomes "300". The invariant
        // culture here matches the parse in OnSave.
        Timeout.Text = (commands.TimeoutSeconds > 0 ? commands.TimeoutSeconds : 300).ToString(CultureInfo.InvariantCulture);
        After.Text = commands.After;
        // Only SQL Server and Azure SQL get the GO-batch hint; every other engine gets the
        // semicolon hint.
        SqlHint.Text = (job.Connection.Engine switch
        {
            DbEngine.SqlServer or DbEngine.AzureSql => "GO lines split the script into batches, as in SSMS. For example:  ALTER USER app_user WITH LOGIN = app_user;",
            _ => "Several statements may be separated by semicolons. For example:  UPDATE settings SET env = 'test';",
        }) + "\nIt runs as the job's own login, in the database that was just restored.";
        StopIfBeforeFails.IsChecked = commands.StopIfBeforeFails;
    }

    private void OnCancel(object? sender, RoutedEventArgs e) => CloseWith(false);

    private async void OnSave(object? sender, RoutedEventArgs e)
    {
        try
        {
            var enabled = EnabledToggle.IsChecked == true;
            var before = Before.Text.Trim();
            var afterSql = AfterSql.Text.Trim();
            var after = After.Text.Trim();
            // Input such as "abc", "0" or "9000" is reported and the job is left untouched.
            if (!int.TryParse(Timeout.Text.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var timeout)
                || timeout is < 1 or > 7200)
            {
                Shell.ReportError(new InvalidOperationException("The timeout must be a whole number of seconds between 1 and 7200."));
                return;
            }
            // Disabled commands may be saved empty; enabled ones need at least one of the three
            // scripts.
            if (enabled && before.Length == 0 && afterSql.Length == 0 && after.Length == 0)
            {
                Shell.ReportError(new InvalidOperationException("Type something to run before the restore, SQL to run in it, something after — or turn this off."));
                return;
            }
            // Keeping the old value lets a failed save roll back, since the job object is changed
            // in place.
            var previous = _job.RestoreCommands;
            _job.RestoreCommands = new RestoreCommandsDto
            {
                Enabled = enabled,
                Before = before,
                AfterSql = afterSql,
                After = after,
                TimeoutSeconds = timeout,
                StopIfBeforeFails = StopIfBeforeFails.IsChecked == true,
            };
            try
            {
                await _model.SaveJobAsync(_job);
            }
            catch
            {
                _job.RestoreCommands = previous;
                throw;
            }
            CloseWith(true);
        }
        catch (Exception ex)
        {
            // A failed save is reported here after the rollback, and the dialog stays open so the
            // input can be retried.
            Shell.ReportError(ex);
        }
    }
}
