/*
 * Puts the console in the notification area as a Windows Forms icon whose menu opens the console
 * or exits it, and whose double-click or balloon click also opens the console. It listens to the
 * view model's run-completed event and shows a five-second balloon for each finished run. Dispose
 * removes that subscription and hides the icon.
 */
using MiriTo.App.ViewModels;
using MiriTo.Contracts;
using WinForms = System.Windows.Forms;

namespace MiriTo.App;

/// <summary>
/// The console's icon in the notification area: it opens the window (which closing only hides),
/// is the way to exit, and tells of each run that finishes.
/// </summary>
public sealed class TrayIcon : IDisposable
{
    private readonly MainViewModel _viewModel;
    private readonly WinForms.NotifyIcon _icon;

    public TrayIcon(App app, MainViewModel viewModel)
    {
        _viewModel = viewModel;
        var menu = new WinForms.ContextMenuStrip();
        menu.Items.Add("Open MiriTo Backup", null, (_, _) => app.ShowConsole());
        menu.Items.Add(new WinForms.ToolStripSeparator());
        menu.Items.Add("Exit", null, (_, _) => app.ExitApplication());

        _icon = new WinForms.NotifyIcon
        {
            Text = "MiriTo Backup",
            Icon = AppIcon(),
            ContextMenuStrip = menu,
            Visible = true,
        };
        _icon.DoubleClick += (_, _) => app.ShowConsole();
        _icon.BalloonTipClicked += (_, _) => app.ShowConsole();
        _viewModel.RunCompleted += OnRunCompleted;
    }

    /// <summary>The executable's own icon; Windows' application icon when it has none.</summary>
    private static System.Drawing.Icon AppIcon()
    {
        try
        {
            if (Environment.ProcessPath is { } path && System.Drawing.Icon.ExtractAssociatedIcon(path) is { } icon)
                return icon;
        }
        catch (Exception)
        {
            // Falls through to the stock icon.
        }
        return System.Drawing.SystemIcons.Application;
    }

    private void OnRunCompleted(RunDto run)
    {
        // Only Succeeded and Failed get their own icon; Warning, Cancelled and any other status
        // show the warning icon.
        var tip = run.Status switch
        {
            RunStatus.Succeeded => WinForms.ToolTipIcon.Info,
            RunStatus.Failed => WinForms.ToolTipIcon.Error,
            _ => WinForms.ToolTipIcon.Warning,
        };
        // Drill is checked before backup, so a drill flagged as a backup run still reads "Restore
        // drill". A drill of job "Nightly" that succeeded shows "Restore drill of Nightly
        // finished." with the info icon.
        var what = run.IsDrill ? "Restore drill" : run.IsBackupRun ? "Backup" : run.DestinationSummary;
        // Any status not listed, Failed included, reads "failed".
        var outcome = run.Status switch
        {
            RunStatus.Succeeded => "finished",
            RunStatus.Warning => "finished with warnings",
            RunStatus.Cancelled => "was cancelled",
            _ => "failed",
        };
        var text = $"{what} of {run.JobName} {outcome}.";
        _icon.ShowBalloonTip(5000, "MiriTo Backup", text, tip);
    }

    public void Dispose()
    {
        // Unsubscribing first stops a run that finishes during teardown from showing a balloon on
        // a disposed icon.
        _viewModel.RunCompleted -= OnRunCompleted;
        _icon.Visible = false;
        _icon.ContextMenuStrip?.Dispose();
        _icon.Dispose();
    }
}
