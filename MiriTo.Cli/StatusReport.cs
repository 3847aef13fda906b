namespace MiriTo.Cli;

/// <summary>
/// The machine's backup estate in one place: the agent service, the licence, the jobs, what is
/// exposed and what has never been protected, and the problems found.
/// </summary>
public sealed record StatusReport(
    string Machine,
    string Version,
    DateTime GeneratedUtc,
    StatusService Service,
    StatusLicence Licence,
    IReadOnlyList<StatusJob> Jobs,
    IReadOnlyList<StatusExposure> Exposure,
    IReadOnlyList<StatusUnprotected> Unprotected,
    IReadOnlyList<string> Problems)
{
    /// <summary>True only when exit 0 is the right answer: no problems of any kind.</summary>
    public bool Healthy => Problems.Count == 0;
}

/// <summary>
/// LastError is null when there is nothing to report. CliOut's null-ignoring options then leave it
/// out of JSON output.
/// </summary>
public sealed record StatusService(
    bool Running,
    DateTime StartedUtc,
    int ActiveRuns,
    string? LastError);
