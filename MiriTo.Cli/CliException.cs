namespace MiriTo.Cli;

/// <summary>
/// A failure with a documented exit code, reported as one readable line rather than a stack trace.
/// Under <c>--json</c> no error document is written on standard out, where a tool reading that
/// stream would mistake the failure for an empty result.
/// </summary>
public sealed class CliException : Exception
{
    /// <summary>
    /// ExitCode reaches the process unchanged through CliRunner. Code 1 is used for an empty or
    /// ambiguous job name and for the wrong job kind.
    /// </summary>
    public CliException(int exitCode, string message) : base(message) { ExitCode = exitCode; }

    /// <summary>The documented exit code: 2 not connected, 3 refused, 4 agent said no, 5 run failed.</summary>
    public int ExitCode { get; }
}
