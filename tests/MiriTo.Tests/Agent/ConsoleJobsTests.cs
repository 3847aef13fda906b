/*
 * Starts an agent with one successful full backup of a small file set, fetches over the pipe what
 * the console loads, and feeds it to Core's OverviewCalculator and to EvidenceBuilder and
 * EvidenceRenderer. The tests then check the computed counts and the rendered HTML against that
 * single run. Each test starts its own agent and disposes it through a using on the tuple the
 * helper returns.
 */
using System.Net;
using MiriTo.Contracts;
using MiriTo.Core.Analytics;
using MiriTo.Core.Compliance;
using MiriTo.Core.Updates;

namespace MiriTo.Tests.Agent;

// The console's two jobs that compute in Core, from the calls its view model makes
// (MainViewModel.ReloadAsync and RefreshOverview, ExportEvidenceAsync) to an agent with one
// catalogued backup of a file set.
public class ConsoleJobsTests
{
    /// <summary>
    /// The returned agent is not disposed here; the caller owns it and must dispose it.
    /// </summary>
    static async Task<(AgentProcess Agent, JobDto Job)> AgentWithOneBackupAsync()
    {
        var agent = AgentProcess.Start();
        var source = Directory.CreateDirectory(Path.Combine(agent.Root, "Ledger")).FullName;
        File.WriteAllText(Path.Combine(source, "2026.csv"), "date,amount\n2026-01-02,12.50\n");
        var job = await agent.CallAsync<JobDto>(IpcMethod.SaveJob, new JobDto
        {
            Name = "Ledger files",
            Connection = new ConnectionDto { Engine = DbEngine.Files, Server = Environment.MachineName },
            Databases = ["Ledger"],
            Files = new FileSetDto { Name = "Ledger", Sources = [source], UseShadowCopy = false },
            Destinations = [new DestinationDto { Kind = DestinationKind.LocalFolder, Target = Path.Combine(agent.Root, "backups") }],
        });
        // RunNow can answer while the run is still Running, so GetRun is polled every 200 ms for
        // up to 60 s; a run still Running at the deadline fails the Succeeded assert below.
        var run = await agent.CallAsync<RunDto>(IpcMethod.RunNow, new RunNowRequest { JobId = job.Id, Kind = BackupKind.Full });
        var deadline = DateTime.UtcNow.AddSeconds(60);
        while (run.Status == RunStatus.Running && DateTime.UtcNow < deadline)
        {
            await Task.Delay(200);
            run = await agent.CallAsync<RunDto>(IpcMethod.GetRun, new IdRequest { Id = run.Id });
        }
        Assert.Equal(RunStatus.Succeeded, run.Status);
        return (agent, job);
    }

    [Fact]
    public async Task The_overview_is_computed_from_what_the_console_loads()
    {
        var (agent, job) = await AgentWithOneBackupAsync();
        // Binding the agent to a using disposes it, and deletes its folder, when the test ends.
        using var _ = agent;
        var settings = await agent.CallAsync<SettingsDto>(IpcMethod.GetSettings);
        var jobs = await agent.CallAsync<List<JobDto>>(IpcMethod.ListJobs);
        // A limit of 500 is far above the one run this agent has, so the history is complete.
        var history = await agent.CallAsync<List<RunDto>>(IpcMethod.GetHistory, new HistoryQuery { Limit = 500 });
        var recovery = await agent.CallAsync<RecoveryReportDto>(IpcMethod.GetRecovery);
        var readiness = await agent.CallAsync<ReadinessReportDto>(IpcMethod.GetReadiness);

        var overview = OverviewCalculator.Compute(jobs, history, DateTime.UtcNow,
            archivesEncrypted: settings.EncryptArchives,
            archivePasswordSaved: settings.ArchivePasswordSavedUtc is not null,
            drills: recovery.Drills, posture: recovery.Databases,
            readiness: readiness.Checks, unprotected: readiness.Unprotected);

        // One file job and one successful run with none failed give a success rate of 1 out of 1,
        // that is 100.
        Assert.Equal((1, 1, 1, 0), (overview.Jobs, overview.FileSets, overview.Succeeded, overview.Failed));
        Assert.Equal(100d, overview.SuccessRate);
        Assert.True(overview.BytesInWindow > 0);
        Assert.NotNull(overview.LastSuccessUtc);
        var line = Assert.Single(overview.JobLines);
        Assert.Equal((job.Id, "Ledger files", RunStatus.Succeeded), (line.JobId, line.Name, line.LastStatus));
        // The one run falls in exactly one day of the activity, so the days sum to 1.
        Assert.Equal(1, overview.Activity.Sum(d => d.Succeeded));
    }

    [Fact]
    public async Task The_evidence_report_names_the_job_and_every_control()
    {
        var (agent, job) = await AgentWithOneBackupAsync();
        using var _ = agent;
        var jobs = await agent.CallAsync<List<JobDto>>(IpcMethod.ListJobs);
        var runs = await agent.CallAsync<List<RunDto>>(IpcMethod.GetHistory, new HistoryQuery { Limit = 5000 });
        var artifacts = new List<ArtifactDto>();
        // ListArtifacts takes one job id, so the artifacts are gathered job by job.
        foreach (var j in jobs)
            artifacts.AddRange(await agent.CallAsync<List<ArtifactDto>>(IpcMethod.ListArtifacts, new IdRequest { Id = j.Id }));
        var recovery = await agent.CallAsync<RecoveryReportDto>(IpcMethod.GetRecovery);

        var pack = EvidenceBuilder.Build(jobs, runs, artifacts, DateTime.UtcNow,
            Environment.MachineName, InstallContext.CurrentVersion, 90, recovery.Drills);
        var html = EvidenceRenderer.Render(pack);

        Assert.NotEmpty(artifacts);
        var activity = Assert.Single(pack.Jobs);
        Assert.Equal(("Ledger files", 1, 0), (activity.JobName, activity.Succeeded, activity.Failed));
        // The names are HTML-encoded before the search because the renderer writes them encoded,
        // so a raw name with special characters would not be found.
        Assert.Contains(WebUtility.HtmlEncode(job.Name), html);
        Assert.NotEmpty(pack.Controls);
        // Every control's requirement must appear in the page, not only some of them.
        Assert.All(pack.Controls, c => Assert.Contains(WebUtility.HtmlEncode(c.Requirement), html));
        // No drill has proven anything yet, so the report says so rather than coming out clean.
        Assert.False(pack.Clean);
    }
}
