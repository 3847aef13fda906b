namespace MiriTo.Engine.Pipeline;

/// <summary>
/// What one of the user's own commands did: whether it ran at all, its exit code, whether it was
/// stopped for running too long, and the last lines it printed when it failed.
/// </summary>
public sealed record CommandOutcome(bool Ran, int ExitCode, bool TimedOut, string Output)
{
    /// <summary>
    /// Exit code 0 without a timeout. A blank command, which is not run, reports 0 and so never
    /// stops the run; one that could not even be prepared reports -1.
    /// </summary>
    public bool Succeeded => !TimedOut && ExitCode == 0;
}
