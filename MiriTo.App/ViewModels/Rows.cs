using System.Collections.ObjectModel;
using MiriTo.Contracts;
using MiriTo.Core.Security;

namespace MiriTo.App.ViewModels;

/// <summary>One line of the job's schedule card: what runs, how often, and whether it is on.</summary>
public sealed record ScheduleRow(string Label, string Value, bool Enabled);

/// <summary>One line of the job's destinations card, with the target shown without its credentials.</summary>
public sealed record DestinationRow(DestinationDto Destination)
{
    public string Name => Destination.DisplayName;

    public string Target => CredentialRedaction.Redact(Destination.Target);

    public bool Enabled => Destination.Enabled;
}

/// <summary>A finished or running run read in full, for the details window.</summary>
public sealed class RunViewModel
{
    public RunViewModel(RunDto run)
    {
        Run = run;
        RunLog = new ObservableCollection<LogLineDto>(run.Log);
    }

    public RunDto Run { get; }

    public string Title => $"{(Run.IsDrill ? "Restore drill" : "Backup run")} — {Run.JobName} · {Format.When(Run.StartedUtc)} · {Run.Status}";

    public ObservableCollection<LogLineDto> RunLog { get; }
}
