/*
 * Sets up live databases, runs backup jobs against them, and checks what comes back. Each test
 * creates databases tagged with this instance's tag through CreateAsync, then builds a job from
 * them with DatabaseJob. The job runs in one of two ways: over the pipe of a started AgentProcess,
 * or through the static InProcess core and dispatcher that this class's in-process tests share.
 * Runs are polled until they finish with WaitAsync, and restored data is checked with HasRows.
 * Each finally block drops the databases the test made.
 */
using FirebirdSql.Data.FirebirdClient;
using MiriTo.Contracts;
using MiriTo.Engine.Providers;

namespace MiriTo.Tests.Agent;

// Database jobs through the agent's pipe, on the MariaDB, PostgreSQL and Firebird servers tests/run.sh
// starts (MIRITO_TEST_MARIADB, MIRITO_TEST_POSTGRES, MIRITO_TEST_FIREBIRD), with a local folder destination.
public class DatabaseJobTests
{
    /// <summary>
    /// Eight hex digits from a fresh GUID, such as "1a2b3c4d". xUnit builds a new class instance
    /// for each test case, so each theory row names its databases apart from the others and from
    /// ones left by earlier runs.
    /// </summary>
    readonly string tag = Guid.NewGuid().ToString("N")[..8];

    /// <summary>
    /// Only Firebird uses the folder in this file, as the directory on the server where its
    /// database files go.
    /// </summary>
    static (ConnectionDto Connection, string Password, string Folder) Server(DbEngine engine) => Engine.ProviderTests.Server(engine);

    /// <summary>
    /// Discards the log lines from helper SQL so that setup and checks stay silent.
    /// </summary>
    static void Ignore(LogLevel level, string text) { }

    /// <summary>
    /// Runs a script against the named database. CreateAsync passes "postgres" for PostgreSQL and
    /// "" for MySQL when it issues CREATE DATABASE.
    /// </summary>
    static Task Sql(ConnectionDto connection, string password, string database, string script) =>
        DatabaseSql.ExecuteScriptAsync(connection, password, database, script, Ignore, default);

    /// <summary>
    /// The query yields a row only when the count of matching rows equals the number of
    /// comma-separated labels. "'one', 'two', 'three'" splits into 3, so after id 1 is deleted and
    /// id 2 is relabelled 'changed', only 'three' matches and the count of 1 fails. The labels are
    /// pasted in as SQL literals.
    /// </summary>
    static Task<bool> HasRows(ConnectionDto connection, string password, string database, string labels) =>
        DatabaseSql.HasRowsAsync(connection, password, database,
            $"SELECT COUNT(*) FROM items WHERE label IN ({labels}) HAVING COUNT(*) = {labels.Split(',').Length}", Ignore, default);

    // A database named for this test holding a table of three rows.
    async Task<string> CreateAsync(DbEngine engine, ConnectionDto connection, string password, string folder, string role)
    {
        // With role "a" and tag "1a2b3c4d", MySQL and PostgreSQL get "mirito_a_1a2b3c4d", and
        // Firebird gets the file "{folder}/mirito_a_1a2b3c4d.fdb".
        var name = engine == DbEngine.Firebird ? $"{folder}/mirito_{role}_{tag}.fdb" : $"mirito_{role}_{tag}";
        // A Firebird database is created through FbConnection.CreateDatabaseAsync with a
        // connection string naming the new file. The other engines run CREATE DATABASE over an
        // ordinary connection.
        if (engine == DbEngine.Firebird)
            await FbConnection.CreateDatabaseAsync(FirebirdProvider.BuildConnectionString(connection, password, connection.Server, connection.Port, name));
        else
            await Sql(connection, password, engine == DbEngine.PostgreSql ? "postgres" : "", $"CREATE DATABASE {name}");
        // The three fixed labels are what HasRows looks for after a restore.
        await Sql(connection, password, name,
            "CREATE TABLE items (id INT NOT NULL PRIMARY KEY, label VARCHAR(20));\n" +
            "INSERT INTO items VALUES (1, 'one');\nINSERT INTO items VALUES (2, 'two');\nINSERT INTO items VALUES (3, 'three');\n");
        return name;
    }

    /// <summary>
    /// The connection is copied with the password set on it, so the job carries its secret when
    /// saved. The name comes from the engine, for example "MySql databases". KeepLast = 1 is what
    /// the pruning checks later rely on.
    /// </summary>
    static JobDto DatabaseJob(ConnectionDto connection, string password, List<string> databases, string backups) => new()
    {
        Name = $"{connection.Engine} databases",
        Connection = new ConnectionDto { Engine = connection.Engine, Server = connection.Server, Port = connection.Port, Auth = connection.Auth, User = connection.User, Password = password },
        Databases = databases,
        Destinations = [new DestinationDto { Id = "folder", Kind = DestinationKind.LocalFolder, Target = backups }],
        Retention = new RetentionDto { KeepLast = 1 },
    };

    /// <summary>
    /// Polls GetRun every 200 ms while the run is Running, failing after two minutes. A run that
    /// already finished is returned as it came, with no call.
    /// </summary>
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

    /// <summary>
    /// Used both as an assertion message and for Contains checks on database names.
    /// </summary>
    static string Log(RunDto run) => string.Join("\n", run.Log.Select(l => l.Text));

    /// <summary>
    /// Starts a run with the given method, waits for it, and puts the status and log in the failure
    /// message.
    /// </summary>
    static async Task<RunDto> SucceedsAsync(AgentProcess agent, string method, object request)
    {
        var run = await WaitAsync(agent, await agent.CallAsync<RunDto>(method, request));
        Assert.True(run.Status == RunStatus.Succeeded, $"{run.Status}\n{Log(run)}");
        return run;
    }

    /// <summary>
    /// Three databases are created, but the job names only the first two, so the third shows as
    /// unprotected. The copy is made only by the restore, yet it is still dropped in finally.
    /// </summary>
    [Theory]
    [InlineData(DbEngine.MySql)]
    [InlineData(DbEngine.PostgreSql)]
    public async Task Two_databases_are_backed_up_described_restored_kept_to_KeepLast_and_a_stopped_run_is_cancelled(DbEngine engine)
    {
        var (connection, password, folder) = Server(engine);
        var first = await CreateAsync(engine, connection, password, folder, "a");
        var second = await CreateAsync(engine, connection, password, folder, "b");
        var unprotected = await CreateAsync(engine, connection, password, folder, "c");
        var copy = $"mirito_copy_{tag}";
        using var agent = AgentProcess.Start();
        try
        {
            var backups = Path.Combine(agent.Root, "backups");
            var draft = DatabaseJob(connection, password, [first, second], backups);
            // Tested as an unsaved draft, which checks that the server lists both databases before
            // the job exists.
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
            // History for the job holds exactly this one run.
            Assert.Equal(run.Id, Assert.Single(await agent.CallAsync<List<RunDto>>(IpcMethod.GetHistory, new HistoryQuery { JobId = job.Id })).Id);

            var artifacts = await agent.CallAsync<List<ArtifactDto>>(IpcMethod.ListArtifacts, new IdRequest { Id = job.Id });
            // Order() sorts by name; with a shared tag, "mirito_a_…" precedes "mirito_b_…", so the
            // expected list is already in order.
            Assert.Equal([first, second], artifacts.Select(a => a.DatabaseName).Order());
            Assert.All(artifacts, a => Assert.Equal((BackupKind.Full, run.Id), (a.Kind, a.RunId)));
            Assert.All(artifacts, a => Assert.True(File.Exists(Path.Combine(backups, a.RemotePath)), a.RemotePath));
            // With a single full backup, a chain to the present is one step: the first database's
            // own artifact.
            var chain = await agent.CallAsync<RestoreChainDto>(IpcMethod.BuildChain, new ChainQuery { JobId = job.Id, DatabaseName = first, TargetUtc = DateTime.UtcNow });
            Assert.True(chain.IsComplete, chain.Problem);
            Assert.Equal(artifacts.Single(a => a.DatabaseName == first).Id, Assert.Single(chain.Steps).Id);
            Assert.Single(await agent.CallAsync<List<ArtifactDto>>(IpcMethod.GetTimeline, new TimelineQuery { JobId = job.Id, DatabaseName = first }));
            // That one full backup is the sole restore point, marked Verified, and is the artifact
            // the chain recommends.
            var trust = await agent.CallAsync<RestorePointsDto>(IpcMethod.GetRestorePoints, new RestorePointsQuery { JobId = job.Id, DatabaseName = first });
            Assert.Equal(RestorePointTrust.Verified, Assert.Single(trust.Points).Trust);
            Assert.Equal(chain.Steps[0].Id, trust.RecommendedArtifactId);

            // Readiness takes the server's inventory: a database no job names shows as unprotected.
            var check = await agent.CallAsync<ReadinessCheckDto>(IpcMethod.CheckReadiness, new IdRequest { Id = job.Id });
            Assert.True(check.Ok, check.ConnectionMessage);
            var readiness = await agent.CallAsync<ReadinessReportDto>(IpcMethod.GetReadiness);
            Assert.Equal(job.Id, Assert.Single(readiness.Checks).JobId);
            // The third database, named by no job, is reported as unprotected, while the first is
            // not.
            Assert.Contains(readiness.Unprotected, u => u.DatabaseName == unprotected);
            Assert.DoesNotContain(readiness.Unprotected, u => u.DatabaseName == first);
            var recovery = await agent.CallAsync<RecoveryReportDto>(IpcMethod.GetRecovery);
            // Only the two databases the job backs up have a last good backup time.
            Assert.Equal([first, second], recovery.Databases.Where(d => d.LastGoodBackupUtc is not null).Select(d => d.DatabaseName).Order());

            // Single-table recovery is reported as unsupported for these engines.
            var tables = await agent.CallAsync<TableListDto>(IpcMethod.ListTables, new TableListQuery { JobId = job.Id, DatabaseName = first });
            Assert.False(tables.EngineSupported);
            Assert.Contains("Recovering a single table is available on SQL Server", tables.Problem);
            // A raw connection is used because agent.CallAsync asserts Ok. The expected refusal
            // text is built with FeatureGate.Explain rather than written out.
            using (var pipe = agent.Connect())
            {
                var drill = await pipe.CallAsync(IpcMethod.RunDrill, new IdRequest { Id = job.Id });
                Assert.False(drill.Ok);
                Assert.Equal(MiriTo.Core.Licensing.FeatureGate.Explain("A restore drill", false), drill.Error);
            }

            // Restores into a new database and checks that all three rows arrived.
            await SucceedsAsync(agent, IpcMethod.Restore, new RestoreRequestDto { JobId = job.Id, DatabaseName = first, Mode = RestoreMode.AsNewDatabase, NewDatabaseName = copy });
            Assert.True(await HasRows(connection, password, copy, "'one', 'two', 'three'"));

            await Sql(connection, password, first, "DELETE FROM items WHERE id = 1;\nUPDATE items SET label = 'changed' WHERE id = 2;\n");
            // After the delete and relabel above, HasRows on the original would fail; restoring
            // over it brings back all three labels.
            await SucceedsAsync(agent, IpcMethod.Restore, new RestoreRequestDto { JobId = job.Id, DatabaseName = first, Mode = RestoreMode.OverOriginal });
            Assert.True(await HasRows(connection, password, first, "'one', 'two', 'three'"));

            // KeepLast = 1: a second run leaves one archive a database, and the first run's files are gone.
            await SucceedsAsync(agent, IpcMethod.RunNow, new RunNowRequest { JobId = job.Id });
            var kept = await agent.CallAsync<List<ArtifactDto>>(IpcMethod.ListArtifacts, new IdRequest { Id = job.Id });
            Assert.Equal(2, kept.Count);
            Assert.DoesNotContain(kept, a => artifacts.Any(old => old.Id == a.Id));
            Assert.All(artifacts, a => Assert.False(File.Exists(Path.Combine(backups, a.RemotePath)), a.RemotePath));
            // Counting every .zip under the destination shows that only the second run's two
            // archives remain.
            Assert.Equal(2, Directory.GetFiles(backups, "*.zip", SearchOption.AllDirectories).Length);

            // Stopped straight after it starts, so WaitAsync then sees it end as Cancelled.
            var stopped = await agent.CallAsync<RunDto>(IpcMethod.RunNow, new RunNowRequest { JobId = job.Id });
            Assert.True(await agent.CallAsync<bool>(IpcMethod.StopRun, new IdRequest { Id = stopped.Id }));
            Assert.Equal(RunStatus.Cancelled, (await WaitAsync(agent, stopped)).Status);
        }
        finally
        {
            // Errors are swallowed because the copy, or any database, may not exist if the test
            // failed early.
            var provider = ProviderFactory.Create(engine);
            foreach (var name in new[] { first, second, unprotected, copy })
                try { await provider.DropDatabaseAsync(connection, password, name, default); } catch (Exception) { }
        }
    }

    // A job whose slot is due is started by the scheduler by itself: the first full is set a moment
    // ahead, so the slot falls due before the scheduler's next tick (every 20 s).
    [Fact]
    public async Task The_scheduler_starts_a_job_when_its_slot_is_due()
    {
        var (connection, password, folder) = Server(DbEngine.MySql);
        var database = await CreateAsync(DbEngine.MySql, connection, password, folder, "s");
        using var agent = AgentProcess.Start();
        try
        {
            var draft = DatabaseJob(connection, password, [database], Path.Combine(agent.Root, "backups"));
            // DateTime.Now is local time; the saved job's NextRunUtc is compared with its UTC
            // form, allowing one second either way.
            draft.Schedule = new ScheduleDto { FirstFullStart = DateTime.Now.AddSeconds(5) };
            var job = await agent.CallAsync<JobDto>(IpcMethod.SaveJob, draft);
            Assert.Equal(draft.Schedule.FirstFullStart.ToUniversalTime(), job.NextRunUtc!.Value, TimeSpan.FromSeconds(1));

            var deadline = DateTime.UtcNow.AddSeconds(60);
            List<RunDto> history;
            // The list pattern loops until history holds exactly one run and that run is no longer
            // Running.
            while ((history = await agent.CallAsync<List<RunDto>>(IpcMethod.GetHistory, new HistoryQuery { JobId = job.Id })) is not [{ Status: not RunStatus.Running }])
            {
                Assert.True(DateTime.UtcNow < deadline, "the scheduler did not start the job");
                await Task.Delay(500);
            }
            var run = await agent.CallAsync<RunDto>(IpcMethod.GetRun, new IdRequest { Id = history[0].Id });
            Assert.True(run.Status == RunStatus.Succeeded, Log(run));
            Assert.False(run.Manual);
            Assert.Contains("(scheduled)", Log(run));
            // After the scheduled run, the job's next slot is more than 23 hours away, so the slot
            // was advanced rather than fired again.
            Assert.True((await agent.CallAsync<JobDto>(IpcMethod.GetJob, new IdRequest { Id = job.Id })).NextRunUtc > DateTime.UtcNow.AddHours(23));
        }
        finally
        {
            await ProviderFactory.Create(DbEngine.MySql).DropDatabaseAsync(connection, password, database, default);
        }
    }

    // The agent as the console runs it in-process (InProcessAgent): the runs the Solo edition refuses over the
    // pipe (a differential, a drill) are run here behind the gate, as the agent wires them, never by a licence.
    static readonly Lazy<(MiriTo.Service.AgentCore Core, MiriTo.Service.Ipc.RequestDispatcher Dispatcher)> InProcess = new(() =>
    {
        // Created on first use and shared by every test in this class that touches InProcess.
        var core = new MiriTo.Service.AgentCore();
        return (core, new(core));
    });

    /// <summary>
    /// Sends the request straight to the dispatcher, with no pipe, asserts success, and reads the
    /// payload as T.
    /// </summary>
    static async Task<T> DispatchAsync<T>(string method, object? payload = null)
    {
        var response = await InProcess.Value.Dispatcher.DispatchAsync(AgentProcess.Connection.Request(method, payload), CancellationToken.None);
        Assert.True(response.Ok, response.Error);
        return IpcJson.FromElement<T>(response.Payload)!;
    }

    [Theory]
    [InlineData(DbEngine.MySql)]
    [InlineData(DbEngine.PostgreSql)]
    public async Task A_differential_runs_as_a_flagged_full_and_a_drill_restores_a_scratch_copy_checks_it_and_drops_it(DbEngine engine)
    {
        var (connection, password, folder) = Server(engine);
        var database = await CreateAsync(engine, connection, password, folder, "d");
        // Backups go to a temp folder of their own, since no AgentProcess root exists here.
        var draft = DatabaseJob(connection, password, [database], Directory.CreateTempSubdirectory("mirito-drill-").FullName);
        // Yields a row only when the scratch copy has all three rows. If AfterSql below ran on the
        // copy, the count would be 0 and the drill would fail.
        draft.Drill.ValidationQuery = "SELECT COUNT(*) FROM items HAVING COUNT(*) = 3";
        var job = await DispatchAsync<JobDto>(IpcMethod.SaveJob, draft);
        // The job's SQL for a restored database (a Server feature, set behind the gate) is not run on the drill's scratch copy.
        job.RestoreCommands = new RestoreCommandsDto { Enabled = true, AfterSql = "DELETE FROM items" };
        var core = InProcess.Value.Core;
        try
        {
            // Started as a differential, then polled every 100 ms until the core no longer lists
            // the run as active.
            var backup = core.StartBackup(job, BackupKind.Differential, [], manual: true);
            while (core.GetActive(backup.Run.Id) is not null) await Task.Delay(100);
            Assert.Equal(RunStatus.Warning, backup.Run.Status);
            Assert.Contains(backup.Run.Log, l => l.Level == LogLevel.Warning && l.Text.Contains("takes a full backup instead"));
            // Exactly one artifact is recorded, and its kind is Full.
            Assert.Equal(BackupKind.Full, Assert.Single(core.Artifacts.ForJob(job.Id)).Kind);

            // The drill gets a progress record of its own, with a fresh run id for this job.
            var drill = new MiriTo.Engine.Pipeline.RunProgress(new RunDto { Id = Guid.NewGuid().ToString("N"), JobId = job.Id });
            var (result, message) = await core.DrillRunner.RunAsync(job, drill, CancellationToken.None);
            Assert.True(result == VerificationResult.Passed, message);
            var test = await ProviderFactory.Create(engine).TestConnectionAsync(connection, password, default);
            // No database with "drill" in its name is left on the server, so the scratch copy was
            // dropped.
            Assert.DoesNotContain(test.Databases, d => d.Name.Contains("drill"));
            var recovery = await DispatchAsync<RecoveryReportDto>(IpcMethod.GetRecovery);
            // The recovery report holds one drill for this job, naming the source database.
            var recorded = Assert.Single(recovery.Drills, d => d.JobId == job.Id);
            Assert.Equal((VerificationResult.Passed, database), (recorded.Result, recorded.DatabaseName));
            Assert.Equal(VerificationResult.Passed, Assert.Single(recovery.Databases, d => d.JobId == job.Id).LastDrillResult);
        }
        finally
        {
            // Removes the job from the shared core before its database is dropped.
            await DispatchAsync<object>(IpcMethod.DeleteJob, new IdRequest { Id = job.Id });
            await ProviderFactory.Create(engine).DropDatabaseAsync(connection, password, database, default);
        }
    }

    // Firebird is a Datacenter engine: the agent lists its databases but refuses a job on it, so its backup
    // and restores are run through the agent's runners behind the gate.
    [Fact]
    public async Task Firebird_is_refused_on_Solo_and_its_backup_restores_as_a_new_database_and_over_the_original()
    {
        var (connection, password, folder) = Server(DbEngine.Firebird);
        var provider = ProviderFactory.Create(DbEngine.Firebird);
        var source = await CreateAsync(DbEngine.Firebird, connection, password, folder, "src");
        var copy = $"{folder}/mirito_copy_{tag}.fdb";
        var draft = DatabaseJob(connection, password, [source], Directory.CreateTempSubdirectory("mirito-firebird-").FullName);
        try
        {
            // Both the agent and the open connection are disposed before the in-process part
            // starts.
            using (var agent = AgentProcess.Start())
            // Firebird lists the databases in use, so the source is held open while it is asked.
            await using (var open = new FbConnection(FirebirdProvider.BuildConnectionString(connection, password, connection.Server, connection.Port, source)))
            {
                await open.OpenAsync();
                var test = await agent.CallAsync<TestConnectionResultDto>(IpcMethod.TestConnection, draft);
                Assert.True(test.Success, test.Message);
                Assert.Contains(test.Databases, d => d.Name == source);
                using var pipe = agent.Connect();
                // Sent over a raw connection so that the refusal can be read instead of failing
                // the call.
                var refused = await pipe.CallAsync(IpcMethod.SaveJob, draft);
                Assert.False(refused.Ok);
                Assert.Equal("Firebird is supported in the Datacenter edition. The Solo and Server editions back up SQL Server, MySQL, MariaDB and PostgreSQL.", refused.Error);
                // The refused job was not stored.
                Assert.Empty(await agent.CallAsync<List<JobDto>>(IpcMethod.ListJobs));
            }

            var core = InProcess.Value.Core;
            // The draft was never saved, so it gets an id here for the runners and the secret
            // store.
            draft.Id = Guid.NewGuid().ToString("N");
            // The SQL for the restored database may create a procedure, whose body keeps its semicolons.
            draft.RestoreCommands = new RestoreCommandsDto { Enabled = true, AfterSql =
                "CREATE PROCEDURE add_item (label VARCHAR(20)) AS\nDECLARE VARIABLE next_id INT;\nBEGIN\n" +
                "  SELECT MAX(id) + 1 FROM items INTO :next_id;\n  INSERT INTO items VALUES (:next_id, :label);\nEND;\n" +
                "EXECUTE PROCEDURE add_item('four');\n" };
            // Stores the password in the core's secret store under "job", this draft's id and
            // "password".
            await core.Secrets.SetAsync("job", draft.Id, "password", password, default);
            // The progress record starts as Running, and the assertion below expects it to end as
            // Succeeded.
            var backup = new MiriTo.Engine.Pipeline.RunProgress(new RunDto { Id = Guid.NewGuid().ToString("N"), JobId = draft.Id, Status = RunStatus.Running });
            await core.BackupRunner.ExecuteAsync(draft, BackupKind.Full, [], backup, default);
            Assert.True(backup.Run.Status == RunStatus.Succeeded, Log(backup.Run));
            Assert.Equal(BackupKind.Full, Assert.Single(core.Artifacts.ForJob(draft.Id)).Kind);

            // Each restore gets its own progress record and must finish as Succeeded.
            async Task Restore(RestoreRequestDto request)
            {
                var run = new MiriTo.Engine.Pipeline.RunProgress(new RunDto { Id = Guid.NewGuid().ToString("N"), JobId = draft.Id, Status = RunStatus.Running });
                await core.RestoreRunner.ExecuteAsync(draft, request, run, true, default);
                Assert.True(run.Run.Status == RunStatus.Succeeded, Log(run.Run));
            }
            await Restore(new RestoreRequestDto { JobId = draft.Id, DatabaseName = source, Mode = RestoreMode.AsNewDatabase, NewDatabaseName = copy });
            // The copy holds four rows: the procedure inserted 'four' with id MAX(id) + 1 = 3 + 1
            // = 4.
            Assert.True(await HasRows(connection, password, copy, "'one', 'two', 'three', 'four'"));
            await Sql(connection, password, source, "DELETE FROM items WHERE id = 1;\nUPDATE items SET label = 'changed' WHERE id = 2;\n");
            await Restore(new RestoreRequestDto { JobId = draft.Id, DatabaseName = source, Mode = RestoreMode.OverOriginal });
            // Rows 1 and 2 are back under their original labels, so all three labels count again.
            Assert.True(await HasRows(connection, password, source, "'one', 'two', 'three'"));
        }
        finally
        {
            await provider.DropDatabaseAsync(connection, password, source, default);
            // Checked on this machine's file system before the copy's file is dropped.
            if (File.Exists(copy)) await provider.DropDatabaseAsync(connection, password, copy, default);
        }
    }
}
