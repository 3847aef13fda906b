using System.Windows;

using MiriTo.App.ViewModels;

namespace MiriTo.App.Dialogs;

// Turning an offline activation into a licence. The operator copies this machine's fingerprint
// (read-only in the field) to the activation page — opened here when this machine can reach a
// browser — and pastes the licence token it gives back; the result is shown below.
public partial class OfflineActivationDialog : ModalWindow
{
    private readonly MainViewModel _model;

    public OfflineActivationDialog(MainViewModel model)
    {
        InitializeComponent();
        _model = model;
        // The model is passed in already loaded, so the fingerprint is read only once, when the
        // dialog opens; a later change to it is not shown here.
        FingerprintBox.Text = model.Licence.Fingerprint;
    }

    private void OnCopy(object sender, RoutedEventArgs e)
    {
        try
        {
            // Clipboard.SetText can throw a COMException when another process holds the clipboard
            // open, which is the case caught below.
            Clipboard.SetText(FingerprintBox.Text);
            CopyButton.Content = "Copied";
        }
        catch (System.Runtime.InteropServices.COMException)
        {
            // The field is read-only but selectable; a clipboard refusal just needs explaining.
            CopyButton.Content = "Select it above and copy";
        }
    }

    private void OnOpenPage(object sender, RoutedEventArgs e)
    {
        try
        {
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("https://licensing.example/backup/activate/") { UseShellExecute = true });
        }
        catch (System.Exception ex)
        {
            // Starting the shell handler fails where no browser is registered, so the address is
            // spelled out for typing on another machine.
            Show("Could not open a browser here — that is expected on a server. Use another machine and go to licensing.example/backup/activate (" + ex.Message + ")", ok: false);
        }
    }

    private async void OnApply(object sender, RoutedEventArgs e)
    {
        var token = TokenBox.Text.Trim();
        // Surrounding whitespace from the paste is trimmed first, so a token of only spaces or
        // line breaks counts as empty.
        if (token.Length == 0)
        {
            Show("Paste the licence token from the activation page first.", ok: false);
            return;
        }
        // Disabled while the await is pending so a second click cannot apply the same token twice
        // at once.
        ApplyButton.IsEnabled = false;
        var (succeeded, message) = await _model.ApplyLicenceTokenAsync(token);
        ApplyButton.IsEnabled = true;
        Show(message, succeeded);
        if (succeeded)
        {
            ApplyButton.Content = "Applied";
        }
    }

    private void Show(string message, bool ok)
    {
        ResultLabel.Text = message;
        ResultLabel.Visibility = Visibility.Visible;
        // "Ok" and "Bad" must exist as Brush resources in scope; FindResource throws if either is
        // missing.
        ResultLabel.Foreground = (System.Windows.Media.Brush)FindResource(ok ? "Ok" : "Bad");
    }

    private void OnClose(object sender, RoutedEventArgs e) => CloseWith(true);
}
