using FirebirdSql.Data.FirebirdClient;
using MiriTo.Contracts;
using MiriTo.Engine.Providers;

namespace MiriTo.Tests.Agent;

// Database jobs through the agent's pipe, on the MariaDB, PostgreSQL and Firebird servers tests/run.sh
// starts (MIRITO_TEST_MARIADB, MIRITO_TEST_POSTGRES, MIRITO_TEST_FIREBIRD), with a local folder destination (issue 15).
public class DatabaseJobTests
{
    readonly string tag = Guid.NewGuid().ToString("N")[..8];

    static (ConnectionDto Connection, string Password, string Folder) Server(DbEngine engine)
    {
        var variable = engine switch
        {
            DbEngine.MySql => "MIRITO_TEST_MARIADB",
            DbEngine.PostgreSql => "MIRITO_TEST_POSTGRES",
            _ => "MIRITO_TEST_FIREBIRD",
        };
        var value = Environment.GetEnvironmentVariable(variable);
        if (string.IsNullOrEmpty(value))
            Assert.Fail($"{variable} is not set: run tests/run.sh, which starts the database servers and sets it.");
        var uri = new Uri(value);
        var login = Uri.UnescapeDataString(uri.UserInfo).Split(':', 2);
        return (new ConnectionDto { Engine = engine, Server = uri.Host, Port = uri.Port, Auth = AuthMode.ServerLogin, User = login[0] }, login[1], uri.AbsolutePath);
    }

    static void Ignore(LogLevel level, string text) { }

    static Task Sql(ConnectionDto connection, string password, string database, string script) =>
        DatabaseSql.ExecuteScriptAsync(connection, password, database, script, Ignore, default);

    static Task<bool> HasRows(ConnectionDto connection, string password, string database, string labels) =>
        DatabaseSql.HasRowsAsync(connection, password, database,
            $"SELECT COUNT(*) FROM items WHERE label IN ({labels}) HAVING COUNT(*) = {labels.Split(',').Length}", Ignore, default);

    // A database named for this test holding a table of three rows.
    async Task<string> CreateAsync(DbEngine engine, ConnectionDto connection, string password, string folder, string role)
    {
        var name = engine == DbEngine.Firebird ? $"{folder}/mirito_{role}_{tag}.fdb" : $"mirito_{role}_{tag}";
        if (engine == DbEngine.Firebird)
            await FbConnection.CreateDatabaseAsync(FirebirdProvider.BuildConnectionString(connection, password, connection.Server, connection.Port, name));
        else
            await Sql(connection, password, engine == DbEngine.PostgreSql ? "postgres" : "", $"CREATE DATABASE {name}");
        await Sql(connection, password, name,
            "CREATE TABLE items (id INT NOT NULL PRIMARY KEY, label VARCHAR(20));\n" +
            "INSERT INTO items VALUES (1, 'one');\nINSERT INTO items VALUES (2, 'two');\nINSERT INTO items VALUES (3, 'three');\n");
        return name;
    }

    static JobDto DatabaseJob(ConnectionDto connection, string password, List<string> databases, string backups) => new()
    {
        Name = $"{connection.Engine} databases",
        Connection = new ConnectionDto { Engine = connection.Engine, Server = connection.Server, Port = connection.Port, Auth = connection.Auth, User = connection.User, Password = password },
        Databases = databases,
        Destinations = [new DestinationDto { Id = "folder", Kind = DestinationKind.LocalFolder, Target = backups }],
        Retention = new RetentionDto { KeepLast = 1 },
    };

    static async Task<RunDto> WaitAsync(AgentProcess agent, RunDto run)
    {
        var deadline = DateTime.UtcNow.AddMinutes(2);
        while (run.Status == RunStatus.Running)
        {
            Assert.True(DateTime.UtcNow < deadline, $"run {run.Id} did not finish");
            await Task.Delay(200);
            run = await agent.CallAsync<RunDto>(IpcMethod.GetRun, new IdRequest { Id = run.Id });
        }
        return run;
    }

    static string Log(RunDto run) => string.Join("\n", run.Log.Select(l => l.Text));

    static async Task<RunDto> SucceedsAsync(AgentProcess agent, string method, object request)
    {
        var run = await WaitAsync(agent, await agent.CallAsync<RunDto>(method, request));
        Assert.True(run.Status == RunStatus.Succeeded, $"{run.Status}\n{Log(run)}");
        return run;
    }

    [Theory]
    [InlineData(DbEngine.MySql)]
    [InlineData(DbEngine.PostgreSql)]
    public async Task Two_databases_are_backed_up_described_restored_kept_to_KeepLast_and_a_stopped_run_is_cancelled(DbEngine engine)
    {
        var (connection, password, folder) = Server(engine);
        var first = await CreateAsync(engine, connection, password, folder, "a");
        var second = await CreateAsync(engine, connection, password, folder, "b");
        var copy = $"mirito_copy_{tag}";
        using var agent = AgentProcess.Start();
        try
        {
            var backups = Path.Combine(agent.Root, "backups");
            var draft = DatabaseJob(connection, password, [first, second], backups);
            var test = await agent.CallAsync<TestConnectionResultDto>(IpcMethod.TestConnection, draft);
            Assert.True(test.Success, test.Message);
            Assert.Contains(test.Databases, d => d.Name == first);
            Assert.Contains(test.Databases, d => d.Name == second);

            var job = await agent.CallAsync<JobDto>(IpcMethod.SaveJob, draft);
            var started = await agent.CallAsync<RunDto>(IpcMethod.RunNow, new RunNowRequest { JobId = job.Id });
            Assert.Contains(await agent.CallAsync<List<RunDto>>(IpcMethod.ListActiveRuns), r => r.Id == started.Id);
            var run = await WaitAsync(agent, started);
            Assert.True(run.Status == RunStatus.Succeeded, Log(run));
            Assert.Contains(first, Log(run));
            Assert.Contains(second, Log(run));
            Assert.Equal(run.Id, Assert.Single(await agent.CallAsync<List<RunDto>>(IpcMethod.GetHistory, new HistoryQuery { JobId = job.Id })).Id);

            var artifacts = await agent.CallAsync<List<ArtifactDto>>(IpcMethod.ListArtifacts, new IdRequest { Id = job.Id });
            Assert.Equal([first, second], artifacts.Select(a => a.DatabaseName).Order());
            Assert.All(artifacts, a => Assert.Equal((BackupKind.Full, run.Id), (a.Kind, a.RunId)));
            Assert.All(artifacts, a => Assert.True(File.Exists(Path.Combine(backups, a.RemotePath)), a.RemotePath));
            var chain = await agent.CallAsync<RestoreChainDto>(IpcMethod.BuildChain, new ChainQuery { JobId = job.Id, DatabaseName = first, TargetUtc = DateTime.UtcNow });
            Assert.True(chain.IsComplete, chain.Problem);
            Assert.Equal(artifacts.Single(a => a.DatabaseName == first).Id, Assert.Single(chain.Steps).Id);
            Assert.Single(await agent.CallAsync<List<ArtifactDto>>(IpcMethod.GetTimeline, new TimelineQuery { JobId = job.Id, DatabaseName = first }));
            var trust = await agent.CallAsync<RestorePointsDto>(IpcMethod.GetRestorePoints, new RestorePointsQuery { JobId = job.Id, DatabaseName = first });
            Assert.Equal(RestorePointTrust.Verified, Assert.Single(trust.Points).Trust);
            Assert.Equal(chain.Steps[0].Id, trust.RecommendedArtifactId);

            await SucceedsAsync(agent, IpcMethod.Restore, new RestoreRequestDto { JobId = job.Id, DatabaseName = first, Mode = RestoreMode.AsNewDatabase, NewDatabaseName = copy });
            Assert.True(await HasRows(connection, password, copy, "'one', 'two', 'three'"));

            await Sql(connection, password, first, "DELETE FROM items WHERE id = 1;\nUPDATE items SET label = 'changed' WHERE id = 2;\n");
            await SucceedsAsync(agent, IpcMethod.Restore, new RestoreRequestDto { JobId = job.Id, DatabaseName = first, Mode = RestoreMode.OverOriginal });
            Assert.True(await HasRows(connection, password, first, "'one', 'two', 'three'"));

            // KeepLast = 1: a second run leaves one archive a database, and the first run's files are gone.
            await SucceedsAsync(agent, IpcMethod.RunNow, new RunNowRequest { JobId = job.Id });
            var kept = await agent.CallAsync<List<ArtifactDto>>(IpcMethod.ListArtifacts, new IdRequest { Id = job.Id });
            Assert.Equal(2, kept.Count);
            Assert.DoesNotContain(kept, a => artifacts.Any(old => old.Id == a.Id));
            Assert.All(artifacts, a => Assert.False(File.Exists(Path.Combine(backups, a.RemotePath)), a.RemotePath));
            Assert.Equal(2, Directory.GetFiles(backups, "*.zip", SearchOption.AllDirectories).Length);

            var stopped = await agent.CallAsync<RunDto>(IpcMethod.RunNow, new RunNowRequest { JobId = job.Id });
            Assert.True(await agent.CallAsync<bool>(IpcMethod.StopRun, new IdRequest { Id = stopped.Id }));
            Assert.Equal(RunStatus.Cancelled, (await WaitAsync(agent, stopped)).Status);
        }
        finally
        {
            var provider = ProviderFactory.Create(engine);
            foreach (var name in new[] { first, second, copy })
                try { await provider.DropDatabaseAsync(connection, password, name, default); } catch (Exception) { }
        }
    }
}
