/*
 * Runs the mirito CLI as a child process against an agent started for each test, and checks its
 * exit codes and output. Jobs are saved over the pipe by SaveFileJobAsync, then the CLI lists,
 * backs up and restores them. The codes the tests expect are 0 for success, 6 when status finds a
 * problem, 3 for an unknown job or database, 1 for a refused command line and 2 when no agent
 * answers.
 */
using System.Text.Json;
using MiriTo.Contracts;

namespace MiriTo.Tests.Agent;

// The mirito CLI against a running agent, as an operator uses it.
public class CliTests
{
    static async Task<JobDto> SaveFileJobAsync(AgentProcess agent, string name, string source, string destination)
    {
        await agent.CallAsync<JobDto>(IpcMethod.SaveJob, new JobDto
        {
            Name = name,
            Connection = new ConnectionDto { Engine = DbEngine.Files, Server = Environment.MachineName },
            Databases = [name],
            Files = new FileSetDto { Name = name, Sources = [source], UseShadowCopy = false },
            Destinations = [new DestinationDto { Id = "folder", Kind = DestinationKind.LocalFolder, Target = destination }],
        });
        // SaveJob's own reply is not used: the job is read back by name, so saving two jobs with
        // one name would make Single throw.
        return (await agent.CallAsync<List<JobDto>>(IpcMethod.ListJobs)).Single(j => j.Name == name);
    }

    [Fact]
    public async Task Status_jobs_backup_and_restore_files()
    {
        using var agent = AgentProcess.Start();
        var status = agent.Cli("status", "--json");
        Assert.Equal(0, status.Code);
        using (var document = JsonDocument.Parse(status.Out))
        {
            Assert.Equal("Solo", document.RootElement.GetProperty("Licence").GetProperty("Edition").GetString());
            Assert.Equal(0, document.RootElement.GetProperty("Problems").GetArrayLength());
        }

        // The folder "sub" is created and its parent becomes the source, so the backup holds a
        // nested folder, and the file name with a space and an accented letter checks that such
        // names survive backup and restore.
        var source = Directory.CreateDirectory(Path.Combine(agent.Root, "source", "sub")).Parent!.FullName;
        File.WriteAllText(Path.Combine(source, "sub", "notes café.txt"), "first");
        await SaveFileJobAsync(agent, "Documents", source, Path.Combine(agent.Root, "backups"));

        var jobs = agent.Cli("jobs");
        Assert.Equal(0, jobs.Code);
        Assert.Contains("Documents", jobs.Out);
        // A job that has never run is a problem, so status now exits with the warning code.
        Assert.Equal(6, agent.Cli("status").Code);

        // "Doc" is only the start of "Documents", and the test expects the backup to find the job
        // from it.
        var backup = agent.Cli("backup", "Doc");
        Assert.True(backup.Code == 0, backup.Out + backup.Err);
        Assert.Contains("Succeeded", backup.Out);

        var target = Path.Combine(agent.Root, "restored");
        var restore = agent.Cli("restore-files", "Documents", "--to", target);
        Assert.True(restore.Code == 0, restore.Out + restore.Err);
        // The search covers every subfolder because the restored file may sit below the target
        // under its source path.
        var restored = Directory.GetFiles(target, "notes café.txt", SearchOption.AllDirectories);
        Assert.Equal("first", File.ReadAllText(Assert.Single(restored)));
    }

    [Fact]
    public async Task Refusals_have_their_exit_codes()
    {
        using var agent = AgentProcess.Start();
        var source = Directory.CreateDirectory(Path.Combine(agent.Root, "source")).FullName;
        await SaveFileJobAsync(agent, "Documents", source, Path.Combine(agent.Root, "backups"));

        // With no verb the CLI exits 1.
        Assert.Equal(1, agent.Cli().Code);
        Assert.Equal(3, agent.Cli("backup", "Nightly").Code);
        Assert.Equal(3, agent.Cli("backup", "Documents", "--database", "Sales").Code);
        Assert.Equal(1, agent.Cli("restore", "Documents", "--database", "Documents", "--as", "Copy").Code);
        // restore-files without --to is refused with 1.
        Assert.Equal(1, agent.Cli("restore-files", "Documents").Code);

        // Once the agent is stopped its pipe is gone, so the CLI exits 2 and says on stderr that
        // the agent is not running.
        agent.Stop();
        var (code, _, error) = agent.Cli("jobs");
        Assert.Equal(2, code);
        Assert.Contains("not running", error);
    }
}
