using System.Text;
using MiriTo.Contracts;
using MiriTo.Core.Diagnostics;
using MiriTo.Core.Storage;

namespace MiriTo.Engine.Notifications;

/// <summary>
/// Posts run outcomes to a job's webhook (Slack, Teams or a custom JSON receiver), in the body
/// <see cref="WebhookPayload"/> builds for the job's format. The address is a credential, since
/// whoever holds it can post to the channel, so it is read from the secret store and never logged.
/// </summary>
public sealed class WebhookNotifier
{
    private static readonly HttpClient SharedHttp = new() { Timeout = TimeSpan.FromSeconds(30) };

    private readonly SecretStore _secrets;
    private readonly HttpClient _http;

    public WebhookNotifier(SecretStore secrets, HttpClient? http = null)
    {
        _secrets = secrets;
        _http = http ?? SharedHttp;
    }

    public async Task SendRunReportAsync(JobDto job, RunDto run, CancellationToken ct = default)
    {
        if (!ShouldSend(job.Webhook, run.Status)) return;

        var url = _secrets.Get("job", job.Id, "webhook-url");
        if (string.IsNullOrWhiteSpace(url))
            throw new InvalidOperationException("The webhook is switched on, but no address is saved for it.");

        await PostAsync(url, WebhookPayload.Build(job.Webhook.Format, job, run), ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Whether a run outcome is posted, by the same rule as <see cref="EmailNotifier.ShouldSend"/>:
    /// success and failure have their own toggles, a cancelled run follows the failure toggle, and
    /// a run with warnings is posted when either toggle is on.
    /// </summary>
    public static bool ShouldSend(WebhookDto webhook, RunStatus status)
    {
        if (!webhook.Enabled) return false;
        if (status is RunStatus.Failed or RunStatus.Cancelled) return webhook.OnFailure;
        if (status == RunStatus.Warning) return webhook.OnFailure || webhook.OnSuccess;
        return webhook.OnSuccess;
    }

    /// <summary>
    /// Posts a sample success to an address that has not been saved yet, so a typo shows up now
    /// rather than when a job next finishes.
    /// </summary>
    public Task SendTestAsync(string url, WebhookFormat format, CancellationToken ct)
    {
        var now = DateTime.UtcNow;
        var job = new JobDto { Name = "MiriTo webhook test" };
        var run = new RunDto
        {
            JobId = job.Id,
            JobName = job.Name,
            Kind = BackupKind.Full,
            Status = RunStatus.Succeeded,
            StartedUtc = now,
            FinishedUtc = now,
        };
        return PostAsync(url, WebhookPayload.Build(format, job, run), ct);
    }

    /// <summary>
    /// Only an https address is accepted: the body names machines, jobs and databases, and the
    /// address itself is what lets anyone post to the channel.
    /// </summary>
    public static bool IsAcceptable(string url)
        => Uri.TryCreate(url?.Trim(), UriKind.Absolute, out Uri? uri)
           && uri.Scheme == Uri.UriSchemeHttps
           && uri.Host.Length > 0;

    private async Task PostAsync(string url, string body, CancellationToken ct)
    {
        if (!IsAcceptable(url))
            throw new InvalidOperationException("The webhook address must start with https://");

        using var content = new StringContent(body, Encoding.UTF8, "application/json");
        using var response = await _http.PostAsync(url.Trim(), content, ct).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
        {
            // The receiver's own words help (Slack answers "invalid_payload", "no_service"), but
            // only the start of them is kept. The address is left out: it is the credential.
            var said = (await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false)).Trim();
            if (said.Length > 200) said = said[..200] + "…";
            throw new InvalidOperationException(
                $"The webhook answered {(int)response.StatusCode} {response.ReasonPhrase}" + (said.Length > 0 ? ": " + said : "."));
        }
        AppLog.Info("Run outcome posted to the webhook at " + new Uri(url.Trim()).Host + ".");
    }
}
