using System.Windows;

namespace MiriTo.App.Dialogs;

/// <summary>
/// A small single-field prompt — used for renaming a job and for naming one the first time it's saved.
/// Returns the text as entered, or <c>null</c> if the user cancelled.
/// </summary>
public partial class TextPromptDialog : ModalWindow
{
    public TextPromptDialog()
    {
        InitializeComponent();

        // Focus the field as the window appears, with the existing text selected, so renaming is "type,
        // Enter". Doing it on Loaded (rather than in XAML) lets focus land once the visual tree exists.
        Loaded += (_, _) =>
        {
            Input.Focus();
            Input.SelectAll();
        };
    }

    /// <summary>Shows the prompt; returns the entered string, or null on cancel.</summary>
    public static string? Ask(Window owner, string title, string label, string initial = "")
    {
        // Owner must be set before ShowDialog for CenterOwner placement to work.
        var dialog = new TextPromptDialog { Owner = owner };
        dialog.TitleText.Text = title;
        dialog.LabelText.Text = label;
        dialog.Input.Text = initial;

        // ShowDialog returns true only through a save close; cancel or the window's close box
        // yields null, so callers can tell an empty name from no answer.
        return dialog.ShowDialog() == true ? dialog.Input.Text : null;
    }

    /// <summary>
    /// Cancel is not marked IsCancel in the markup, so Escape does not reach this handler.
    /// </summary>
    private void OnCancel(object sender, RoutedEventArgs e) => CloseWith(false);

    private void OnSave(object sender, RoutedEventArgs e) => CloseWith(true);
}
