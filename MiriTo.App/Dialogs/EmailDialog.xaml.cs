/*
 * Edits a job's email report settings in a modal dialog and can send a test message. The
 * constructor fills the controls, falls back to the installation's default recipients when the job
 * has none, and warns when reports go through a custom mail server or cannot be sent at all. Save
 * swaps a new EmailDto onto the shared job object and puts the old one back if saving throws, so
 * the dialog stays open with the job unchanged.
 */
using System.Windows;
using System.Windows.Controls;
using MiriTo.App.Services;
using MiriTo.App.ViewModels;
using MiriTo.Contracts;
using MiriTo.Engine.Notifications;

namespace MiriTo.App.Dialogs;

public partial class EmailDialog : ModalWindow
{
    private readonly MainViewModel _model;
    private readonly JobDto _job;

    public EmailDialog(MainViewModel model, JobDto job)
    {
        _model = model;
        _job = job;
        InitializeComponent();

        EnabledToggle.IsChecked = job.Email.Enabled;
        Recipients.Text = string.IsNullOrWhiteSpace(job.Email.Recipients)
            ? model.Settings.DefaultRecipients
            : job.Email.Recipients;
        OnSuccess.IsChecked = job.Email.OnSuccess;
        OnFailure.IsChecked = job.Email.OnFailure;

        // A custom SMTP setup takes precedence; the missing-token warning is checked only when no
        // custom server is used.
        if (EmailNotifier.UsesCustomSmtp(model.Settings))
        {
            SmtpWarningText.Text =
                $"Reports for this installation are sent through {model.Settings.SmtpHost}, " +
                $"not through MiriTo's email service. " +
                $"Change that under Settings → Email notifications.";
            SmtpWarning.Visibility = Visibility.Visible;
        }
        else if (!EmailNotifier.HasBuiltInToken)
        {
            SmtpWarningText.Text =
                "This build has no mail service token compiled in, so run reports cannot " +
                "be sent until you configure your own mail server under " +
                "Settings → Email notifications.";
            SmtpWarning.Visibility = Visibility.Visible;
        }
    }

    private async void OnTest(object sender, RoutedEventArgs e)
    {
        // The button is disabled while the test is sending, so clicks cannot overlap, and the
        // finally block re-enables it on every outcome.
        TestButton.IsEnabled = false;
        TestResult.Text = "Sending…";
        TestResult.Foreground = Format.Muted;
        try
        {
            // The test uses the recipients currently in the box, not the saved ones, so it can be
            // tried before saving. The returned bool is ignored; success means the call did not
            // throw.
            await _model.Client.CallAsync<bool>("settings.testmail",
                new TestEmailRequest { Recipients = Recipients.Text.Trim() });
            TestResult.Foreground = Format.Ok;
            TestResult.Text = "✓ Test email sent";
        }
        catch (Exception ex)
        {
            TestResult.Foreground = Format.Bad;
            TestResult.Text = "✗ " + MailFailureNotice.Summary(ex);
            // The detailed explanation opens only for failures that have reasoning to show; every
            // failure still gets the one-line summary.
            if (MailFailureNotice.HasReasoning(ex))
            {
                MailFailureNotice.Explain(this, ex);
            }
        }
        finally
        {
            TestButton.IsEnabled = true;
        }
    }

    private void OnCancel(object sender, RoutedEventArgs e) => CloseWith(false);

    private async void OnSave(object sender, RoutedEventArgs e)
    {
        try
        {
            EmailDto previous = _job.Email;
            _job.Email = new EmailDto
            {
                Enabled = EnabledToggle.IsChecked == true,
                Recipients = Recipients.Text.Trim(),
                OnSuccess = OnSuccess.IsChecked == true,
                OnFailure = OnFailure.IsChecked == true,
            };
            try
            {
                await _model.SaveJobAsync(_job);
            }
            catch
            {
                // The previous settings are restored so a failed save leaves the job as it was.
                // The rethrow reaches the outer catch, which reports the error and leaves the
                // dialog open.
                _job.Email = previous;
                throw;
            }
            CloseWith(true);
        }
        catch (Exception ex)
        {
            Shell.ReportError(ex);
        }
    }
}
