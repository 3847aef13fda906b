using MiriTo.Contracts;

namespace MiriTo.Cli;

/// <summary>
/// Waits for a run the CLI itself just started, and turns its ending into an exit code.
///
/// Polls on <see cref="Interval"/> rather than subscribing: long backups can sit at the same
/// percentage for an hour, so a quiet stretch is the normal steady state of the run this waiter
/// exists to watch.
/// </summary>
public static class RunWaiter
{
    private static readonly TimeSpan Interval = TimeSpan.FromSeconds(2);

    public static async Task<(RunDto Run, int ExitCode)> WaitAsync(
        PipeClient client, string? method, string runId, TimeSpan timeout,
        CliOut output, CancellationToken ct)
    {
        // The deadline is checked only after a poll that still shows Running. A run that ends just
        // past the deadline still reports its real ending, and the wait can overrun by one
        // interval plus one call.
        var deadline = DateTime.UtcNow + timeout;
        RunDto? run = null;
        // Starting at -1 makes the first poll always print, even at 0%.
        var lastPercent = -1;

        while (true)
        {
            run = await client.CallAsync<RunDto>(method, new IdRequest { Id = runId }, ct).ConfigureAwait(false)
                  ?? throw new CliException(3, "That run is no longer on this machine.");

            if (run.Status != RunStatus.Running)
                break;

            // The percentage is shown once per change, on standard error, so that under --json
            // standard out still carries exactly one JSON value.
            if (run.PercentComplete != lastPercent)
            {
                lastPercent = run.PercentComplete;
                output.Note($"  {run.PercentComplete,3}%  {run.JobName}");
            }

            // Exit 8 on timeout. The run is left going on the agent.
            if (DateTime.UtcNow >= deadline)
                return (run, 8);

            await Task.Delay(Interval, ct).ConfigureAwait(false);
        }

        // Each ending has its own exit code, so a scheduled job can tell them apart without
        // reading the log.
        return (run, ExitOf(run.Status));
    }

    /// <summary>
    /// Any status not listed maps to 8, the same code as a timeout.
    /// </summary>
    public static int ExitOf(RunStatus status) => status switch
    {
        RunStatus.Succeeded => 0,
        RunStatus.Warning => 6,
        RunStatus.Failed => 5,
        RunStatus.Cancelled => 7,
        _ => 8,
    };

    /// <summary>
    /// The tail of the run's own log, printed after the result, because the vendor's refusals are
    /// the most useful text a failed backup produces.
    /// </summary>
    public static void PrintTail(RunDto run, CliOut output, int lines = 12)
    {
        // An empty log prints nothing, not even the blank separator line.
        if (run.Log.Count == 0)
            return;

        output.Note("");
        // A log shorter than the requested count prints whole.
        foreach (var entry in run.Log.TakeLast(lines))
            output.Note($"  {entry.TimestampUtc.ToLocalTime():HH:mm:ss}  {entry.Text}");
    }
}
