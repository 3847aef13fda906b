/*
 * Edits a job's command settings. The constructor fills the controls from the job's current
 * commands. Save checks the input, puts a new CommandsDto on the job, saves the job through the
 * view model and closes only if that succeeds. Any error goes to Shell.ReportError and the dialog
 * stays open.
 */
using System;
using System.Globalization;
using MiriTo.App.ViewModels;
using MiriTo.Contracts;

namespace MiriTo.App.Dialogs;

// Lets the backup run a command first and, where needed, another one afterwards. If the save
// fails, the job's previous commands stay as they were.
public partial class CommandsDialog : ModalWindow
{
    private readonly MainViewModel _model;
    private readonly JobDto _job;

    public CommandsDialog(MainViewModel model, JobDto job)
    {
        _model = model;
        _job = job;
        InitializeComponent();
        EnabledToggle.IsChecked = job.Commands.Enabled;
        Before.Text = job.Commands.Before;
        After.Text = job.Commands.After;
        StopIfBeforeFails.IsChecked = job.Commands.StopIfBeforeFails;
        // A timeout of zero or less shows as the default, so 0 appears as "300".
        Timeout.Text = (job.Commands.TimeoutSeconds > 0 ? job.Commands.TimeoutSeconds : 300)
            .ToString(CultureInfo.InvariantCulture);
    }

    private void OnCancel(object sender, System.Windows.RoutedEventArgs e) => CloseWith(false);

    private async void OnSave(object sender, System.Windows.RoutedEventArgs e)
    {
        try
        {
            var on = EnabledToggle.IsChecked == true;
            var before = Before.Text.Trim();
            var after = After.Text.Trim();
            // Parsing uses the invariant culture, so "90" is accepted while "0" or "7201" is
            // rejected.
            if (!int.TryParse(Timeout.Text.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var seconds) || seconds is < 1 or > 7200)
            {
                Shell.ReportError(new InvalidOperationException("The timeout must be a whole number of seconds between 1 and 7200."));
                return;
            }
            // Empty commands are allowed only while the feature is turned off.
            if (on && before.Length == 0 && after.Length == 0)
            {
                Shell.ReportError(new InvalidOperationException("Type a command to run before the backup, after it, or both — or turn this off."));
                return;
            }
            // The job is changed before saving because SaveJobAsync takes the whole job.
            var previous = _job.Commands;
            _job.Commands = new CommandsDto
            {
                Enabled = on,
                Before = before,
                After = after,
                TimeoutSeconds = seconds,
                StopIfBeforeFails = StopIfBeforeFails.IsChecked == true,
            };
            try
            {
                await _model.SaveJobAsync(_job);
            }
            catch
            {
                // The rethrow lets the outer catch report the failure.
                _job.Commands = previous;
                throw;
            }
            CloseWith(true);
        }
        catch (Exception ex) { Shell.ReportError(ex); }
    }
}
