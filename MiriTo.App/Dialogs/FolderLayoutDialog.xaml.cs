/*
 * Lets the user edit the folder layout for one destination of a job. Each edit is validated, and
 * the dialog previews the path that a full backup of the job's first database would resolve to.
 * The preview hides credentials in the target and uses backslashes for local folder and network
 * share destinations. Saving writes the layout onto the destination, saves the job, and restores
 * the old value if saving throws.
 */
using MiriTo.App.ViewModels;
using MiriTo.Contracts;
using MiriTo.Core.Security;
using MiriTo.Core.Util;

namespace MiriTo.App.Dialogs;

/// <summary>
/// Folder layout for one destination of one job: where this job's archives go under
/// that destination, as a simulation — how it reads, and what it would resolve to for the
/// job's first database.
/// </summary>
public partial class FolderLayoutDialog : ModalWindow
{
    private readonly MainViewModel _model;
    private readonly JobDto _job;
    private readonly DestinationDto _destination;

    public FolderLayoutDialog(MainViewModel model, JobDto job, DestinationDto destination)
    {
        _model = model;
        _job = job;
        _destination = destination;

        InitializeComponent();
        Heading.Text = $"Folders on {destination.DisplayName}";
        Intro.Text = "Where this job's archives go under " + CredentialRedaction.Redact(destination.Target) + ". "
            + "Each destination has its own layout.";
        Variables.ItemsSource = RemoteLayout.Variables.Select(v => new { v.Token, v.Meaning }).ToList();
        // Setting Text raises OnLayoutChanged, so the error and preview are filled before the
        // window shows; a blank or missing layout starts from the default pattern.
        Layout.Text = string.IsNullOrWhiteSpace(destination.FolderLayout) ? "{job}/{database}" : destination.FolderLayout!;
    }

    private void OnLayoutChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
    {
        // TextChanged can fire during InitializeComponent, before the Example element exists; this
        // guard skips that call.
        if (Example == null) return;
        var problem = RemoteLayout.Problem(Layout.Text);
        Error.Text = problem;
        Error.Visibility = problem.Length > 0 ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;

        // A simulated example: the first configured database of this job.
        var database = _job.Databases.FirstOrDefault() ?? "Sales";
        // One timestamp feeds both the layout values and the file name, so the folder and the file
        // agree on the backup time.
        var when = System.DateTime.Now;
        ExampleCaption.Text = $"The next full backup of {database} would be stored as";
        if (problem.Length > 0)
        {
            Example.Text = "—";
            return;
        }
        var values = new LayoutValues(
            _job.Name,
            database,
            System.Environment.MachineName,
            RemoteLayout.ServerFolderName(_job.Connection.Server),
            RemoteLayout.EngineFolderName(_job.Connection.Engine),
            BackupKind.Full,
            when);
        // Produces a name of the form database_yyyyMMdd_HHmmss_full.zip, with the database name
        // made safe for a file name first.
        var file = $"{Paths.SafeFileName(database)}_{when:yyyyMMdd_HHmmss}_full.zip";
        var folder = RemoteLayout.RemotePath(Layout.Text, values, file);
        // Local folder and network share targets take Windows separators, so forward slashes in
        // the resolved folder are converted; every other kind keeps forward slashes.
        var separator = _destination.Kind is DestinationKind.LocalFolder or DestinationKind.NetworkShare ? "\\" : "/";
        // Trailing separators are trimmed from the root so joining it to the folder never doubles
        // them.
        var root = CredentialRedaction.Redact(_destination.Target).TrimEnd('/', '\\');
        Example.Text = separator == "\\" ? $"{root}\\{folder.Replace('/', '\\')}" : $"{root}/{folder}";
    }

    private void OnInsert(object sender, System.Windows.RoutedEventArgs e)
    {
        if (sender is not System.Windows.Controls.Button { Tag: string token }) return;
        var caret = Layout.CaretIndex;
        // Assigning Text moves the caret, so the caret is put back just past the inserted token.
        Layout.Text = Layout.Text.Insert(caret, token);
        Layout.CaretIndex = caret + token.Length;
        Layout.Focus();
    }

    private void OnReset(object sender, System.Windows.RoutedEventArgs e) => Layout.Text = "{job}/{database}";

    private void OnCancel(object sender, System.Windows.RoutedEventArgs e) => CloseWith(false);

    private async void OnSave(object sender, System.Windows.RoutedEventArgs e)
    {
        try
        {
            // An invalid layout makes Save do nothing; OnLayoutChanged is already showing the
            // error.
            if (RemoteLayout.Problem(Layout.Text).Length > 0) return;
            var layout = Layout.Text.Trim();
            // A blank or default layout is stored as null, which the constructor shows as the
            // default pattern.
            var value = layout.Length == 0 || layout == "{job}/{database}" ? null : layout;
            var previous = _destination.FolderLayout;
            _destination.FolderLayout = value;
            // If saving fails, the in-memory destination gets its old layout back; rethrowing
            // sends the error to the outer handler, which reports it and leaves the dialog open.
            try { await _model.SaveJobAsync(_job); }
            catch { _destination.FolderLayout = previous; throw; }
            CloseWith(true);
        }
        catch (System.Exception ex) { Shell.ReportError(ex); }
    }
}
