/*
 * Parses the operator's verb, runs it against the agent over its pipe, and returns an exit code.
 * The top-level code maps the lowercased first argument to a verb function and hands it to
 * CliRunner. Each verb opens its own PipeClient, asks the agent for what it needs, and writes
 * through a CliOut built from the --json flag. Backup, restore and restore-files ask the agent to
 * start a run, then pass its id to Wait. Wait polls the agent until the run ends and returns the
 * exit code RunWaiter derives from that run.
 */
using MiriTo.Cli;
using MiriTo.Contracts;

// mirito — the operator's command line over the agent's pipe.
//
//     mirito status [--json]
//     mirito jobs [--json]
//     mirito backup <job> [--database NAME]... [--json]
//     mirito restore <job> --database NAME --as NEWNAME [--json]
//     mirito restore-files <job> --to DIR | --original [--json]
//
// Exit codes are those of ExitCode: 0 ok, 1 usage, 2 no agent, 3 not found, 4 refused, 5 failed,
// 6 warning, 7 cancelled, 8 timed out, 9 defect.

// A run the CLI started is waited for until it ends; Ctrl+C stops the wait, not the run.
var noDeadline = TimeSpan.FromDays(365);

// A missing first argument gives null here and falls to the default arm, the same as an unknown
// verb.
Func<CliArgs, CancellationToken, Task<int>>? verb = args.FirstOrDefault()?.ToLowerInvariant() switch
{
    "status" => Status,
    "jobs" => Jobs,
    "backup" => Backup,
    "restore" => Restore,
    "restore-files" => RestoreFiles,
    _ => null,
};
if (verb is null)
{
    CliOut.Error("Usage: mirito status | jobs | backup <job> [--database NAME]... | " +
                 "restore <job> --database NAME --as NEWNAME | restore-files <job> --to DIR | --original   [--json]");
    return ExitCode.Usage;
}
return await CliRunner.InvokeAsync(args, verb);

async Task<int> Status(CliArgs a, CancellationToken ct)
{
    var output = new CliOut(a.Json);
    await using var client = await PipeClient.OpenAsync(ct);
    // A null agent status is replaced by an empty DTO, while licence, recovery and readiness are
    // passed to StatusBuilder even when null.
    var agent = await client.CallAsync<AgentStatusDto>(IpcMethod.GetStatus, null, ct) ?? new AgentStatusDto();
    var licence = await client.CallAsync<LicenceDto>(IpcMethod.GetLicence, null, ct);
    var jobs = await client.CallAsync<List<JobDto>>(IpcMethod.ListJobs, null, ct) ?? [];
    var recovery = await client.CallAsync<RecoveryReportDto>(IpcMethod.GetRecovery, null, ct);
    var readiness = await client.CallAsync<ReadinessReportDto>(IpcMethod.GetReadiness, null, ct);
    var report = StatusBuilder.Build(Environment.MachineName, DateTime.UtcNow, agent, licence, jobs, recovery, readiness);

    output.Document(report);
    output.Line($"MiriTo Backup {report.AgentVersion} on {report.Machine}, {report.Licence.Edition} edition");
    output.Line($"Agent: {(report.Service.ServiceRunning ? "running" : "not running")}, {report.Service.ActiveRuns} active run(s)");
    foreach (var job in report.Jobs)
        output.Line($"  {job.Name}: last {job.LastStatus} {CliOut.When(job.LastRunUtc)}, next {job.NextRunKind} {CliOut.When(job.NextRunUtc)}");
    foreach (var problem in report.Problems)
        output.Line($"! {problem}");
    output.Line(report.Healthy ? "Healthy." : $"{report.Problems.Count} problem(s).");
    // An unhealthy report still prints in full but exits with Warning (6), so scripts can tell it
    // from a failure.
    return report.Healthy ? ExitCode.Ok : ExitCode.Warning;
}

async Task<int> Jobs(CliArgs a, CancellationToken ct)
{
    var output = new CliOut(a.Json);
    await using var client = await PipeClient.OpenAsync(ct);
    var jobs = await client.CallAsync<List<JobDto>>(IpcMethod.ListJobs, null, ct) ?? [];
    // The JSON document holds the StatusBuilder projection of each job, not the raw DTOs the text
    // lines use.
    output.Document(jobs.Select(StatusBuilder.JobOf).ToList());
    foreach (var job in jobs)
        output.Line($"{job.Name}  ({job.Id})  {StatusBuilder.Covers(job)}  last {job.LastStatus} {CliOut.When(job.LastRunUtc)}  next {CliOut.When(job.NextRunUtc)}{(job.Enabled ? "" : "  [disabled]")}");
    if (jobs.Count == 0)
        output.Line("There are no backup jobs on this machine yet.");
    return ExitCode.Ok;
}

async Task<int> Backup(CliArgs a, CancellationToken ct)
{
    var output = new CliOut(a.Json);
    await using var client = await PipeClient.OpenAsync(ct);
    var job = await FindJob(client, a, ct);
    // Every repeated --database value is collected, and the list may be empty when none is given.
    var databases = a.All("--database").ToList();
    JobLookup.RequireDatabases(job, databases);
    var run = await client.CallAsync<RunDto>(IpcMethod.RunNow, new RunNowRequest { JobId = job.Id, Databases = databases }, ct)
              ?? throw new CliException(ExitCode.Failed, "The agent did not start the run.");
    output.Note($"Backing up \"{job.Name}\"…");
    return await Wait(client, IpcMethod.GetRun, run, output, ct);
}

async Task<int> Restore(CliArgs a, CancellationToken ct)
{
    var output = new CliOut(a.Json);
    var database = a.Value("--database");
    var newName = a.Value("--as");
    // Both options are checked before the pipe is opened, so a missing one exits with Usage even
    // when no agent is running.
    if (string.IsNullOrWhiteSpace(database) || string.IsNullOrWhiteSpace(newName))
        throw new CliException(ExitCode.Usage, "Usage: mirito restore <job> --database NAME --as NEWNAME");
    await using var client = await PipeClient.OpenAsync(ct);
    var job = await FindJob(client, a, ct);
    JobLookup.RequireDatabaseJob(job);
    JobLookup.RequireDatabases(job, [database]);
    var request = new RestoreRequestDto
    {
        JobId = job.Id,
        DatabaseName = database,
        Mode = RestoreMode.AsNewDatabase,
        NewDatabaseName = newName,
    };
    var run = await client.CallAsync<RunDto>(IpcMethod.Restore, request, ct)
              ?? throw new CliException(ExitCode.Failed, "The agent did not start the restore.");
    output.Note($"Restoring {database} from \"{job.Name}\" as {newName}…");
    // Database restores and file restores are both polled through GetRestore; only backups use
    // GetRun.
    return await Wait(client, IpcMethod.GetRestore, run, output, ct);
}

async Task<int> RestoreFiles(CliArgs a, CancellationToken ct)
{
    var output = new CliOut(a.Json);
    var target = a.Value("--to");
    var original = a.Has("--original");
    // Exactly one of the two must be given. With neither, true == true throws; with both, false ==
    // false throws; with only --to, false == true passes.
    if (string.IsNullOrWhiteSpace(target) == !original)
        throw new CliException(ExitCode.Usage, "Usage: mirito restore-files <job> --to DIR | --original");
    await using var client = await PipeClient.OpenAsync(ct);
    var job = await FindJob(client, a, ct);
    JobLookup.RequireFileJob(job);
    var request = new FileRestoreRequestDto
    {
        JobId = job.Id,
        ToOriginalLocation = original,
        TargetFolder = original ? "" : Path.GetFullPath(target!),
    };
    var run = await client.CallAsync<RunDto>(IpcMethod.RestoreFiles, request, ct)
              ?? throw new CliException(ExitCode.Failed, "The agent did not start the restore.");
    output.Note($"Restoring the files of \"{job.Name}\" {(original ? "to where they came from" : $"to {request.TargetFolder}")}…");
    return await Wait(client, IpcMethod.GetRestore, run, output, ct);
}

async Task<JobDto> FindJob(PipeClient client, CliArgs a, CancellationToken ct)
{
    var jobs = await client.CallAsync<List<JobDto>>(IpcMethod.ListJobs, null, ct) ?? [];
    // With no job argument, an empty string reaches Resolve, which then decides whether it fails.
    return JobLookup.Resolve(jobs, a.Positional.FirstOrDefault() ?? "");
}

async Task<int> Wait(PipeClient client, string method, RunDto started, CliOut output, CancellationToken ct)
{
    // The wait uses the 365-day noDeadline, so in practice only the run ending or ct stops it.
    var (run, exit) = await RunWaiter.WaitAsync(client, method, started.Id, noDeadline, output, ct);
    output.Document(run);
    // The duration is printed only once the run has a finish time; an unfinished run shows just
    // its status.
    output.Line($"{run.JobName}: {run.Status}{(run.FinishedUtc is { } end ? $" after {CliOut.Duration(end - run.StartedUtc)}" : "")}");
    RunWaiter.PrintTail(run, output);
    return exit;
}
