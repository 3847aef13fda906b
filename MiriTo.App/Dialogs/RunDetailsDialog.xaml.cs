using System;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using MiriTo.App.ViewModels;
using MiriTo.Contracts;
using MiriTo.Core.Util;

namespace MiriTo.App.Dialogs;

public partial class RunDetailsDialog
{
    private readonly MainViewModel _model;
    /// <summary>The job whose run is on screen, which Run again starts.</summary>
    private readonly string? _jobId;

    /// <summary>Shows the run now on screen, following it as it streams.</summary>
    public RunDetailsDialog(MainViewModel model)
    {
        _model = model;
        InitializeComponent();
        DataContext = model;
        TitleText.Text = "Backup run — " + model.SelectedJob?.Name;
        _jobId = model.ActiveRun?.JobId ?? model.SelectedJob?.Id;
        // Queued on the dispatcher, so the scroll runs on the UI thread after the change is
        // handled. The handler goes when the window does, so the model holds no closed window.
        System.Collections.Specialized.NotifyCollectionChangedEventHandler scroll = (_, _) => Dispatcher.BeginInvoke(
            new Action(() => ConsoleScroll.ScrollToEnd()));
        model.RunLog.CollectionChanged += scroll;
        Closed += (_, _) => model.RunLog.CollectionChanged -= scroll;
    }

    /// <summary>Shows a run the history list selected, read in full.</summary>
    public RunDetailsDialog(MainViewModel model, RunDto run)
    {
        _model = model;
        InitializeComponent();
        TitleText.Text = "Backup run — " + run.JobName;
        _jobId = run.JobId;
        // Loads once the window is shown. A null reply falls back to the summary row passed in.
        Loaded += async (_, _) => await LoadAsync(run);
    }

    private async System.Threading.Tasks.Task LoadAsync(RunDto run)
    {
        try
        {
            var full = await _model.Client.CallAsync<RunDto?>(
                "run.get", new IdRequest { Id = run.Id }) ?? run;
            var view = new RunViewModel(full);
            DataContext = view;
            TitleText.Text = view.Title;
        }
        catch (Exception exception)
        {
            // On failure the summary row is shown, so the window is not left empty.
            DataContext = new RunViewModel(run);
            Shell.ReportError(exception);
        }
    }

    private void OnRunAgain(object sender, RoutedEventArgs e)
    {
        // The run's own job starts, which from History need not be the job selected in the window.
        var job = _model.Jobs.FirstOrDefault(j => j.Id == _jobId);
        if (job is null)
        {
            Toast.Text = "The job of this run no longer exists.";
            return;
        }
        _model.SelectedJob = job;
        _model.RunNowCommand.Execute(null);
        Toast.Text = "";
    }

    private void OnCopyLog(object sender, RoutedEventArgs e)
    {
        // The live constructor binds to the main model, not a RunViewModel, so this falls back to
        // its log.
        var log = (DataContext as RunViewModel)?.RunLog ?? _model.RunLog;
        var text = string.Join(Environment.NewLine,
            log.Select(l => $"[{l.TimestampUtc.ToLocalTime():HH:mm:ss}] {l.Text}"));
        try
        {
            Clipboard.SetText(text);
            Toast.Text = "✓ Log copied to clipboard";
        }
        catch (Exception exception)
        {
            Toast.Foreground = Format.Bad;
            Toast.Text = exception.Message;
        }
    }

    private void OnOpenFolder(object sender, RoutedEventArgs e)
    {
        try
        {
            Process.Start(new ProcessStartInfo(Paths.LogFolder) { UseShellExecute = true });
            Toast.Text = "";
        }
        catch (Exception exception) { Shell.ReportError(exception); }
    }

    private void OnClose(object sender, RoutedEventArgs e) => CloseWith(false);
}
