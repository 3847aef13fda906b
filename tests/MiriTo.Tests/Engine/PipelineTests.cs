/*
 * Runs BackupRunner, RestoreRunner and FileRestoreRunner end to end over a temporary database and
 * a local-folder destination, and checks BackupChainResolver on a hand-built catalogue. Each
 * runner is given stores built on one database, so the artifacts a backup records are what a later
 * restore reads. Backups go through BackUpAsync, which creates a RunProgress, runs the job and
 * leaves the outcome on the run rather than in an exception. The database test needs a server
 * address from an environment variable and tries to drop the databases it made in a finally block.
 * The chain tests do no I/O.
 */
using MiriTo.Contracts;
using MiriTo.Core.Storage;
using MiriTo.Engine.Chain;
using MiriTo.Engine.Files;
using MiriTo.Engine.Pipeline;
using MiriTo.Engine.Providers;

namespace MiriTo.Tests.Engine;

// The backup and restore runners built the way AgentCore builds them, on a database and folders
// of the test's own, with a local folder destination.
public class PipelineTests : IDisposable
{
    /// <summary>
    /// A new folder per test instance; it holds the database, the sources, the destination and the
    /// restore targets.
    /// </summary>
    readonly string root = Directory.CreateTempSubdirectory("mirito-pipeline-").FullName;
    readonly BrarevelDatabase database;
    readonly ArtifactStore artifacts;
    readonly SecretStore secrets;
    readonly BackupRunner backups;
    readonly RestoreRunner restores;
    readonly FileRestoreRunner fileRestores;

    public PipelineTests()
    {
        database = new BrarevelDatabase(Path.Combine(root, "mirito.db"));
        secrets = new SecretStore(database);
        var settings = new SettingsStore(database, secrets);
        artifacts = new ArtifactStore(database);
        // The runners share artifacts, secrets and settings, so catalogue rows and passwords
        // written by one are visible to the next.
        backups = new BackupRunner(new JobStore(database, secrets), artifacts, secrets, settings, new ShapeStore(database), new RunStore(database), new DrillStore(database));
        restores = new RestoreRunner(artifacts, secrets, settings);
        // FileRestoreRunner is also handed the RestoreRunner instance.
        fileRestores = new FileRestoreRunner(artifacts, secrets, settings, restores);
    }

    public void Dispose()
    {
        try { Directory.Delete(root, recursive: true); } catch (IOException) { }
    }

    /// <summary>
    /// Every job in an instance writes to this one folder; the artifact store separates them by job
    /// id.
    /// </summary>
    string Destination => Path.Combine(root, "destination");

    /// <summary>
    /// Each call gets a new Guid as its id, which keeps each job's artifacts apart in the shared
    /// database. Shadow copy is off, and the only destination is the local folder.
    /// </summary>
    JobDto FileJob(string source, CommandsDto? commands = null) => new()
    {
        Id = Guid.NewGuid().ToString("N"),
        Name = "Documents",
        Connection = new ConnectionDto { Engine = DbEngine.Files, Server = Environment.MachineName },
        Databases = ["Documents"],
        Files = new FileSetDto { Name = "Documents", Sources = [source], UseShadowCopy = false },
        Destinations = [new DestinationDto { Id = "folder", Kind = DestinationKind.LocalFolder, Target = Destination }],
        Commands = commands ?? new CommandsDto(),
    };

    /// <summary>
    /// RunProgress wraps a Running RunDto and supplies the Token that is passed to the runner,
    /// which Cancel triggers.
    /// </summary>
    static RunProgress NewRun(JobDto job, BackupKind kind) =>
        new(new RunDto { Id = Guid.NewGuid().ToString("N"), JobId = job.Id, JobName = job.Name, Kind = kind, Status = RunStatus.Running });

    async Task<RunProgress> BackUpAsync(JobDto job, BackupKind kind, Action<RunProgress>? started = null)
    {
        var progress = NewRun(job, kind);
        // The callback lets a test act on the progress before the run starts, for example by
        // scheduling a cancel.
        started?.Invoke(progress);
        // AgentCore lets a failure or a cancel out of the runner after it is recorded on the run.
        try { await backups.ExecuteAsync(job, kind, [], progress, progress.Token); }
        catch (Exception ex) when (ex is InvalidOperationException or OperationCanceledException) { }
        // The outcome is read from progress.Run.Status. Exception types other than the two above
        // still escape and fail the test.
        return progress;
    }

    /// <summary>
    /// Every call writes into the same root/Docs folder, first creating subfolders for paths such
    /// as sub/b.txt.
    /// </summary>
    string Source(params IEnumerable<(string File, string Text)> files)
    {
        var folder = Path.Combine(root, "Docs");
        foreach (var (file, text) in files)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(folder, file))!);
            File.WriteAllText(Path.Combine(folder, file), text);
        }
        return folder;
    }

    [Fact]
    public async Task A_file_set_is_backed_up_changed_backed_up_again_and_restored_into_another_folder()
    {
        // Enough unchanged files that the second run is not a change large enough to raise the alarm.
        var source = Source([("a.txt", "first"), ("sub/b.txt", "kept"), ("gone.txt", "removed later"),
            .. Enumerable.Range(0, 6).Select(i => ($"more/{i}.txt", "same"))]);
        var job = FileJob(source);
        // The first run is a full. The second, after one change, one addition and one deletion, is
        // a differential.
        Assert.Equal(RunStatus.Succeeded, (await BackUpAsync(job, BackupKind.Full)).Run.Status);

        File.WriteAllText(Path.Combine(source, "a.txt"), "second");
        File.WriteAllText(Path.Combine(source, "new.txt"), "added");
        File.Delete(Path.Combine(source, "gone.txt"));
        var differential = await BackUpAsync(job, BackupKind.Differential);
        Assert.Equal(RunStatus.Succeeded, differential.Run.Status);
        // A differential artifact tied to this run must be in the catalogue, which rules out the
        // request having been taken as a full.
        Assert.Contains(artifacts.ForJob(job.Id), a => a.Kind == BackupKind.Differential && a.RunId == differential.Run.Id);

        var target = Path.Combine(root, "restored");
        var restore = NewRun(job, BackupKind.Full);
        // No point in time is given, and the expected contents below are the latest state. Files
        // land under the source folder's name, Docs, inside the target.
        await fileRestores.ExecuteAsync(job, new FileRestoreRequestDto { JobId = job.Id, TargetFolder = target }, restore, CancellationToken.None);

        Assert.Equal(RunStatus.Succeeded, restore.Run.Status);
        var restored = Directory.GetFiles(target, "*", SearchOption.AllDirectories)
            .ToDictionary(f => Path.GetRelativePath(target, f).Replace('\\', '/'), File.ReadAllText);
        // Nine files: a, sub/b, new and more/0 to more/5. gone.txt, which the full held, must not
        // come back.
        Assert.Equal(9, restored.Count);
        Assert.Equal("second", restored["Docs/a.txt"]);
        Assert.Equal("kept", restored["Docs/sub/b.txt"]);
        Assert.Equal("added", restored["Docs/new.txt"]);
        Assert.Equal("same", restored["Docs/more/5.txt"]);
    }

    [Fact]
    public async Task A_failing_before_command_that_stops_the_job_ends_the_run_failed_with_nothing_uploaded()
    {
        // The before command exits with code 3 and StopIfBeforeFails is set, so the run must fail
        // before anything is archived.
        var job = FileJob(Source(("a.txt", "data")), new CommandsDto { Enabled = true, Before = "exit 3", StopIfBeforeFails = true });

        var progress = await BackUpAsync(job, BackupKind.Full);

        Assert.Equal(RunStatus.Failed, progress.Run.Status);
        Assert.Empty(artifacts.ForJob(job.Id));
        // The destination folder may not exist at all; either way it must hold no zip.
        Assert.False(Directory.Exists(Destination) && Directory.EnumerateFiles(Destination, "*.zip", SearchOption.AllDirectories).Any());
    }

    [Fact]
    public async Task A_run_cancelled_while_its_before_command_runs_ends_cancelled()
    {
        // sleep 30 keeps the before command busy, so the cancel issued 500 ms in lands while it
        // runs.
        var job = FileJob(Source(("a.txt", "data")), new CommandsDto { Enabled = true, Before = "sleep 30" });

        // The delayed cancel is not awaited; it fires while BackUpAsync is still waiting on the
        // runner.
        var progress = await BackUpAsync(job, BackupKind.Full, p => _ = Task.Delay(500).ContinueWith(_ => p.Cancel()));

        Assert.Equal(RunStatus.Cancelled, progress.Run.Status);
        Assert.Empty(artifacts.ForJob(job.Id));
    }

    [Fact]
    public async Task A_postgresql_database_is_restored_to_a_point_between_two_backups()
    {
        var value = Environment.GetEnvironmentVariable("MIRITO_TEST_POSTGRES");
        if (string.IsNullOrEmpty(value))
            Assert.Fail("MIRITO_TEST_POSTGRES is not set: run tests/run.sh, which starts the database servers and sets it.");
        var uri = new Uri(value);
        // The user info is unescaped and split once on ':', so the password may itself contain
        // colons; login[1] is the password.
        var login = Uri.UnescapeDataString(uri.UserInfo).Split(':', 2);
        var connection = new ConnectionDto { Engine = DbEngine.PostgreSql, Server = uri.Host, Port = uri.Port, Auth = AuthMode.ServerLogin, User = login[0] };
        // Eight hex characters of a Guid keep the database names unique to this run.
        var tag = Guid.NewGuid().ToString("N")[..8];
        string source = "mirito_chain_" + tag, copy = "mirito_chain_copy_" + tag;
        var job = new JobDto
        {
            Id = Guid.NewGuid().ToString("N"), Name = "Sales", Connection = connection, Databases = [source],
            Destinations = [new DestinationDto { Id = "folder", Kind = DestinationKind.LocalFolder, Target = Destination }],
        };
        // The backup and restore runners read the password from the secret store under the job id.
        await secrets.SetAsync("job", job.Id, "password", login[1]);
        // Discards the scripts' log output.
        void Quiet(LogLevel level, string text) { }
        // Runs in the postgres database, because the new database does not exist yet.
        await DatabaseSql.ExecuteScriptAsync(connection, login[1], "postgres", $"CREATE DATABASE {source}", Quiet, default);
        try
        {
            await DatabaseSql.ExecuteScriptAsync(connection, login[1], source,
                "CREATE TABLE items (id INT PRIMARY KEY);\nINSERT INTO items VALUES (1), (2), (3);", Quiet, default);
            Assert.Equal(RunStatus.Succeeded, (await BackUpAsync(job, BackupKind.Full)).Run.Status);
            // between falls after the first backup and before the extra rows; the 1.1-second delay
            // puts the insert clearly later.
            var between = DateTime.UtcNow;
            await Task.Delay(1100);
            await DatabaseSql.ExecuteScriptAsync(connection, login[1], source, "INSERT INTO items VALUES (4), (5);", Quiet, default);

            // PostgreSQL takes full backups only: a differential asked for is taken as a full, with a warning.
            var second = await BackUpAsync(job, BackupKind.Differential);
            Assert.Equal(RunStatus.Warning, second.Run.Status);
            // Every stored artifact must be a full, so the requested differential was taken as
            // one.
            Assert.All(artifacts.ForJob(job.Id), a => Assert.Equal(BackupKind.Full, a.Kind));

            var restore = NewRun(job, BackupKind.Full);
            // AsNewDatabase restores into copy and leaves source as it is.
            await restores.ExecuteAsync(job, new RestoreRequestDto
            {
                JobId = job.Id, DatabaseName = source, PointInTimeUtc = between, Mode = RestoreMode.AsNewDatabase, NewDatabaseName = copy,
            }, restore, true, CancellationToken.None);

            Assert.Equal(RunStatus.Succeeded, restore.Run.Status);
            // HAVING COUNT(*) = 3 returns a row only when exactly three rows exist, so rows 4 and
            // 5, inserted after the point, must be absent.
            Assert.True(await DatabaseSql.HasRowsAsync(connection, login[1], copy, "SELECT 1 FROM items HAVING COUNT(*) = 3", Quiet, default));
        }
        finally
        {
            // Drops copy and then source. Each drop swallows its own error, so one missing
            // database does not stop the other drop.
            var provider = ProviderFactory.Create(DbEngine.PostgreSql);
            foreach (var name in new[] { copy, source })
                try { await provider.DropDatabaseAsync(connection, login[1], name, default); } catch (Exception) { }
        }
    }

    /// <summary>
    /// A fixed base time, so every catalogue time below is an exact hour offset from it.
    /// </summary>
    static readonly DateTime Day = new(2026, 3, 2, 0, 0, 0, DateTimeKind.Utc);

    // One catalogue row per destination copy, as BackupRunner writes them; a differential names
    // the checkpoint of the full it was taken against.
    static IEnumerable<ArtifactDto> Copies(string id, BackupKind kind, int hour, params string[] destinations) =>
        destinations.Select(d => new ArtifactDto
        {
            Id = id + "@" + d, RunId = id, DestinationId = d, DatabaseName = "Sales", Kind = kind,
            Sha256 = "sha-" + id, CreatedUtc = Day.AddHours(hour), BackupFinishUtc = Day.AddHours(hour),
            CheckpointLsn = kind == BackupKind.Full ? "cp-" + id : null,
            DifferentialBaseLsn = kind == BackupKind.Differential ? "cp-full2" : null,
        });

    /// <summary>
    /// Hours from Day: full1 at 0 on a and b, log1 at 1, full2 at 4 on a and b, diff1 at 6 on a and
    /// b, diff2 at 8 on a, and log2, log3 and log4 at 9, 10 and 11 on a. Both differentials name
    /// cp-full2, full2's checkpoint, as their base.
    /// </summary>
    static List<ArtifactDto> Catalogue() =>
    [
        .. Copies("full1", BackupKind.Full, 0, "a", "b"),
        .. Copies("log1", BackupKind.TransactionLog, 1, "a"),
        .. Copies("full2", BackupKind.Full, 4, "a", "b"),
        .. Copies("diff1", BackupKind.Differential, 6, "a", "b"),
        .. Copies("diff2", BackupKind.Differential, 8, "a"),
        .. Copies("log2", BackupKind.TransactionLog, 9, "a"),
        .. Copies("log3", BackupKind.TransactionLog, 10, "a"),
        .. Copies("log4", BackupKind.TransactionLog, 11, "a"),
    ];

    [Fact]
    public void The_chain_is_the_newest_full_the_newest_differential_after_it_and_the_logs_up_to_the_point()
    {
        // The point, 9.5 hours, lies after log2 at 9 and before log3 at 10. diff2 at 8 is newer
        // than diff1 at 6.
        var chain = BackupChainResolver.Build(Catalogue(), "Sales", Day.AddHours(9.5));

        Assert.True(chain.IsComplete, chain.Problem);
        // One step per backup however many destinations hold it; log3 is the one the point falls in.
        Assert.Equal(new[] { "full2", "diff2", "log2", "log3" }, chain.Steps.Select(s => s.RunId));
        // The chain starts at full2, 4 hours after Day.
        Assert.Equal(Day.AddHours(4), chain.EarliestPoint);
    }

    [Fact]
    public void A_point_before_every_full_or_a_differential_whose_full_is_gone_cannot_be_reached()
    {
        // Minus one hour is before full1, the oldest full, so no chain can reach it.
        var early = BackupChainResolver.Build(Catalogue(), "Sales", Day.AddHours(-1));
        Assert.False(early.IsComplete);
        Assert.Empty(early.Steps);
        Assert.NotEmpty(early.Problem);

        // full1 is older than the differential, but not the full it was taken against.
        var orphaned = Catalogue().Where(a => a.RunId != "full2").ToList();
        // Starting from diff2 with full2 removed, its base cp-full2 matches no remaining full's
        // checkpoint; full1 only has cp-full1.
        var chain = BackupChainResolver.BuildFromArtifact(orphaned, orphaned.First(a => a.RunId == "diff2"));
        Assert.False(chain.IsComplete);
        Assert.NotEmpty(chain.Problem);
    }
}
