/*
 * Checks settings, test mail, edition gating, licensing and start-up maintenance through a running
 * agent. Settings are saved and read back to confirm that stored secrets never leave the agent and
 * that a saved SMTP password is only used with the host it was entered for. Test mail goes through
 * a local SMTP sink and then through a mail relay script run with python3. Solo-edition refusals
 * cover webhooks and job notifications, and licence actions that cannot reach or verify a licence
 * leave it at Solo. The maintenance test seeds the database and work folders before the agent
 * starts, then waits for pruning, sweeping and an update check with an unverifiable manifest.
 */
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using MiriTo.Contracts;
using MiriTo.Core.Licensing;
using MiriTo.Core.Storage;
using MiriTo.Tests.Engine;

namespace MiriTo.Tests.Agent;

// Settings, test mail, reports and the licence through the agent's pipe.
public class SettingsLicenceTests
{
    /// <summary>
    /// Opens a connection for one call and returns the raw response, so a refusal's Ok and Error
    /// can be checked instead of a typed payload.
    /// </summary>
    static async Task<IpcResponse> RawAsync(AgentProcess agent, string method, object? payload = null)
    {
        using var connection = agent.Connect();
        return await connection.CallAsync(method, payload);
    }

    [Fact]
    public async Task Settings_are_read_back_without_their_secrets_which_stay_with_their_server()
    {
        using var agent = AgentProcess.Start();
        var settings = await agent.CallAsync<SettingsDto>(IpcMethod.GetSettings);
        settings.Retention = 12;
        settings.UploadThrottleMbps = 50;
        settings.UseCustomSmtp = true;
        settings.SmtpHost = "mail.example.com";
        settings.SmtpUser = "backup";
        settings.SmtpPassword = "smtp-s3cret";
        settings.MailServiceToken = "relay-t0ken";
        settings.EncryptionPassword = "archive-s3cret";
        await agent.CallAsync<SettingsDto>(IpcMethod.SaveSettings, settings);

        // The raw JSON text is read so the check covers every field of the payload, not only those
        // SettingsDto maps.
        var read = await RawAsync(agent, IpcMethod.GetSettings);
        var text = read.Payload!.Value.GetRawText();
        foreach (var secret in new[] { "smtp-s3cret", "relay-t0ken", "archive-s3cret" }) Assert.DoesNotContain(secret, text);
        var back = IpcJson.FromElement<SettingsDto>(read.Payload)!;
        Assert.Equal(12, back.Retention);
        Assert.Equal("mail.example.com", back.SmtpHost);
        // The 50 saved for upload throttling reads back as 0 on Solo.
        Assert.Equal(0, back.UploadThrottleMbps);   // throttling is a Datacenter feature
        // The read-back reports that each secret is stored without returning it.
        Assert.True(back.HasSmtpPassword && back.HasMailServiceToken && back.HasEncryptionPassword);

        // The saved SMTP password is not lent to another server, neither by saving nor by a test.
        back.SmtpHost = "collector.example.net";
        var save = await RawAsync(agent, IpcMethod.SaveSettings, back);
        Assert.False(save.Ok);
        Assert.Contains("Enter the SMTP password again", save.Error);
        // The same settings given as overrides to a test mail are refused for the same reason.
        var test = await RawAsync(agent, IpcMethod.SendTestEmail, new TestEmailRequest { Recipients = "ops@example.com", OverrideSettings = back });
        Assert.False(test.Ok);
        Assert.Contains("not sent to a different server", test.Error);

        // The archive password is the one saved; cleared, it is created once and then kept.
        Assert.Equal("archive-s3cret", (await agent.CallAsync<ArchiveKeyDto>(IpcMethod.RevealArchivePassword)).Password);
        var clear = await agent.CallAsync<SettingsDto>(IpcMethod.GetSettings);
        // An empty password clears the saved one; the next reveal creates a 32-character password
        // and later reveals return that same value.
        clear.EncryptionPassword = "";
        await agent.CallAsync<SettingsDto>(IpcMethod.SaveSettings, clear);
        var created = (await agent.CallAsync<ArchiveKeyDto>(IpcMethod.RevealArchivePassword)).Password;
        Assert.Equal(32, created.Length);
        Assert.Equal(created, (await agent.CallAsync<ArchiveKeyDto>(IpcMethod.RevealArchivePassword)).Password);
    }

    [Fact]
    public async Task Test_mail_arrives_through_the_customers_smtp_server_and_the_relay_stand_in()
    {
        using var agent = AgentProcess.Start();
        // The sink listens on a free local port and completes with the raw text of the first
        // message it receives.
        var (port, received) = LoopbackServers.SmtpSink();
        await agent.CallAsync<SettingsDto>(IpcMethod.SaveSettings, new SettingsDto
        {
            UseCustomSmtp = true, SmtpHost = "127.0.0.1", SmtpPort = port, SmtpFromAddress = "mirito@example.com",
        });
        Assert.True(await agent.CallAsync<bool>(IpcMethod.SendTestEmail, new TestEmailRequest { Recipients = "ops@example.com" }));
        var message = MimeKit.MimeMessage.Load(new MemoryStream(Encoding.UTF8.GetBytes(await received.WaitAsync(TimeSpan.FromSeconds(30)))));
        Assert.StartsWith("[MiriTo] Test", message.Subject);
        Assert.Equal("ops@example.com", message.To.Mailboxes.Single().Address);

        var outbox = Path.Combine(agent.Root, "relay");
        // Runs the relay script with port 0, an outbox folder and a token; its first output line
        // is "listening on " followed by the address to use.
        var info = new ProcessStartInfo("python3") { RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var a in new[] { Path.Combine(LoopbackServers.RepoRoot(), "stubs", "mail-relay", "relay.py"), "--port", "0", "--out", outbox, "--token", "t0ken" })
            info.ArgumentList.Add(a);
        using var relay = Process.Start(info)!;
        try
        {
            var address = (await relay.StandardOutput.ReadLineAsync())!.Replace("listening on ", "");
            // New settings with the relay endpoint and token and no custom SMTP, so the test mail
            // goes through the relay.
            await agent.CallAsync<SettingsDto>(IpcMethod.SaveSettings, new SettingsDto { MailServiceEndpoint = address, MailServiceToken = "t0ken" });
            Assert.True(await agent.CallAsync<bool>(IpcMethod.SendTestEmail, new TestEmailRequest { Recipients = "ops@example.com" }));
            // The relay writes each accepted message to the outbox as a JSON file with subject and
            // to fields.
            using var stored = JsonDocument.Parse(File.ReadAllText(Assert.Single(Directory.GetFiles(outbox, "*.json"))));
            Assert.StartsWith("[MiriTo] Test", stored.RootElement.GetProperty("subject").GetString());
            Assert.Equal("ops@example.com", stored.RootElement.GetProperty("to")[0].GetString());
        }
        finally { relay.Kill(); }
    }

    [Fact]
    public async Task Webhooks_and_run_reports_are_refused_on_Solo()
    {
        using var agent = AgentProcess.Start();
        var test = await RawAsync(agent, IpcMethod.SendTestWebhook, new TestWebhookRequest { Url = "https://127.0.0.1:9/hook", Format = WebhookFormat.Slack });
        Assert.False(test.Ok);
        Assert.Contains("Outbound webhook is part of the Server edition", test.Error);

        // A file-set job with shadow copy off; each variant differs only in the notification it
        // enables.
        JobDto Job(string name) => new()
        {
            Name = name,
            Connection = new ConnectionDto { Engine = DbEngine.Files, Server = Environment.MachineName },
            Files = new FileSetDto { Name = name, Sources = [agent.Root], UseShadowCopy = false },
            Destinations = [new DestinationDto { Id = "folder", Kind = DestinationKind.LocalFolder, Target = Path.Combine(agent.Root, "backups") }],
        };
        var emailed = Job("Mailed");
        emailed.Email = new EmailDto { Enabled = true, Recipients = "ops@example.com", OnFailure = true };
        var posted = Job("Posted");
        posted.Webhook = new WebhookDto { Enabled = true, Format = WebhookFormat.Teams, OnFailure = true };
        // Saving each job is refused with its own feature's name, and none is stored.
        foreach (var (job, feature) in new[] { (emailed, "Email notification"), (posted, "Outbound webhook") })
        {
            var save = await RawAsync(agent, IpcMethod.SaveJob, job);
            Assert.False(save.Ok);
            Assert.Contains(feature + " is part of the Server edition", save.Error);
        }
        Assert.Empty(await agent.CallAsync<List<JobDto>>(IpcMethod.ListJobs));
    }

    [Fact]
    public async Task Licence_is_Solo_and_is_not_changed_without_the_licensing_service()
    {
        using var agent = AgentProcess.Start();
        // Saved with two databases, so the licence reports two in use.
        await agent.CallAsync<JobDto>(IpcMethod.SaveJob, new JobDto
        {
            Name = "Shop",
            Connection = new ConnectionDto { Engine = DbEngine.MySql, Server = "127.0.0.1", Port = 1 },
            Databases = ["shop", "crm"],
            Destinations = [new DestinationDto { Id = "folder", Kind = DestinationKind.LocalFolder, Target = Path.Combine(agent.Root, "backups") }],
        });
        var licence = await agent.CallAsync<LicenceDto>(IpcMethod.GetLicence);
        Assert.Equal("Solo", licence.Edition);
        Assert.Equal(LicenceService.OfflineFingerprint, licence.Fingerprint);
        // Solo limits: two jobs, two databases, one destination per job; the saved job uses both
        // databases.
        Assert.Equal((2, 2, 1, 2), (licence.MaxJobs, licence.MaxDatabases, licence.MaxDestinationsPerJob, licence.DatabasesInUse));

        // Activation by key needs the licensing service, and none can be reached.
        var activate = await agent.CallAsync<LicenceActionResult>(IpcMethod.ActivateLicence,
            new LicenceActivateRequest { Key = "LEOC-AB12C-DE34F-GH56J-KL78M" });
        Assert.False(activate.Ok);
        Assert.Contains("could not be reached", activate.Message);

        // A token in the vendor's format, for this machine, signed by a key that is not the vendor's.
        static string Url(byte[] b) => Convert.ToBase64String(b).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        var payload = Url(Encoding.UTF8.GetBytes(
            $$"""{"typ":"licence","key":"LEOC-AB12C-DE34F-GH56J-KL78M","edition":"datacenter","holder":"Test","seats":1,"fingerprint":"{{licence.Fingerprint}}","issued":"{{DateTimeOffset.UtcNow:O}}","offline":true}"""));
        // A fresh P-256 key signs the payload in the fixed-size r||s format, giving a well-formed
        // token the agent cannot verify.
        using var other = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var signature = other.SignData(Encoding.ASCII.GetBytes(payload), HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
        var apply = await agent.CallAsync<LicenceActionResult>(IpcMethod.ApplyLicenceToken,
            new LicenceActivateRequest { Token = $"LEOU1.{payload}.{Url(signature)}" });
        Assert.False(apply.Ok);
        Assert.Contains("could not be verified", apply.Message);

        // Deactivation fails when no licence is held.
        var deactivate = await agent.CallAsync<LicenceActionResult>(IpcMethod.DeactivateLicence);
        Assert.False(deactivate.Ok);
        Assert.Contains("No licence is held", deactivate.Message);
        // After all three failed actions the licence is still Solo.
        Assert.All(new[] { activate, apply, deactivate }, r => Assert.Equal("Solo", r.Licence!.Edition));
    }

    [Fact]
    public async Task Maintenance_at_start_prunes_old_runs_sweeps_old_work_folders_and_records_no_unverified_update()
    {
        // The same base64url encoding, applied to strings.
        static string Url(string s) => Convert.ToBase64String(Encoding.UTF8.GetBytes(s)).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        // An update manifest whose signature is 64 x bytes, so it cannot verify.
        var manifest = "LEOU1." + Url("""{"typ":"update","version":"99.0.0","issued":"2030-01-01T00:00:00Z"}""") + "." + Url(new string('x', 64));
        // A local HTTP server answers the update feed with this manifest; asked completes when the
        // agent requests it.
        var (port, asked) = LoopbackServers.Http($$"""{"version":"99.0.0","manifest":"{{manifest}}"}""");
        string? oldFolder = null, freshFolder = null;
        // The callback runs before the agent starts, seeding its database and work folders.
        using var agent = AgentProcess.Start(a =>
        {
            a.UpdateFeed = $"http://127.0.0.1:{port}/v1/backup/updates";
            var db = new BrarevelDatabase(Path.Combine(a.Home, "mirito.db"));
            var settings = new SettingsStore(db, new SecretStore(db));
            settings.SaveAsync(new SettingsDto { Retention = 10 }).Wait();   // keeps max(50, 3 × 10) runs a job
            var runs = new RunStore(db);
            // 52 runs for one job, r0 oldest to r51 newest, an hour apart; keeping 50 leaves r2
            // onwards.
            for (var i = 0; i < 52; i++)
                runs.CreateAsync(new RunDto
                {
                    Id = "r" + i, JobId = "j1", JobName = "Nightly", Status = RunStatus.Succeeded,
                    StartedUtc = DateTime.UtcNow.AddHours(i - 60), FinishedUtc = DateTime.UtcNow.AddHours(i - 60),
                }).Wait();
            // A work folder last written three days ago is swept; one created now is kept.
            oldFolder = Directory.CreateDirectory(Path.Combine(a.Home, "Temp", "run-old")).FullName;
            Directory.SetLastWriteTime(oldFolder, DateTime.Now.AddDays(-3));
            freshFolder = Directory.CreateDirectory(Path.Combine(a.Home, "Temp", "restore-fresh")).FullName;
        });

        await asked.WaitAsync(TimeSpan.FromSeconds(60));
        var history = new RunStore(new BrarevelDatabase(Path.Combine(agent.Home, "mirito.db")));
        var log = Path.Combine(agent.Home, "Logs", $"mirito-{DateTime.Now:yyyyMMdd}.log");
        // True once the log records the failed update check, the job's history is down to 50 and
        // the old folder is gone; polled every 200 ms for up to 20 seconds.
        bool Done() => File.Exists(log) && File.ReadAllText(log).Contains("Update check: Could not verify")
                       && history.GetHistory("j1", 100).Count == 50 && !Directory.Exists(oldFolder);
        for (var waited = 0; waited < 100 && !Done(); waited++) await Task.Delay(200);
        Assert.Contains("Update check: Could not verify", File.ReadAllText(log));
        Assert.Equal(50, history.GetHistory("j1", 100).Count);
        Assert.Null(history.Get("r1"));
        Assert.NotNull(history.Get("r2"));
        Assert.False(Directory.Exists(oldFolder));
        Assert.True(Directory.Exists(freshFolder));
        var settingsNow = await agent.CallAsync<SettingsDto>(IpcMethod.GetSettings);
        // An update that could not be verified leaves no latest version or check time in the
        // settings.
        Assert.Null(settingsNow.LatestVersion);
        Assert.Null(settingsNow.LastUpdateCheckUtc);
    }
}
