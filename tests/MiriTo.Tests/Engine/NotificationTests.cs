/*
 * Checks that run reports leave the program by each delivery route: email through a configured
 * SMTP server, email through an HTTP relay process, and webhooks in each format. It also checks
 * the relay's refusal message, the https-only rule and the send-or-skip decision for each run
 * status. Each test instance gets its own temporary database, on which SecretStore and
 * SettingsStore are built. A test changes settings or secrets, saves them, then constructs a
 * notifier that reads them. Servers come from LoopbackServers, and the sending tests read back
 * what the server captured.
 */
using System.Diagnostics;
using System.Net.Http;
using System.Text.Json;
using MimeKit;
using MiriTo.Contracts;
using MiriTo.Core.Storage;
using MiriTo.Engine.Notifications;

namespace MiriTo.Tests.Engine;

// Run reports through the customer's SMTP server, the hosted relay's stand-in and a webhook.
public class NotificationTests : IDisposable {
    /// <summary>
    /// A fresh folder per test instance. Dispose swallows IOException so that a file still held
    /// open does not fail the test.
    /// </summary>
    readonly string root = Directory.CreateTempSubdirectory("mirito-notify-").FullName;
    readonly SecretStore secrets;
    readonly SettingsStore settings;

    public NotificationTests() {
        var db = new BrarevelDatabase(Path.Combine(root, "mirito.db"));
        secrets = new SecretStore(db);
        // SettingsStore takes the SecretStore as well; both sit on the same database file.
        settings = new SettingsStore(db, secrets);
    }

    public void Dispose() { try { Directory.Delete(root, recursive: true); } catch (IOException) { } }

    /// <summary>
    /// Email and webhook are both enabled with OnFailure set, and FailedRun has status Failed, so
    /// both notifiers are expected to send.
    /// </summary>
    static JobDto Job() => new() {
        Id = "j1", Name = "Nightly CRM",
        Email = new EmailDto { Enabled = true, Recipients = "ops@example.com", OnFailure = true },
        Webhook = new WebhookDto { Enabled = true, Format = WebhookFormat.Slack, OnFailure = true },
    };

    static RunDto FailedRun() => new() {
        JobId = "j1", JobName = "Nightly CRM", Status = RunStatus.Failed,
        StartedUtc = DateTime.UtcNow.AddMinutes(-3), FinishedUtc = DateTime.UtcNow, PrimaryDatabase = "crm",
    };

    [Fact]
    public async Task RunReportGoesThroughTheCustomersSmtpServer() {
        var (port, received) = LoopbackServers.SmtpSink();
        var s = settings.Get();
        // UseCustomSmtp points EmailNotifier at the given host; the port is the sink's random
        // loopback port.
        s.UseCustomSmtp = true; s.SmtpHost = "127.0.0.1"; s.SmtpPort = port; s.SmtpFromAddress = "mirito@example.com";
        await settings.SaveAsync(s);

        await new EmailNotifier(settings).SendRunReportAsync(Job(), FailedRun(), CancellationToken.None);

        // The 30-second limit stops a notifier that never connects from hanging the test. The
        // captured DATA is parsed as a MIME message to check the subject and the recipient.
        var message = MimeMessage.Load(new MemoryStream(System.Text.Encoding.UTF8.GetBytes(await received.WaitAsync(TimeSpan.FromSeconds(30)))));
        Assert.Contains("Nightly CRM", message.Subject);
        Assert.Equal("ops@example.com", message.To.Mailboxes.Single().Address);
    }

    [Fact]
    public async Task RunReportGoesThroughTheRelayStandIn() {
        var outbox = Path.Combine(root, "relay");
        var info = new ProcessStartInfo("python3") { RedirectStandardOutput = true, RedirectStandardError = true };
        // With port 0 the relay picks a free port and reports its address on its first line of
        // standard output, which is read next.
        foreach (var a in new[] { Path.Combine(LoopbackServers.RepoRoot(), "stubs", "mail-relay", "relay.py"), "--port", "0", "--out", outbox, "--token", "t0ken" })
            info.ArgumentList.Add(a);
        using var relay = Process.Start(info)!;
        try {
            // Removing the prefix leaves the endpoint address the notifier posts to.
            var address = (await relay.StandardOutput.ReadLineAsync())!.Replace("listening on ", "");
            var s = settings.Get();
            s.MailServiceEndpoint = address; s.MailServiceToken = "t0ken";
            await settings.SaveAsync(s);

            await new EmailNotifier(settings).SendRunReportAsync(Job(), FailedRun(), CancellationToken.None);

            // The relay writes each accepted message as a JSON file in the outbox; Single requires
            // exactly one.
            using var stored = JsonDocument.Parse(File.ReadAllText(Directory.GetFiles(outbox, "*.json").Single()));
            Assert.Contains("Nightly CRM", stored.RootElement.GetProperty("subject").GetString());
            Assert.Equal("ops@example.com", stored.RootElement.GetProperty("to")[0].GetString());
        }
        finally { relay.Kill(); }
    }

    [Fact]
    public async Task RelayRefusalBecomesAdviceNamingTheStatus() {
        // The answer comes with HTTP 200 but says ok false. The notifier must still treat it as a
        // refusal, turn the code into advice about the hourly limit and carry the request id
        // along.
        var (port, _) = LoopbackServers.Http("""{"ok":false,"code":"install_rate_limited","request_id":"r1"}""");
        var s = settings.Get();
        s.MailServiceEndpoint = $"http://127.0.0.1:{port}/"; s.MailServiceToken = "t";
        await settings.SaveAsync(s);

        var error = await Assert.ThrowsAsync<InvalidOperationException>(
            () => new EmailNotifier(settings).SendRunReportAsync(Job(), FailedRun(), CancellationToken.None));
        // The test pins the advice text, not the raw code.
        Assert.Contains("50 messages an hour", error.Message);
        Assert.Contains("request_id r1", error.Message);
    }

    [Theory]
    [InlineData(WebhookFormat.Slack)]
    [InlineData(WebhookFormat.Teams)]
    [InlineData(WebhookFormat.Json)]
    public async Task WebhookPostsTheFormatsBodyToTheJobsAddress(WebhookFormat format) {
        using var certificate = LoopbackServers.SelfSigned();
        var (port, received) = LoopbackServers.Http("ok", certificate);
        // The webhook address is read from the secret store under the job's id, not from
        // WebhookDto.
        await secrets.SetAsync("job", "j1", "webhook-url", $"https://127.0.0.1:{port}/hook");
        // Accepts only the certificate whose thumbprint matches the self-signed one, so TLS is
        // really negotiated.
        using var http = new HttpClient(new HttpClientHandler {
            ServerCertificateCustomValidationCallback = (_, presented, _, _) => presented?.Thumbprint == certificate.Thumbprint,
        });

        var job = Job();
        job.Webhook.Format = format;
        // This constructor takes the prepared HttpClient; the https test below uses the one
        // without it.
        await new WebhookNotifier(secrets, http).SendRunReportAsync(job, FailedRun());

        using var body = JsonDocument.Parse(await received.WaitAsync(TimeSpan.FromSeconds(30)));
        var root = body.RootElement;
        // Each format puts the summary at a different place in its JSON body.
        var summary = format switch {
            WebhookFormat.Slack => root.GetProperty("blocks")[0].GetProperty("text").GetProperty("text").GetString(),
            WebhookFormat.Teams => root.GetProperty("attachments")[0].GetProperty("content").GetProperty("body")[0].GetProperty("text").GetString(),
            _ => root.GetProperty("summary").GetString(),
        };
        Assert.Contains("\"Nightly CRM\" FAILED", summary);
    }

    [Fact]
    public async Task WebhookRefusesAPlainHttpAddress() {
        var error = await Assert.ThrowsAsync<InvalidOperationException>(
            () => new WebhookNotifier(secrets).SendTestAsync("http://hooks.example/x", WebhookFormat.Slack, CancellationToken.None));
        Assert.Contains("https://", error.Message);
    }

    [Theory]
    [InlineData(RunStatus.Succeeded, false)]
    [InlineData(RunStatus.Warning, true)]
    [InlineData(RunStatus.Cancelled, true)]
    public void WebhookFollowsTheSuccessAndFailureToggles(RunStatus status, bool sent) =>
        Assert.Equal(sent, WebhookNotifier.ShouldSend(new WebhookDto { Enabled = true, OnFailure = true }, status));
}
