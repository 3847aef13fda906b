using System;
using System.Diagnostics;
using System.ComponentModel;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using MiriTo.App.ViewModels;
using MiriTo.Contracts;
using MiriTo.Core.Updates;
using MiriTo.Core.Util;
using MiriTo.Engine.Notifications;
using MiriTo.Engine.Updates;
using Microsoft.Win32;
using WinForms = System.Windows.Forms;

namespace MiriTo.App.Views;

public partial class SettingsView : UserControl
{
    public const string GuideUrl = "https://vendor.example/backup/docs/how-to/";

    /// <summary>How long the decryption secret stays on the clipboard — long enough to paste
    /// into a password manager, short enough that it is not left behind for whatever copies
    /// next. Clearing is skipped if the user has copied something else by then.</summary>
    private static readonly TimeSpan ClipboardLifetime = TimeSpan.FromSeconds(60);

    private bool _loading;
    private bool _dirty;
    private MainViewModel? _watched;
    private int _retention = 30;
    private readonly UpdateService _updates = new();

    public SettingsView()
    {
        InitializeComponent();
        // A new DataContext means a new model. The subscription is moved to it first, so the Load
        // that follows and every later Settings change both read from the same model. Loaded
        // reloads again each time the view is shown.
        DataContextChanged += (_, _) => { Watch(); Load(); };
        Loaded += (_, _) => Load();
    }

    private MainViewModel? Model => (MainViewModel?)DataContext;

    private void Watch()
    {
        // Unhook the previous model first. Otherwise a model that has been replaced would keep
        // calling Load on this view whenever its Settings change.
        if (_watched is not null) _watched.PropertyChanged -= OnModelChanged;
        _watched = DataContext as MainViewModel;
        if (_watched is not null) _watched.PropertyChanged += OnModelChanged;
    }

    private void OnModelChanged(object? sender, PropertyChangedEventArgs e)
    {
        // A save reassigns Settings after the network call; that must not stomp edits in progress.
        if (e.PropertyName == nameof(MainViewModel.Settings) && !_dirty)
            _ = Dispatcher.InvokeAsync(Load);
    }

    private void Load()
    {
        if (DataContext is not MainViewModel vm) return;
        // While _loading is set, the dirty handlers ignore the TextChanged and Click events raised
        // by the assignments below. The fields then match the stored settings, so _dirty starts
        // out false.
        _loading = true;
        _dirty = false;

        var s = vm.Settings;
        StartupToggle.IsChecked = s.LaunchOnStartup;
        CompFast.IsChecked = s.Compression == CompressionProfile.Fast;
        CompBalanced.IsChecked = s.Compression == CompressionProfile.Balanced;
        CompMax.IsChecked = s.Compression == CompressionProfile.Max;
        EncryptToggle.IsChecked = s.EncryptArchives;
        // A blank stored folder shows the default path. Collect sends back whatever is displayed,
        // so the next save stores that default path explicitly.
        TempPath.Text = string.IsNullOrWhiteSpace(s.TempFolder) ? Paths.TempFolder : s.TempFolder;
        // Retention is never shown below 1: a stored 0 or a negative value appears as 1, and that
        // is what a save sends.
        _retention = Math.Max(1, s.Retention);
        RetentionValue.Text = _retention.ToString();
        ThrottleBox.Text = s.UploadThrottleMbps.ToString();

        ReplyTo.Text = s.ReplyTo;
        DefaultRecipients.Text = s.DefaultRecipients;
        TestResult.Text = "";

        // The mail-server card, now an advanced override rather than the way reports leave.
        UseCustomSmtp.IsChecked = s.UseCustomSmtp;
        SmtpHost.Text = s.SmtpHost;
        SmtpPort.Text = s.SmtpPort.ToString();
        // The index relies on the ComboBox items being in the same order as the SmtpSecurity
        // values: Automatic, None, STARTTLS, SSL/TLS.
        SmtpSecurityBox.SelectedIndex = (int)s.SmtpSecurity;
        SmtpUser.Text = s.SmtpUser;
        // A stored password is never put back into the field. SmtpPasswordHint says whether one
        // exists, and Collect reads an empty field as "keep it".
        SmtpPassword.Password = "";
        SmtpFromAddress.Text = s.SmtpFromAddress;
        SmtpFromName.Text = s.SmtpFromName;
        SmtpPasswordHint.Text = s.HasSmtpPassword
            ? "A password is stored for this server. Leave this blank to keep it, or type a new one to replace it."
            : "Leave blank if your server accepts mail from this machine without signing in.";
        ApplyRoute();

        // The key mode always reopens on the generated option with an empty field, so a custom
        // password only goes out when it has been typed during this visit.
        KeyGenerated.IsChecked = true;
        ArchivePassword.Password = "";
        ApplyEncryptionState();
        KeyState.Text = s.HasEncryptionPassword
            ? "A password is stored on this machine."
            : s.EncryptArchives ? "No password yet — one is generated on the first encrypted backup."
                                : "No password stored. Archives are written without one.";

        UpdateCheckToggle.IsChecked = s.CheckForUpdates;
        RecoveryKitToggle.IsChecked = s.WriteRecoveryKit;
        RescueCopyToggle.IsChecked = s.CopyRescueToDestinations;
        // The copy has nothing to copy without the kit, so the option means nothing switched off —
        // shown greyed rather than removed, so the reason stays visible.
        RescueCopyToggle.IsEnabled = s.WriteRecoveryKit;
        FleetStatusToggle.IsChecked = s.PublishFleetStatus;
        FleetNamesToggle.IsChecked = s.FleetIncludeDatabaseNames;
        FleetNamesToggle.IsEnabled = s.PublishFleetStatus;
        VersionLabel.Text = DescribeVersion(s);
        SavedLabel.Text = "";
        _loading = false;
        // This is not awaited. ShowAgentStateAsync catches its own failures and writes them to
        // AgentState.
        _ = ShowAgentStateAsync();
        ShowLicence();
    }

    // ------------------------------------------------------------- plan & licence

    /// <summary>
    /// The plan card's full state. Everything downstream — buttons, columns, badges, whether a
    /// restore is being refused — follows from a copy of <see cref="LicenceDto"/> in the view
    /// model, so this never has to ask the agent again.
    /// </summary>
    private void ShowLicence()
    {
        // Model is dereferenced without a check. Load only reaches this call once DataContext is a
        // MainViewModel.
        var l = Model!.Licence;
        LicenceEdition.Text = Model.EditionLabel;

        // The edition badge says what this machine is now. A still-working backup looks identical
        // whether its licence is current, annual, or has lapsed and is riding out the window — so
        // it is here or nowhere, and it is here.
        GraceBadge.Visibility = l.InGrace ? Visibility.Visible : Visibility.Collapsed;

        LicenceHolder.Text = l.MaskedKey is null
            ? "Free — no licence key needed."
            : $"Licensed to {l.Holder} · {l.MaskedKey} · " +
              $"{l.Seats} server{(l.Seats == 1 ? "" : "s")}";

        LicenceMessage.Text = l.Message ?? "";
        LicenceMessage.Visibility =
            string.IsNullOrEmpty(l.Message) ? Visibility.Collapsed : Visibility.Visible;
        LicenceMessage.Foreground =
            (System.Windows.Media.Brush)FindResource(l.InGrace ? "Warn" : "Bad");

        // "X of Y databases" only means anything where a count is being enforced — Datacenter is
        // uncounted and would otherwise read "12 of 2147483647".
        var usage = l.MaxDatabases == int.MaxValue
            ? $"{l.DatabasesInUse} databases"
            : $"{l.DatabasesInUse} of {l.MaxDatabases} databases";

        LicenceLimits.Text = Model.IsDatacenter
            ? usage + ". Unlimited jobs and destinations, differential and transaction-log backups, " +
              "point-in-time restore, immutable storage and automated restore drills."
            : Model.IsPaidEdition
                ? usage + " across all jobs, " + l.MaxDestinationsPerJob + " destinations per job, every " +
                  "storage destination, differentials, and email and webhook alerts. " +
                  "Restore is never limited."
                : usage + ", " + l.MaxJobs + " backup jobs, " +
                  l.MaxDestinationsPerJob + " destination per job, " +
                  "full backups to a local folder, a network share or OneDrive, run unattended by " +
                  "the service. Restore is never limited.";

        LicenceAction.Content = l.MaskedKey is null ? "Enter a licence key…" : "Remove licence…";
        UpgradeButton.Content = Model.IsDatacenter
            ? "Manage licence online"
            : "Compare editions and upgrade";
    }

    private async void OnLicenceAction(object sender, RoutedEventArgs e)
    {
        if (Model!.Licence.MaskedKey is not null)
        {
            var confirm = MessageBox.Show(
                "Remove the licence from this machine?\n\n" +
                "This frees the seat so you can activate another server. Backups keep running, " +
                "and every archive already taken stays fully restorable — restore is never limited " +
                "by a licence.",
                "Remove licence", MessageBoxButton.OKCancel, MessageBoxImage.Question);
            // Any answer other than OK, including closing the box, leaves the licence in place.
            if (confirm != MessageBoxResult.OK) return;

            var removed = await Model.DeactivateLicenceAsync();
            // The card is redrawn from the model before the message box opens, so the new state is
            // already visible behind the message.
            ShowLicence();
            MessageBox.Show(removed, "Licence", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        var key = Dialogs.TextPromptDialog.Ask(
            Window.GetWindow(this),
            "Activate MiriTo Backup",
            "Licence key — LEOC-XXXXX-XXXXX-XXXXX-XXXXX");
        // A blank or cancelled prompt does nothing. A key is trimmed before it is sent.
        if (string.IsNullOrWhiteSpace(key)) return;

        var (ok, message) = await Model.ActivateLicenceAsync(key.Trim());
        ShowLicence();
        MessageBox.Show(message, ok ? "Activated" : "Activation failed", MessageBoxButton.OK,
            ok ? MessageBoxImage.Information : MessageBoxImage.Warning);
    }

    /// <summary>
    /// Opens the comparison page in the user's real browser.
    ///
    /// This is a plain browser request on purpose, and not the updater's outbound connection: the
    /// comparison reads the same page people read without being logged in, and no account, email
    /// address or token is sent anywhere. One link leaves the machine — this one — and it is never
    /// opened unprompted.
    /// </summary>
    private void OnOpenPricing(object sender, RoutedEventArgs e)
        => OpenUrl("https://vendor.example/backup/#compare");

    /// <summary>
    /// How to reach this machine from one that has a browser, and the only way to move from a day's
    /// grace to a year's for a server that genuinely cannot make an outbound request.
    /// </summary>
    private async void OnOfflineActivate(object sender, RoutedEventArgs e)
    {
        // ShowDialog blocks until the dialog closes, so the refresh below runs only after the user
        // is done with it.
        new Dialogs.OfflineActivationDialog(Model!) { Owner = Window.GetWindow(this) }.ShowDialog();
        // A reprint can land minutes later; pick up whatever the agent has by now.
        await Model!.RefreshLicenceAsync();
        ShowLicence();
    }

    /// <summary>
    /// Hands a URL to the browser. A link that fails to open says so and leaves its address on
    /// screen, because on a locked-down desktop this is the one remaining way to reach the page.
    /// </summary>
    private static void OpenUrl(string url)
    {
        try
        {
            // UseShellExecute has to be true for a URL to open in the default browser on .NET;
            // with false, Process.Start would try to run the URL as an executable.
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            MessageBox.Show("Could not open the browser.\n\n" + url + "\n\n" + ex.Message,
                "Open link", MessageBoxButton.OK, MessageBoxImage.Information);
        }
    }

    // updates

    private static string DescribeVersion(SettingsDto settings)
    {
        if (!settings.CheckForUpdates)
            return $"Version {settings.Version} — update checks are off.";
        if (settings.LastUpdateCheckUtc is null || string.IsNullOrEmpty(settings.LatestVersion))
            return $"Version {settings.Version} — not checked yet.";
        // Only a stored latest version that is newer than the running one counts as available.
        // Anything else reads as up to date, dated from the last check.
        return UpdateChecker.IsNewer(settings.LatestVersion, settings.Version)
            ? $"Version {settings.Version} — version {settings.LatestVersion} is available."
            : $"Version {settings.Version} — up to date as of {settings.LastUpdateCheckUtc.Value.ToLocalTime():d}.";
    }

    private void SetUpdateStatus(string text)
    {
        UpdateStatus.Text = text;
        UpdateStatus.Visibility = Visibility.Visible;
    }

    private async void OnCheckForUpdates(object sender, RoutedEventArgs e)
    {
        CheckUpdateButton.IsEnabled = false;
        InstallUpdateButton.Visibility = Visibility.Collapsed;
        SetUpdateStatus("Checking…");

        // A release this licence already paid for is a release this machine may install.
        await Model!.RefreshLicenceAsync();
        // The licence is refreshed first so the entitlement date is current. It is marked as UTC
        // before conversion, so it is not shifted by the local offset. With no date, null is
        // passed.
        var entitledUtc = Model.Licence.UpdatesUntilUtc;
        var result = await _updates.CheckAsync(
            entitledUtc is { } until ? new DateTimeOffset(DateTime.SpecifyKind(until, DateTimeKind.Utc)) : null);

        SetUpdateStatus(result.Message ?? "");

        if (result.Available && result.CanInstall)
        {
            InstallUpdateButton.Content = "Download and install " + result.Version;
            InstallUpdateButton.Visibility = Visibility.Visible;

            // Some releases install on their own; some need the installed build to support them.
            // The message above already says that, but a button reading "install it" has to be
            // able to tell someone it will not work from here — say why, now, rather than failing
            // after a download and asking again.
            var explanation = InstallContext.Explain(result.Eligibility);
            // Explain can return an empty string, and then the status is left as the checker's own
            // message.
            if (explanation.Length > 0)
                SetUpdateStatus(result.Message + " " + explanation);
        }
        else if (result.Available)
        {
            // Nothing to install from here — a build without an appliance, or a server with no
            // outbound HTTPS.
            SetUpdateStatus(result.Message + " " +
                InstallContext.Explain(result.Eligibility));
        }

        CheckUpdateButton.IsEnabled = true;
    }

    private async void OnInstallUpdate(object sender, RoutedEventArgs e)
    {
        // The route is whatever the last check planned, so install follows the check that showed
        // this button.
        var route = _updates.PlannedRoute;
        var confirm = MessageBox.Show(
            (route == UpdateService.UpdateRoute.Installer
                ? "MiriTo Backup will download the new version, verify it, then open the installer. " +
                  "Windows will ask you to approve it, and MiriTo will close while it runs.\n\n"
                : "MiriTo Backup will download the new version, verify it, then restart to install. " +
                  "Windows will ask you to approve it, because the backup service has to be stopped " +
                  "while its files are replaced.\n\n") +
            "Your backup jobs, schedules, saved credentials and run history are not touched, and " +
            "archives you have already written stay restorable.\n\n" +
            "A backup that is running right now will be stopped and will run again at its next " +
            "scheduled time.\n\nContinue?",
            "Install update", MessageBoxButton.OKCancel, MessageBoxImage.Question);
        if (confirm != MessageBoxResult.OK) return;

        InstallUpdateButton.IsEnabled = false;
        CheckUpdateButton.IsEnabled = false;
        UpdateProgressBar.Visibility = Visibility.Visible;

        // Progress arrives on the UI thread because the view creates it there.
        var progress = new Progress<UpdateProgress>(p =>
        {
            UpdateProgressBar.Value = p.Percent;
            // A 0 in any stage other than "Downloading" means no measurable progress yet, so the
            // bar spins instead of sitting empty. During the download a 0 is a real starting
            // value.
            UpdateProgressBar.IsIndeterminate = p.Percent == 0 && p.Stage != "Downloading";
            SetUpdateStatus($"{p.Stage}… {p.Detail}");
        });

        // Both buttons stay disabled until this returns, success or failure.
        var (ok, message) = await _updates.DownloadAndInstallAsync(progress);
        SetUpdateStatus(message);
        UpdateProgressBar.Visibility = Visibility.Collapsed;

        if (ok)
        {
            // On the MSIX route the agent was never stopped — the installer opens and owns its
            // own restart — so this is the one place that has to keep going without it.
            await Task.Delay(1200);
            Application.Current.Shutdown();
        }
        else
        {
            // A check and an install against the same endpoint are often asked one after the
            // other; a second concurrent download would fight the first for the same staging
            // files, so both buttons wait until the work above has really finished.
            InstallUpdateButton.IsEnabled = true;
            CheckUpdateButton.IsEnabled = true;
        }
    }

    private async Task ShowAgentStateAsync()
    {
        try
        {
            var status = await Model!.Client.CallAsync<AgentStatusDto>("status.get");
            AgentState.Text = status is null
                ? "Agent state unknown."
                : $"Agent {status.Version} running since {status.StartedUtc.ToLocalTime():g} · {status.ActiveRuns} active run(s)";
        }
        catch (Exception ex) { AgentState.Text = ex.Message; }
    }

    private void OnDirty(object sender, RoutedEventArgs e)
    {
        // Programmatic changes made while loading still update the enabled state below; only the
        // dirty marking is skipped. The null checks cover calls from OnKeyModeChanged that arrive
        // before these toggles are assigned.
        if (!_loading) { SavedLabel.Text = ""; _dirty = true; }
        // The rescue copy rides on the emergency kit and means nothing without it — greyed
        // rather than hidden, so the reason is visible and the setting survives a switch back.
        if (FleetNamesToggle is not null && FleetStatusToggle is not null)
            FleetNamesToggle.IsEnabled = FleetStatusToggle.IsChecked == true;
        if (RescueCopyToggle is not null && RecoveryKitToggle is not null)
            RescueCopyToggle.IsEnabled = RecoveryKitToggle.IsChecked == true;
    }

    private void OnDirtyText(object sender, TextChangedEventArgs e)
    {
        if (_loading) return;
        SavedLabel.Text = "";
        _dirty = true;
    }

    private void OnDirtySelection(object sender, SelectionChangedEventArgs e)
    {
        if (_loading) return;
        SavedLabel.Text = "";
        _dirty = true;
    }

    private void OnDirtyPassword(object sender, RoutedEventArgs e)
    {
        if (_loading) return;
        SavedLabel.Text = "";
        _dirty = true;
    }

    // report delivery

    private void OnSmtpToggled(object sender, RoutedEventArgs e)
    {
        // Only the label is cleared here. The panel and hints are redrawn from the checkbox
        // whatever state the form is in.
        if (!_loading) SavedLabel.Text = "";
        ApplyRoute();
    }

    /// <summary>
    /// Shows the three-way description under the Delivery card and flips the advanced panel
    /// between its two meanings. The override is built giving and the hosted route receiving, so
    /// the switch immediately tells an operator which of the two is responsible for mail leaving
    /// this server — and that the other route goes quiet while their own one is in charge.
    /// </summary>
    private void ApplyRoute()
    {
        var custom = UseCustomSmtp.IsChecked == true;
        SmtpPanel.Visibility = custom ? Visibility.Visible : Visibility.Collapsed;
        SmtpOverrideNotice.Visibility = custom ? Visibility.Visible : Visibility.Collapsed;

        // Whether the button can actually send, shown rather than hoped for: a copy built without a
        // token is offering a way of sending that is not there, and saying so early is kinder than
        // a send that fails once someone has filled in a whole server.
        RouteHint.Text = custom
            ? "Reports are sent through your own mail server, configured below. MiriTo's email service " +
              "is not used while this is switched on."
            : EmailNotifier.HasBuiltInToken
                ? "Run reports are sent through MiriTo's email service over HTTPS, so this machine " +
                  "needs no mail server, no relay and no outbound port 25. There is nothing to " +
                  "configure — but the server does need outbound HTTPS, and reports cannot be sent " +
                  "from a machine without it. Each installation may send 50 messages an hour on this " +
                  "route."
                : "This build has no mail service token compiled in, so run reports can only be " +
                  "sent by switching on your own mail server below.";

        ReplyToHint.Text = custom
            ? "Optional. Replies go here instead of to the sending address."
            : "Optional. Replies to a run report go here; the sender itself is fixed on MiriTo's " +
              "service.";

        // The hint reflects the recipients box as it stands when the route is redrawn, on load and
        // on toggling the mail server option.
        RecipientHint.Text = string.IsNullOrWhiteSpace(DefaultRecipients.Text)
            ? "MiriTo could not work out your address from Active Directory. Type one here and " +
              "new jobs will use it."
            : "New backup jobs are pre-filled with this address and report on failure.";
    }

    private async void OnSendTest(object sender, RoutedEventArgs e)
    {
        // The result line is reset before the save, so a failure in the save itself also lands in
        // the catch below.
        TestResult.Foreground = Format.Muted;
        TestResult.Text = "Sending…";
        try
        {
            // The agent tests what it has stored, never what is typed, so save first and then
            // send — otherwise this would only ever check the previous configuration.
            await Model!.SaveSettingsAsync(Collect());
            await Model.Client.CallAsync<bool>("settings.testmail",
                new TestEmailRequest { Recipients = DefaultRecipients.Text.Trim() });
            TestResult.Foreground = Format.Ok;
            TestResult.Text = "✓ Sent";
            SavedLabel.Text = "✓ Saved";
        }
        catch (Exception ex)
        {
            TestResult.Foreground = Format.Bad;
            TestResult.Text = "✗ " + Services.MailFailureNotice.Summary(ex);

            // Without reasoning to offer, the one-line summary above is all that is shown.
            if (!Services.MailFailureNotice.HasReasoning(ex)) return;

            // Only when there is real reasoning to show — a document that informs nobody is noise
            // dressed up as diligence.
            if (Services.MailFailureNotice.AskToConfigureSmtp(Window.GetWindow(this), ex))
            {
                // The route override is the only place that takes a password or credentials, so
                // the default button opens it with the server fields waiting.
                UseCustomSmtp.IsChecked = true;
                ApplyRoute();
                SmtpHost.Focus();
                SavedLabel.Text = "";
                TestResult.Text = "Fill in your mail server below, then send another test.";
                TestResult.Foreground = Format.Muted;
            }
        }
    }

    private void OnOpenGuide(object sender, RoutedEventArgs e)
    {
        try
        {
            // Trusted: the application's own help destination, never anything user-supplied.
            // Default-browser launch is intentional here, so it gets no taint.
            Process.Start(new ProcessStartInfo(GuideUrl) { UseShellExecute = true });
        }
        catch (Exception)
        {
            // A server without a browser is real — terminal-only boxes and stripped-down images
            // are common — so the address has to be on the screen, not only behind the launch.
            try { Clipboard.SetText(GuideUrl); } catch (Exception) { /* no clipboard either */ }
            MessageBox.Show(
                "This computer has no web browser set up to open links, so the guide could not be opened here.\n\n" +
                "Its address has been copied to the clipboard — open it on any other computer:\n\n" + GuideUrl,
                "How to use MiriTo Backup", MessageBoxButton.OK, MessageBoxImage.Information);
        }
    }

    /// <summary>
    /// Retention never drops below 1. The plus button has no upper bound.
    /// </summary>
    private void OnRetentionMinus(object sender, RoutedEventArgs e) { _retention = Math.Max(1, _retention - 1); RetentionValue.Text = _retention.ToString(); SavedLabel.Text = ""; }
    private void OnRetentionPlus(object sender, RoutedEventArgs e) { _retention++; RetentionValue.Text = _retention.ToString(); SavedLabel.Text = ""; }

    private void OnBrowseTemp(object sender, RoutedEventArgs e)
    {
        // SelectedPath starts at the folder currently shown, which may be the default path rather
        // than a stored one.
        using var dialog = new WinForms.FolderBrowserDialog
        {
            Description = "Choose the folder MiriTo stages dumps and archives in",
            SelectedPath = TempPath.Text,
            UseDescriptionForTitle = true
        };
        // Cancelling leaves the path and the saved label as they were.
        if (dialog.ShowDialog() == WinForms.DialogResult.OK)
        {
            TempPath.Text = dialog.SelectedPath;
            SavedLabel.Text = "";
        }
    }

    // archive encryption

    /// <summary>
    /// One line in the card, one field, one button — and above all it never asks for
    /// confirmation. Turning encryption off the first time used to pop a dialog over what is
    /// otherwise a plain checkbox, for something reversible and nothing touches until the next
    /// backup. Whether an archive is encrypted is on the archive and on every history row, so the
    /// record says which was which; a prompt could not improve on that, only interrupt.
    /// </summary>
    private void ApplyEncryptionState()
    {
        var on = EncryptToggle.IsChecked == true;
        KeyPanel.Visibility = on ? Visibility.Visible : Visibility.Collapsed;
        // The password field appears only when encryption is on and the custom mode is chosen. The
        // hint text follows the mode alone, because the whole panel is hidden when encryption is
        // off.
        ArchivePassword.Visibility = on && KeyCustom.IsChecked == true
            ? Visibility.Visible : Visibility.Collapsed;

        KeyHint.Text = KeyCustom.IsChecked == true
            ? "Used for every archive from the next backup onwards. Archives already written " +
              "keep the password they were made with, so keep the old one too."
            : "A strong password is generated once and reused. Show it and keep a copy somewhere " +
              "other than this machine — it cannot be recovered from anywhere else.";
    }

    private void OnEncryptToggled(object sender, RoutedEventArgs e)
    {
        ApplyEncryptionState();
        OnDirty(sender, e);
    }

    private void OnKeyModeChanged(object sender, RoutedEventArgs e)
    {
        // The Checked handlers can fire while the XAML is still being loaded, before the named
        // fields are assigned.
        if (KeyPanel is null) return;   // InitializeComponent still wiring
        ApplyEncryptionState();
        OnDirty(sender, e);
    }

    /// <summary>
    /// Shows the password that decrypts this machine's archives and offers it two ways out: saved
    /// as a text file or copied to the clipboard. Deliberately on a button and not a menu — a
    /// recovery key should never be an item that exists to be stumbled onto — with a warning
    /// first, because from this point the secret is somewhere a file can reach.
    /// </summary>
    private async void OnExportKey(object sender, RoutedEventArgs e)
    {
        var proceed = MessageBox.Show(
            "Show the password that encrypts your archives?\n\n" +
            "You need it to open a backup on any machine other than this one — including on " +
            "replacement hardware after this server is gone. Keep it in a password manager, " +
            "not on this computer.\n\n" +
            "Anyone with the password can read every archive it has encrypted.",
            "Archive encryption password", MessageBoxButton.OKCancel, MessageBoxImage.Warning);
        if (proceed != MessageBoxResult.OK) return;

        ArchiveKeyDto key;
        try { key = await Model!.GetArchivePasswordAsync(); }
        catch (Exception ex)
        {
            MessageBox.Show("The password could not be read: " + ex.Message, "Archive encryption password",
                MessageBoxButton.OK, MessageBoxImage.Error);
            return;
        }

        // An empty password is treated the same as none stored.
        if (key is null || key.Password.Length == 0)
        {
            MessageBox.Show(
                "No archive password is stored yet. One is created the first time an encrypted " +
                "backup runs — come back here after that and write it down.",
                "Archive encryption password", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        var content = RecoverySheet(key);
        var dialog = new SaveFileDialog
        {
            Title = "Save the archive recovery sheet",
            FileName = "mirito-recovery-" + key.MachineName + ".txt",
            Filter = "Text file (*.txt)|*.txt",
            InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory)
        };

        // Cancelling the save dialog, or failing to write the file, falls through to the clipboard
        // and on-screen route. The secret is offered one way or the other either way.
        if (dialog.ShowDialog() == true)
        {
            try
            {
                await File.WriteAllTextAsync(dialog.FileName, content);
                // The secret is now somewhere this machine's destinations can reach; the flag
                // only loosens the tray nag and a sentence of report copy, both of which tell
                // the holder that they hold the only key.
                await MarkPasswordSavedAsync();
                MessageBox.Show(
                    "Saved to " + dialog.FileName + "\n\nNow move it off this machine — a password " +
                    "manager, or paper in a different building. A copy that only exists here " +
                    "protects nothing: this machine is the one thing a disaster takes with it, and " +
                    "it would take the only key to your backups with it too.",
                    "Archive recovery sheet", MessageBoxButton.OK, MessageBoxImage.Information);
                // A sheet that was written successfully ends here, so the password is not also put
                // on the clipboard.
                return;
            }
            catch (Exception ex)
            {
                MessageBox.Show("Could not write the file: " + ex.Message, "Archive recovery sheet",
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        var copied = false;
        try
        {
            Clipboard.SetText(key.Password);
            copied = true;
            // The timer starts only after the copy succeeded, so there is never a clear pending
            // for text that was not placed there.
            ClearClipboardLater(key.Password);
        }
        catch (Exception) { /* no clipboard access — the message below still shows it */ }

        // This is marked even when the clipboard failed, because the message below shows the
        // password on screen.
        await MarkPasswordSavedAsync();

        MessageBox.Show(
            "Archive password" + (copied ? " (copied to the clipboard for one minute)" : "") + ":\n\n" + key.Password + "\n\n" +
            "Paste it into your password manager now. It is the only thing that can open your " +
            "archives if this machine is lost.",
            "Archive encryption password", MessageBoxButton.OK, MessageBoxImage.Information);
    }

    /// <summary>
    /// Clears the clipboard once the user has had the chance to paste, if it still holds what we
    /// put there. Overwriting clipboard contents that are not ours would be worse than leaving
    /// them, so the check comes before anything is cleared.
    /// </summary>
    private static void ClearClipboardLater(string secret)
    {
        var timer = new DispatcherTimer { Interval = ClipboardLifetime };
        timer.Tick += (_, _) =>
        {
            // Stop the timer first, so each timer fires once and no more.
            timer.Stop();
            try
            {
                // Clear only when the clipboard still holds exactly the secret. Anything copied
                // since is left alone.
                if (Clipboard.ContainsText() && Clipboard.GetText() == secret)
                    Clipboard.Clear();
            }
            catch (Exception) { /* another app holds the clipboard — nothing to clear */ }
        };
        timer.Start();
    }

    /// <summary>
    /// Records that the secret has been handed off to its holder. Saved straight away rather than
    /// with the rest of the form, because this is a fact about a meeting that already happened,
    /// not an edit someone might decide to keep or discard. Best-effort: the export itself has
    /// already succeeded, and a failed flag write just means one more prompt, not lost secrecy.
    /// </summary>
    private async Task MarkPasswordSavedAsync()
    {
        try
        {
            var settings = Model!.Settings;
            // Only the first hand-off is recorded; later exports keep the original time.
            if (settings.ArchivePasswordSavedUtc is not null) return;
            settings.ArchivePasswordSavedUtc = DateTime.UtcNow;
            // The whole stored settings object is sent back with only this field changed, so any
            // edits still unsaved on the form are not included.
            await Model.SaveSettingsAsync(settings);
        }
        catch (Exception) { /* the backup is not at stake over a hint flag */ }
    }

    /// <summary>
    /// A recovery sheet a person can read back under pressure rather than a raw config dump — what
    /// it is for, how the archive was made, and where this secret is not to be kept.
    /// </summary>
    private static string RecoverySheet(ArchiveKeyDto key) =>
        $"MiriTo Backup — archive recovery sheet\r\n" +
        $"=======================================\r\n" +
        $"\r\n" +
        $"Machine   : {key.MachineName}\r\n" +
        $"Written   : {DateTime.Now:yyyy-MM-dd HH:mm}\r\n" +
        $"Encryption: {(key.EncryptionEnabled ? "on — archives are AES-256 encrypted" : "OFF — archives are not encrypted")}\r\n" +
        $"\r\n" +
        $"ARCHIVE PASSWORD\r\n" +
        $"{key.Password}\r\n" +
        $"\r\n" +
        $"Opening an archive without MiriTo\r\n" +
        $"  1. Install 7-Zip (https://www.7-zip.org). Windows File Explorer CANNOT open these\r\n" +
        $"     files: it does not support AES-encrypted ZIPs and reports them as invalid or empty.\r\n" +
        $"  2. Right-click the .zip, choose 7-Zip then Extract here, and enter the password above.\r\n" +
        $"     From a command line:  7z x \"backup.zip\" -p\"<password>\"\r\n" +
        $"  3. Inside is the dump exactly as the database engine produced it — .bak for SQL Server,\r\n" +
        $"     .sql for MySQL and PostgreSQL, .fbk for Firebird — plus server-objects.sql when that\r\n" +
        $"     option is on. Restore it with the engine's own tools.\r\n" +
        $"\r\n" +
        $"KEEP THIS SOMEWHERE OTHER THAN {key.MachineName}.\r\n" +
        $"The password is bound to that machine and cannot be recovered from any other. If it is\r\n" +
        $"lost with the machine, every encrypted archive it wrote becomes unopenable.";

    // --------------------------------------------------------------- save logic

    private SettingsDto Collect()
    {
        // s supplies the values this screen does not edit, so they pass through a save unchanged.
        var s = Model!.Settings;
        return new SettingsDto
        {
            LaunchOnStartup = StartupToggle.IsChecked == true,
            Compression = CompFast.IsChecked == true ? CompressionProfile.Fast
                        : CompMax.IsChecked == true ? CompressionProfile.Max : CompressionProfile.Balanced,
            EncryptArchives = EncryptToggle.IsChecked == true,

            // Only sent when there is something to say. Empty in the box for a machine that
            // already has a password is not an instruction to remove it — that would reach the
            // archives already written, and nothing else on this screen can reach them.
            EncryptionPassword = EncryptToggle.IsChecked == true && KeyCustom.IsChecked == true
                                 && ArchivePassword.Password.Length > 0
                ? ArchivePassword.Password : null,
            HasEncryptionPassword = s.HasEncryptionPassword,

            // A saved password the user has never been shown is not one they hold, and the
            // end-of-run reports copy says as much — so opening this screen and leaving the
            // key choice alone must not count as having seen it. Only typing a password, or
            // asking for it to be revealed, does.
            ArchivePasswordSavedUtc = KeyCustom.IsChecked == true && ArchivePassword.Password.Length > 0
                ? DateTime.UtcNow
                : s.ArchivePasswordSavedUtc,

            TempFolder = TempPath.Text.Trim(),
            Retention = _retention,
            Channel = Model.Settings.Channel,
            CheckForUpdates = UpdateCheckToggle.IsChecked == true,
            WriteRecoveryKit = RecoveryKitToggle.IsChecked == true,
            CopyRescueToDestinations = RescueCopyToggle.IsChecked == true,
            PublishFleetStatus = FleetStatusToggle.IsChecked == true,
            FleetIncludeDatabaseNames = FleetNamesToggle.IsChecked == true,
            // Held by the agent, not typed here — carry them through untouched so a save cannot wipe them.
            LatestVersion = s.LatestVersion,
            LastUpdateCheckUtc = s.LastUpdateCheckUtc,
            UploadThrottleMbps = int.TryParse(ThrottleBox.Text, out var mbps) ? Math.Max(0, mbps) : 0,
            MaxParallelUploads = s.MaxParallelUploads,
            MailServiceEndpoint = s.MailServiceEndpoint,   // an override only if one was already set
            MailServiceToken = null,                       // the token is built in, never configurable
            HasMailServiceToken = s.HasMailServiceToken,
            UseCustomSmtp = UseCustomSmtp.IsChecked == true,
            SmtpHost = SmtpHost.Text.Trim(),
            SmtpPort = int.TryParse(SmtpPort.Text, out var port) && port > 0 && port < 65536 ? port : 587,
            SmtpSecurity = (SmtpSecurity)Math.Max(0, SmtpSecurityBox.SelectedIndex),
            SmtpUser = SmtpUser.Text.Trim(),
            // Empty in the box is not an instruction to clear a password that is already saved.
            SmtpPassword = SmtpPassword.Password.Length == 0 ? null : SmtpPassword.Password,
            HasSmtpPassword = s.HasSmtpPassword,
            SmtpFromAddress = SmtpFromAddress.Text.Trim(),
            SmtpFromName = SmtpFromName.Text.Trim(),
            ReplyTo = ReplyTo.Text.Trim(),
            DefaultRecipients = DefaultRecipients.Text.Trim()
        };
    }

    private async void OnSave(object sender, RoutedEventArgs e)
    {
        try
        {
            await Model!.SaveSettingsAsync(Collect());
            // Reloading after the save shows what is now stored, clears _dirty and empties the
            // password fields. That is why the label is set after Load, which would otherwise
            // clear it.
            Load();
            SavedLabel.Text = "✓ Saved";
        }
        catch (Exception ex) { Shell.ReportError(ex); }
    }
}
