using System.Diagnostics;
using MiriTo.Contracts;

namespace MiriTo.Tests.Agent;

// The agent as it starts: its host, the scheduler and the pipe server.
public class AgentTests
{
    static IpcRequest LongPoll() => AgentProcess.Connection.Request(IpcMethod.WaitForChange,
        new WaitForChangeRequest { SinceRevision = long.MaxValue, TimeoutMs = 60_000 });

    [Fact]
    public async Task Serves_the_pipe_from_its_home_and_stops_with_a_long_poll_in_flight()
    {
        using var agent = AgentProcess.Start();
        var status = await agent.CallAsync<AgentStatusDto>(IpcMethod.GetStatus);
        Assert.True(status.ServiceRunning);
        Assert.True(File.Exists(Path.Combine(agent.Home, "mirito.db")));

        // A long poll on one connection holds up no other caller.
        using var waiting = agent.Connect();
        await waiting.SendAsync(LongPoll());
        var pending = waiting.ReadAsync();
        var watch = Stopwatch.StartNew();
        Assert.Empty(await agent.CallAsync<List<JobDto>>(IpcMethod.ListJobs));
        Assert.True(watch.Elapsed < TimeSpan.FromSeconds(10));
        Assert.False(pending.IsCompleted);

        // Shutting down ends the wait at once instead of after its minute.
        Assert.True(agent.Stop() < TimeSpan.FromSeconds(20));
        await pending.WaitAsync(TimeSpan.FromSeconds(5));
    }

    [Fact]
    public async Task Answers_each_connection_in_order_and_refuses_an_oversized_line()
    {
        using var agent = AgentProcess.Start();
        using (var connection = agent.Connect())
        {
            var requests = new[] { IpcMethod.ListJobs, IpcMethod.GetStatus, IpcMethod.GetLicence, "no.such.method" }
                .Select(m => AgentProcess.Connection.Request(m)).ToList();
            foreach (var request in requests) await connection.SendAsync(request);
            foreach (var request in requests)
            {
                var response = (await connection.ReadAsync())!;
                Assert.Equal(request.Id, response.Id);
                Assert.Equal(request.Method != "no.such.method", response.Ok);
            }
        }

        using (var connection = agent.Connect())
        {
            // The agent stops reading at the limit and closes, so the end of the line may not get through.
            try { await connection.SendLineAsync(new string('x', 4 * 1024 * 1024 + 1)); } catch (IOException) { }
            var refusal = (await connection.ReadAsync())!;
            Assert.False(refusal.Ok);
            Assert.Contains("larger than 4 MB", refusal.Error);
        }
        // The agent goes on serving.
        Assert.True((await agent.CallAsync<AgentStatusDto>(IpcMethod.GetStatus)).ServiceRunning);
    }

    [Fact]
    public void Service_verbs_are_refused_off_Windows()
    {
        if (OperatingSystem.IsWindows()) return;
        using var agent = new AgentProcess();
        Directory.CreateDirectory(agent.Home);
        foreach (var verb in new[] { new[] { "install" }, ["start"], ["grant", "someone"] })
        {
            var (code, _, error) = agent.Run("MiriTo.Agent.dll", verb);
            Assert.Equal(2, code);
            Assert.Contains("only on Windows", error);
        }
    }
}
