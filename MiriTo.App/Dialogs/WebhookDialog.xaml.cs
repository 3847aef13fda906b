using System.Windows;
using System.Windows.Controls;
using MiriTo.App.ViewModels;
using MiriTo.Contracts;
using MiriTo.Engine.Notifications;

namespace MiriTo.App.Dialogs;

/// <summary>
/// Where a group's reports go. Nothing is written until Save, when the enabled flag, the format, the
/// address and the success/failure choices are saved with the job. An empty address keeps the one
/// already stored.
/// </summary>
public partial class WebhookDialog : ModalWindow
{
    private readonly MainViewModel _model;
    private readonly JobDto _job;

    public WebhookDialog(MainViewModel model, JobDto job)
    {
        _model = model;
        _job = job;
        InitializeComponent();

        EnabledToggle.IsChecked = job.Webhook.Enabled;
        // Relies on the combo's item order matching the enum's numeric values; reordering either
        // side shows the wrong format.
        FormatBox.SelectedIndex = (int)job.Webhook.Format;
        OnSuccess.IsChecked = job.Webhook.OnSuccess;
        OnFailure.IsChecked = job.Webhook.OnFailure;

        if (job.Webhook.HasStoredUrl)
        {
            // Never the address itself — that is a credential. The host part is enough to recognise it.
            StoredNote.Text = job.Webhook.UrlHint.Length > 0
                ? $"An address is already stored ({job.Webhook.UrlHint}). Leave this empty to keep it."
                : "An address is already stored. Leave this empty to keep it.";
            StoredNote.Visibility = Visibility.Visible;
        }

        ShowHelpFor(job.Webhook.Format);
    }

    /// <summary>
    /// Clamps the -1 of an empty selection to the first format, so a missing choice reads as Slack
    /// rather than an undefined value.
    /// </summary>
    private WebhookFormat SelectedFormat => (WebhookFormat)Math.Max(0, FormatBox.SelectedIndex);

    private void OnFormatChanged(object sender, SelectionChangedEventArgs e)
    {
        // HelpText is declared after FormatBox, so during InitializeComponent it can still be null
        // when a selection event fires.
        if (HelpText is null)
        {
            return; // the delegate can fire while the tree is still being built
        }

        ShowHelpFor(SelectedFormat);
    }

    private void ShowHelpFor(WebhookFormat format)
    {
        HelpText.Text = format switch
        {
            // What each service actually wants. Getting this wrong fails silently on their side, so it is
            // worth saying plainly in the UI rather than relying on a hyperlink.
            WebhookFormat.Slack =>
                "In Slack: create an app at api.slack.com/apps, turn on Incoming Webhooks, and add one to the " +
                "channel you want. Copy the https://hooks.slack.com/services/… address it gives you.",
            WebhookFormat.Teams =>
                "In Teams: open the channel menu → Workflows, and add \"Post to a channel when a webhook request " +
                "is received\". Copy the address the flow shows you. The older Office 365 connector has been " +
                "retired by Microsoft, so an address from those instructions will not work.",
            _ =>
                "MiriTo posts a flat JSON document: machine, job, database, status, a boolean \"succeeded\", " +
                "size, duration and any warning or error lines. Field names are stable, so a parser written " +
                "against them keeps working.",
        };
    }

    private async void OnTest(object sender, RoutedEventArgs e)
    {
        // Posts whatever is in the box now, so the address can be checked before it is committed — a
        // typo there otherwise only shows up when a job next finishes.
        string address = Url.Text.Trim();
        // An empty box is not an error here, since saving with it empty keeps any stored address.
        if (address.Length == 0)
        {
            TestResult.Foreground = Format.Muted;
            TestResult.Text = _job.Webhook.HasStoredUrl
                ? "Paste the address to test it. Saving without one keeps the stored address."
                : "Paste a webhook address first.";
            return;
        }

        if (!WebhookNotifier.IsAcceptable(address))
        {
            TestResult.Foreground = Format.Bad;
            TestResult.Text = "✗ The address must start with https://";
            return;
        }

        // Disabled for the whole post so a second click can't start an overlapping test; finally
        // re-enables it even on failure.
        TestButton.IsEnabled = false;
        TestResult.Foreground = Format.Muted;
        TestResult.Text = "Posting…";

        try
        {
            // Only tests the address; nothing about the job is changed or saved by this call.
            await _model.Client.CallVoidAsync(
                "settings.testwebhook",
                new TestWebhookRequest { Url = address, Format = SelectedFormat });

            TestResult.Foreground = Format.Ok;
            TestResult.Text = "✓ Posted — check the channel";
        }
        catch (Exception ex)
        {
            TestResult.Foreground = Format.Bad;
            TestResult.Text = "✗ " + ex.Message;
        }
        finally
        {
            TestButton.IsEnabled = true;
        }
    }

    private void OnCancel(object sender, RoutedEventArgs e) => CloseWith(false);

    /// <summary>
    /// async void: every failure must be caught here, or it would escape to the dispatcher.
    /// </summary>
    private async void OnSave(object sender, RoutedEventArgs e)
    {
        try
        {
            string address = Url.Text.Trim();
            bool enabled = EnabledToggle.IsChecked == true;

            // Same check as Test, applied only when something was typed; an empty box skips it.
            if (address.Length > 0 && !WebhookNotifier.IsAcceptable(address))
            {
                TestResult.Foreground = Format.Bad;
                TestResult.Text = "✗ The address must start with https://";
                return;
            }

            // Enabling needs somewhere to post: a new address or one already stored.
            if (enabled && address.Length == 0 && !_job.Webhook.HasStoredUrl)
            {
                TestResult.Foreground = Format.Bad;
                TestResult.Text = "✗ Add an address, or turn the webhook off.";
                return;
            }

            // The previous settings are put back if the save fails.
            WebhookDto previous = _job.Webhook;
            // A null Url means keep what is stored; the stored flag and hint are carried over
            // unchanged from the current settings.
            _job.Webhook = new WebhookDto
            {
                Enabled       = enabled,
                Url           = address.Length > 0 ? address : null,
                HasStoredUrl  = _job.Webhook.HasStoredUrl,
                UrlHint       = _job.Webhook.UrlHint,
                Format        = SelectedFormat,
                OnSuccess     = OnSuccess.IsChecked == true,
                OnFailure     = OnFailure.IsChecked == true,
            };

            try
            {
                await _model.SaveJobAsync(_job);
            }
            catch
            {
                // Restores the shared job object so a failed save leaves no half-applied settings
                // behind; rethrows to reach the report below.
                _job.Webhook = previous;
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
