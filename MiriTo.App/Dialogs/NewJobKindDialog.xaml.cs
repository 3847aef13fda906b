using System.Windows;
using System.Windows.Controls;

using MiriTo.App.ViewModels;

namespace MiriTo.App.Dialogs;

// Choosing what a new job backs up, asked after its name: databases on a server, or a directory
// of files.
public partial class NewJobKindDialog : ModalWindow
{
    /// <summary>
    /// Stays null unless a choice button was pressed.
    /// </summary>
    private NewJobKind? _choice;

    public NewJobKindDialog()
    {
        InitializeComponent();
        // Focus is set once the window is loaded, so Enter picks databases without a click first.
        Loaded += (_, _) => DatabasesChoice.Focus();
    }

    // The owner is passed explicitly by the caller.
    public static NewJobKind? Ask(Window owner)
    {
        var dialog = new NewJobKindDialog { Owner = owner };
        // Cancel or closing the window gives null, which callers treat as no new job.
        return dialog.ShowDialog() == true ? dialog._choice : null;
    }

    private void OnDatabases(object sender, RoutedEventArgs e) => Choose(NewJobKind.Databases);

    private void OnFiles(object sender, RoutedEventArgs e) => Choose(NewJobKind.Files);

    private void Choose(NewJobKind kind)
    {
        _choice = kind;
        CloseWith(true);
    }

    private void OnCancel(object sender, RoutedEventArgs e) => CloseWith(false);
}
