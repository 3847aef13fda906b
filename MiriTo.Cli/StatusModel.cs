/*
 * Builds the status report from agent, licence, job, recovery and readiness data.
 * StatusBuilder.Build first gathers problem sentences, then flattens each input into plain records
 * of strings, numbers and times. Healthy depends only on whether any problem was found. A missing
 * licence, recovery report or readiness report is tolerated and yields defaults or empty lists.
 */
using MiriTo.Contracts;

namespace MiriTo.Cli;

/// <summary>The whole picture <c>brarevel status</c> renders.</summary>
public sealed record StatusReport(
    string Machine,
    string AgentVersion,
    DateTime CheckedUtc,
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

public sealed record StatusService(bool ServiceRunning, DateTime? StartedUtc, int ActiveRuns, string? LastError);

public sealed record StatusLicence(string Edition, string? Holder, DateTime? ExpiresUtc, bool InGrace);

/// <summary>One job, reduced to what a person needs to judge it.</summary>
public sealed record StatusJob(
    string Id,
    string Name,
    bool Enabled,
    int Databases,
    int Destinations,
    DateTime? LastRunUtc,
    string LastStatus,
    DateTime? NextRunUtc,
    string NextRunKind,
    string? Engine,
    string? FileSet);

public sealed record StatusExposure(
    string Job,
    string Database,
    DateTime? LastGoodBackupUtc,
    double? ExposureHours,
    double? MeasuredRestoreMinutes,
    string LastDrillResult);

public sealed record StatusUnprotected(string Server, string Database, string SeenBy, DateTime SeenUtc);

public static class StatusBuilder
{
    public static StatusReport Build(
        string machine,
        DateTime nowUtc,
        AgentStatusDto agent,
        LicenceDto? licence,
        IReadOnlyList<JobDto> jobs,
        RecoveryReportDto? recovery,
        ReadinessReportDto? readiness)
    {
        // Problems are added in a fixed order: service state, last error, enabled jobs,
        // unprotected databases, then the licence message. Any single entry makes Healthy false.
        var problems = new List<string>();
        if (!agent.ServiceRunning) problems.Add("The agent service is not running.");
        if (!string.IsNullOrWhiteSpace(agent.LastError)) problems.Add(agent.LastError!);
        // Disabled jobs are skipped entirely, so a disabled job that never ran or that failed
        // raises no problem.
        foreach (var job in jobs.Where(j => j.Enabled))
        {
            // A job that has never run reports only that fact, and continue skips its status
            // check.
            if (job.LastRunUtc is null) { problems.Add($"\"{job.Name}\" has never run."); continue; }
            if (job.LastStatus is RunStatus.Failed or RunStatus.Cancelled)
                problems.Add($"\"{job.Name}\" last finished as {job.LastStatus}.");
        }
        // A null readiness report adds nothing here, the same as an empty unprotected list.
        foreach (var dark in readiness?.Unprotected ?? [])
            problems.Add($"Nothing is backing up {dark.DatabaseName} on {dark.Server}.");
        // Only a licence with a non-empty message adds a problem; a null licence adds none.
        if (licence is { } l && !string.IsNullOrEmpty(l.Message)) problems.Add(l.Message);

        // With no licence, the edition defaults to Solo and grace to false. Exposure hours and
        // restore minutes stay null when those spans are absent.
        return new StatusReport(
            machine,
            agent.Version,
            nowUtc,
            new StatusService(agent.ServiceRunning, agent.StartedUtc, agent.ActiveRuns, agent.LastError),
            new StatusLicence(licence?.Edition ?? "Solo", licence?.Holder, licence?.ExpiresUtc, licence?.InGrace ?? false),
            jobs.Select(JobOf).ToList(),
            (recovery?.Databases ?? []).Select(d => new StatusExposure(
                d.JobName,
                d.DatabaseName,
                d.LastGoodBackupUtc,
                d.Exposure?.TotalHours,
                d.MeasuredRestore?.TotalMinutes,
                d.LastDrillResult.ToString())).ToList(),
            (readiness?.Unprotected ?? []).Select(u =>
                new StatusUnprotected(u.Server, u.DatabaseName, u.SeenByJobName, u.SeenUtc)).ToList(),
            problems);
    }

    /// <summary>
    /// A file job reports zero databases and puts its file set name in FileSet. A database job
    /// reports its database count and a null file set. Enum values are turned into strings.
    /// </summary>
    public static StatusJob JobOf(JobDto job) => new(
        job.Id,
        job.Name,
        job.Enabled,
        job.IsFileJob ? 0 : job.Databases.Count,
        job.Destinations.Count,
        job.LastRunUtc,
        job.LastStatus.ToString(),
        job.NextRunUtc,
        job.NextRunKind.ToString(),
        job.EngineLabel,
        job.IsFileJob ? job.Files.Name : null);

    /// <summary>What one column covers, in the words a person would use. A file job folds
    /// its file set name in; a database job folds in its count.</summary>
    public static string Covers(JobDto job)
    {
        if (job.IsFileJob)
            return $"files: {job.Files.Name}";
        // For example, one database gives "1 database", three give "3 databases", and zero gives
        // "0 databases".
        return $"{job.Databases.Count} database{(job.Databases.Count == 1 ? "" : "s")}";
    }
}
