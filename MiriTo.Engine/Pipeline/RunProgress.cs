using MiriTo.Contracts;

namespace MiriTo.Engine.Pipeline;

/// <summary>
/// Carries a run's progress out of the engine toward the UI. This type writes entries into the
/// supplied <see cref="RunDto"/> and tells its listeners whenever the run changes.
/// </summary>
public sealed class RunProgress
{
    private readonly CancellationTokenSource _cancellation;
    /// <summary>
    /// Counts the lines added, and is changed only under _gate.
    /// </summary>
    private int _sequence;
    private readonly object _gate = new();

    public RunProgress(RunDto run, CancellationToken linkedTo = default)
    {
        Run = run;
        // A linked source lets either the caller's token or Cancel stop the run.
        _cancellation = CancellationTokenSource.CreateLinkedTokenSource(linkedTo);
    }

    public RunDto Run { get; }
    public CancellationToken Token => _cancellation.Token;
    public bool CancellationRequested => _cancellation.IsCancellationRequested;

    public event Action<RunProgress, LogLineDto?>? Changed;

    public void Log(LogLevel level, string text)
    {
        LogLineDto line;
        lock (_gate)
        {
            // The line is built and added under the lock, so concurrent callers cannot corrupt
            // Run.Log.
            line = new LogLineDto { Level = level, Text = text, TimestampUtc = DateTime.UtcNow };
            Run.Log.Add(line);
            _sequence++;
        }
        // A warning or error is also written down to the product's log, tagged with the job it
        // belongs to. This is the one place every run's own notes pass through.
        if (level >= LogLevel.Warning) Core.Diagnostics.AppLog.Warn($"[{Run.JobName}] {text}");
        // Listeners are notified outside the lock, so a slow handler does not hold up other
        // loggers.
        Changed?.Invoke(this, line);
    }

    /// <summary>
    /// Reads without the lock, so the value may trail a Log call running at the same time.
    /// </summary>
    public int NextSequence() => _sequence;

    public void SetPercent(int percent)
    {
        var bounded = Math.Clamp(percent, 0, 100);
        // A repeated value does not notify, which keeps frequent byte reports from flooding
        // listeners.
        if (Run.PercentComplete == bounded) return;
        Run.PercentComplete = bounded;
        Changed?.Invoke(this, null);
    }

    public void Complete(RunStatus status)
    {
        Run.Status = status;
        Run.FinishedUtc = DateTime.UtcNow;
        // Only a success forces 100; a failed or cancelled run keeps the percent it had reached.
        if (status == RunStatus.Succeeded) Run.PercentComplete = 100;
        Changed?.Invoke(this, null);
    }

    public void Cancel() => _cancellation.Cancel();

    /// <summary>
    /// Lets artifact/destination work report progress without knowing about run percentages.
    /// </summary>
    public IProgress<long> Slice(long expectedBytes, int fromPercent, int toPercent)
    {
        // With no expected size, reports are accepted and ignored.
        if (expectedBytes <= 0) return new Progress<long>();
        return new Progress<long>(transferred =>
        {
            var fraction = Math.Clamp((double)transferred / expectedBytes, 0d, 1d);
            // For example, 500 of 1000 bytes in a 20 to 60 slice gives 40; the result is
            // truncated, never rounded up.
            SetPercent((int)(fromPercent + ((toPercent - fromPercent) * fraction)));
        });
    }
}
