using MiriTo.Contracts;
using MiriTo.Core.Storage;
using MiriTo.Engine.Destinations;
using MiriTo.Engine.Destinations.OAuth;
using MiriTo.Engine.Files;
using MiriTo.Engine.Fleet;
using MiriTo.Engine.Pipeline;
using MiriTo.Engine.Security;

namespace MiriTo.Tests.Agent;

// Each destination kind with a job, through the agent's pipe, against the stand-ins tests/run.sh starts.
// The agent has no licence, so it is Solo: a job saves to a folder, a share or OneDrive only.
// For the other kinds the save is refused, and the backup and restore run behind the gate, in the
// runners as AgentCore builds them.
public class DestinationJobTests(DestinationJobTests.SoloAgent solo) : IClassFixture<DestinationJobTests.SoloAgent>
{
    public sealed class SoloAgent : IDisposable
    {
        internal readonly AgentProcess Agent = AgentProcess.Start();
        public void Dispose() => Agent.Dispose();
    }

    AgentProcess Agent => solo.Agent;

    // A new folder in the agent's root, which goes when the agent does.
    string Folder(string name) => Directory.CreateDirectory(Path.Combine(Agent.Root, name + "-" + Guid.NewGuid().ToString("N"))).FullName;

    static string StandIn(string variable) =>
        Environment.GetEnvironmentVariable(variable) is { Length: > 0 } value
            ? value
            : throw new InvalidOperationException($"{variable} is not set: run tests/run.sh, which starts the stand-in and sets it.");

    // A new place on the kind's stand-in, and the secret the operator would enter for it. Box's sign-in
    // is one whose refresh token is replaced on every refresh, as Box replaces it.
    (DestinationDto Destination, string? Secret) Place(DestinationKind kind, string variable = "MIRITO_CLOUD_API")
    {
        var site = StandIn(variable);
        var folder = Guid.NewGuid().ToString("N");
        var destination = new DestinationDto { Id = "dest-" + folder, Kind = kind };
        string? secret;
        switch (kind)
        {
            case DestinationKind.Ftp:
                var sftp = site.StartsWith("sftp:");
                (destination.Target, destination.Secondary, secret) = ($"{site}/{folder}", sftp ? "mirito-sftp" : "backup", sftp ? "mirito-sftp" : "mirito-ftp");
                break;
            case DestinationKind.AzureBlob:
                (destination.Target, secret) = ($"c{folder}/site1", site);
                break;
            case DestinationKind.AmazonS3 or DestinationKind.S3Compatible or DestinationKind.BackblazeB2:
                (destination.Target, destination.Secondary, destination.Region, secret) = ($"{site}/{folder}", "S3RVER", "us-east-1", "S3RVER");
                break;
            case DestinationKind.NetworkShare:
                // Off Windows a share is reached where it is mounted.
                (destination.Target, secret) = (Folder("share"), null);
                break;
            default:
                destination.Target = $"/MiriTo/{folder}";
                var token = kind == DestinationKind.Box ? "rotating-" + folder : "granted";
                secret = new CloudCredential { ClientId = "app", RefreshToken = token }.ToJson();
                break;
        }
        return (destination, secret);
    }

    string Source(string text)
    {
        var folder = Folder("source");
        Directory.CreateDirectory(Path.Combine(folder, "sub"));
        File.WriteAllText(Path.Combine(folder, "sub", "notes.txt"), text);
        return folder;
    }

    static JobDto FileJob(string source, DestinationDto destination) => new()
    {
        Name = "Documents " + destination.Kind,
        Connection = new ConnectionDto { Engine = DbEngine.Files, Server = Environment.MachineName },
        Files = new FileSetDto { Name = "Documents", Sources = [source], UseShadowCopy = false },
        Destinations = [destination],
    };

    static string Log(RunDto run) => string.Join("\n", run.Log.Select(l => l.Text));

    // What dest.test reports: each step of a backup's use of the place, with a listing where the kind is listed.
    async Task TestsWithEveryStepAsync(DestinationDto destination, string? secret)
    {
        destination.Secret = secret;
        var result = await Agent.CallAsync<DestinationTestResultDto>(IpcMethod.TestDestination, destination);
        destination.Secret = null;
        Assert.True(result.Success, result.Message);
        string[] steps = ListingSupport.CanEnumerate(destination.Kind)
            ? ["Connect", "Write", "Find", "Read back", "List", "Delete"]
            : ["Connect", "Write", "Find", "Read back", "Delete"];
        Assert.Equal(steps, result.Steps.Select(s => s.Name));
        Assert.All(result.Steps, s => Assert.True(s.Ok));
    }

    async Task<RunDto> RunAsync(string method, object request)
    {
        var run = await Agent.CallAsync<RunDto>(method, request);
        for (var deadline = DateTime.UtcNow.AddMinutes(2); run.Status == RunStatus.Running; await Task.Delay(200))
        {
            Assert.True(DateTime.UtcNow < deadline, $"{method} did not finish");
            run = await Agent.CallAsync<RunDto>(IpcMethod.GetRun, new IdRequest { Id = run.Id });
        }
        Assert.True(run.Status == RunStatus.Succeeded, Log(run));
        return run;
    }

    [Theory]
    [InlineData(DestinationKind.NetworkShare)]
    [InlineData(DestinationKind.OneDrive)]
    public async Task A_solo_kind_is_tested_saved_backed_up_and_restored_and_the_fleet_status_is_read_back(DestinationKind kind)
    {
        var (destination, secret) = Place(kind);
        await TestsWithEveryStepAsync(destination, secret);
        destination.Secret = secret;
        var job = await Agent.CallAsync<JobDto>(IpcMethod.SaveJob, FileJob(Source("kept"), destination));
        try
        {
            await RunAsync(IpcMethod.RunNow, new RunNowRequest { JobId = job.Id });
            var target = Folder("restored");
            await RunAsync(IpcMethod.RestoreFiles, new FileRestoreRequestDto { JobId = job.Id, TargetFolder = target });
            Assert.Equal("kept", File.ReadAllText(Assert.Single(Directory.GetFiles(target, "notes.txt", SearchOption.AllDirectories))));

            // The estate view is Datacenter's; the backup published this machine's status all the same,
            // and it reads back as fleet.get reads it, where the kind can be listed.
            using var connection = Agent.Connect();
            var fleet = await connection.CallAsync(IpcMethod.GetFleet, new FleetQuery { DestinationId = destination.Id });
            Assert.False(fleet.Ok);
            Assert.Contains("The estate view is a Datacenter feature", fleet.Error);
            var secrets = new SecretStore(new BrarevelDatabase(Path.Combine(Agent.Home, "mirito.db")));
            var report = await new FleetReader(secrets).ReadAsync(job.Destinations[0], Environment.MachineName, default);
            if (ListingSupport.CanEnumerate(kind))
            {
                var machine = Assert.Single(report.Machines);
                Assert.True(machine.IsThisMachine && machine.Problem == "", machine.Problem);
                Assert.Equal(job.Name, Assert.Single(machine.Status.Jobs, j => j.JobId == job.Id).JobName);
            }
            else Assert.Equal(ListingSupport.Explain(kind), report.Problem);
        }
        finally
        {
            // Solo keeps one file set.
            using var connection = Agent.Connect();
            Assert.True((await connection.CallAsync(IpcMethod.DeleteJob, new IdRequest { Id = job.Id })).Ok);
        }
    }

    // The runners as AgentCore builds them, over the database an in-process agent of this test process
    // uses (TestHome's MIRITO_HOME): CloudRestDestination.Secrets then points there whichever set it last.
    sealed class Runners
    {
        public readonly SecretStore Secrets;
        public readonly ArtifactStore Artifacts;
        public readonly BackupRunner Backups;
        public readonly FileRestoreRunner FileRestores;

        public Runners()
        {
            var database = new BrarevelDatabase();
            Secrets = new SecretStore(database);
            CloudRestDestination.Secrets = Secrets;
            var settings = new SettingsStore(database, Secrets);
            Artifacts = new ArtifactStore(database);
            Backups = new BackupRunner(new JobStore(database, Secrets), Artifacts, Secrets, settings, new ShapeStore(database), new RunStore(database), new DrillStore(database));
            FileRestores = new FileRestoreRunner(Artifacts, Secrets, settings, new RestoreRunner(Artifacts, Secrets, settings));
        }
    }

    static readonly Lazy<Runners> Engine = new(() => new Runners());

    static RunProgress NewRun(JobDto job) =>
        new(new RunDto { Id = Guid.NewGuid().ToString("N"), JobId = job.Id, JobName = job.Name, Kind = BackupKind.Full, Status = RunStatus.Running });

    [Theory]
    [InlineData(DestinationKind.Ftp, "MIRITO_TEST_FTP")]
    [InlineData(DestinationKind.Ftp, "MIRITO_TEST_FTPS")]
    [InlineData(DestinationKind.Ftp, "MIRITO_TEST_SFTP")]
    [InlineData(DestinationKind.AzureBlob, "MIRITO_TEST_AZURE")]
    [InlineData(DestinationKind.AmazonS3, "MIRITO_TEST_S3")]
    [InlineData(DestinationKind.S3Compatible, "MIRITO_TEST_S3")]
    [InlineData(DestinationKind.BackblazeB2, "MIRITO_TEST_S3")]
    [InlineData(DestinationKind.GoogleDrive, "MIRITO_CLOUD_API")]
    [InlineData(DestinationKind.Dropbox, "MIRITO_CLOUD_API")]
    [InlineData(DestinationKind.OneDriveBusiness, "MIRITO_CLOUD_API")]
    [InlineData(DestinationKind.Box, "MIRITO_CLOUD_API")]
    [InlineData(DestinationKind.YandexDisk, "MIRITO_CLOUD_API")]
    public async Task A_kind_solo_refuses_is_tested_then_backed_up_twice_and_restored_behind_the_gate(DestinationKind kind, string variable)
    {
        var (tested, typed) = Place(kind, variable);
        await TestsWithEveryStepAsync(tested, typed);
        var (destination, secret) = Place(kind, variable);
        var source = Source("first");
        using (var connection = Agent.Connect())
        {
            destination.Secret = secret;
            var refused = await connection.CallAsync(IpcMethod.SaveJob, FileJob(source, destination));
            destination.Secret = null;
            Assert.False(refused.Ok);
            Assert.Contains($"{destination.DisplayName} needs the Server edition", refused.Error);
        }

        // Two runs through the one stored secret (Box hands out a new refresh token with each sign-in
        // and refuses the old one), the second after a change, and a restore of the second.
        var engine = Engine.Value;
        var job = FileJob(source, destination);
        job.Id = Guid.NewGuid().ToString("N");
        job.Databases = ["Documents"];
        await engine.Secrets.SetAsync("dest", destination.Id, "secret", secret);
        foreach (var text in new[] { "first", "second" })
        {
            File.WriteAllText(Path.Combine(source, "sub", "notes.txt"), text);
            var backup = NewRun(job);
            try { await engine.Backups.ExecuteAsync(job, BackupKind.Full, [], backup, backup.Token); }
            catch (InvalidOperationException) { }
            Assert.True(backup.Run.Status == RunStatus.Succeeded, Log(backup.Run));
        }
        Assert.All(engine.Artifacts.ForJob(job.Id), a => Assert.Equal(destination.Id, a.DestinationId));
        var target = Folder("restored");
        var restore = NewRun(job);
        await engine.FileRestores.ExecuteAsync(job, new FileRestoreRequestDto { JobId = job.Id, TargetFolder = target }, restore, CancellationToken.None);
        Assert.True(restore.Run.Status == RunStatus.Succeeded, Log(restore.Run));
        Assert.Equal("second", File.ReadAllText(Assert.Single(Directory.GetFiles(target, "notes.txt", SearchOption.AllDirectories))));

        // Each run published this machine's status where the kind can be listed, read back as fleet.get reads it.
        var report = await new FleetReader(engine.Secrets).ReadAsync(destination, Environment.MachineName, default);
        if (ListingSupport.CanEnumerate(kind)) Assert.True(Assert.Single(report.Machines).IsThisMachine, report.Problem);
        else Assert.Equal(ListingSupport.Explain(kind), report.Problem);
    }

    [Theory]
    [InlineData("MIRITO_TEST_FTPS")]
    [InlineData("MIRITO_TEST_SFTP")]
    public async Task A_changed_server_identity_is_refused_until_tested_with_TrustNewIdentity(string variable)
    {
        var (destination, secret) = Place(DestinationKind.Ftp, variable);
        destination.Secret = secret;
        Task<DestinationTestResultDto> Test() => Agent.CallAsync<DestinationTestResultDto>(IpcMethod.TestDestination, destination);
        Assert.True((await Test()).Success);

        // The server now presents another identity than the one the agent pinned on first use.
        var pins = new KnownHosts(new SecretKnownHostStore(new SecretStore(new BrarevelDatabase(Path.Combine(Agent.Home, "mirito.db")))));
        var endpoint = FtpDestination.IdentityEndpoint(destination)!;
        if (variable == "MIRITO_TEST_FTPS") await pins.RememberCertificateAsync(endpoint, "00112233");
        else await pins.RememberHostKeyAsync(endpoint, "ssh-ed25519 SHA256:someone-else");
        var refused = await Test();
        Assert.False(refused.Success);
        Assert.True(refused.IdentityChanged, refused.Message);
        Assert.False((await Test()).Success);

        destination.TrustNewIdentity = true;
        Assert.True((await Test()).Success);
        destination.TrustNewIdentity = false;
        Assert.True((await Test()).Success);
    }
}
