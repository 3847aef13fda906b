using System.Net.Http.Json;
using System.Reflection;
using System.Text.Json;
using System.Text.RegularExpressions;
using MiriTo.Contracts;
using MiriTo.Core.Diagnostics;
using MiriTo.Core.Storage;

namespace MiriTo.Engine.Notifications;

/// <summary>
/// Sends run reports, through whichever route has been configured (WP11 Phase 2, 4.6.0):
/// the MiriTo mail service (the default — no SMTP account on the customer's machine), or a
/// customer's own SMTP server for a business that genuinely needs reports to come from its
/// own domain. MailServiceAdvice turns a mail service failure into an instruction.
/// </summary>
public sealed class EmailNotifier
{
    private readonly SettingsStore _settingsStore;

    private readonly MiriToMailClient _relay;
    private readonly SmtpMailClient _smtp;

    /// <summary>
    /// Consecutive relay failures this process has seen. An unattended failure is only escalated
    /// once it has repeated more often than the advice allows.
    /// </summary>
    private int _consecutiveRelayFailures;

    /// <summary>
    /// The token this build carries, if one was embedded at build time (4.10.0), read from the
    /// assembly metadata. Read from the assembly rather than the settings store on purpose: it
    /// belongs to this build, so it cannot be saved against it or handed to another one. Null in
    /// a build that was not given one.
    /// </summary>
    private static readonly string? BuiltInToken =
        typeof(EmailNotifier).Assembly.GetCustomAttributes<System.Reflection.AssemblyMetadataAttribute>()
            .FirstOrDefault(a => a.Key == "MiriToMailToken")?.Value is { Length: > 0 } t ? t : null;

    public EmailNotifier(SettingsStore settingsStore)
    {
        _settingsStore = settingsStore;
        _relay = new MiriToMailClient();
        _smtp = new SmtpMailClient();
    }

    public async Task SendRunReportAsync(JobDto job, RunDto run, CancellationToken ct)
    {
        if (!ShouldSend(job.Email, run.Status)) return;

        await SendAsync(job.Email.Recipients, EmailTemplate.Subject(job, run), note => EmailTemplate.RunReport(job, run, note), ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Whether a run outcome warrants an email (WP8 Phase 1d): success and failure have own toggles, and a
    /// completed run with warnings is sent when either toggle is on. Extracted from
    /// <see cref="SendRunReportAsync"/> so it is unit-testable.
    /// </summary>
    public static bool ShouldSend(EmailDto email, RunStatus status)
    {
        if (!email.Enabled || string.IsNullOrWhiteSpace(email.Recipients)) return false;
        // Cancelled counts as a failure, so it follows the failure toggle.
        var failed = status is RunStatus.Failed or RunStatus.Cancelled;
        var warned = status == RunStatus.Warning;
        if (failed) return email.OnFailure;
        // A run with warnings is sent if either toggle is on.
        if (warned) return email.OnFailure || email.OnSuccess;
        return email.OnSuccess;
    }

    /// <summary>
    /// Sends a test email over the configured route, or over the given settings when they are passed.
    /// </summary>
    public Task SendTestAsync(string recipients, SettingsDto? overrideSettings, CancellationToken ct)
        => SendTestAsync(recipients, overrideSettings, false, ct);

    /// <summary>
    /// A failure report as the test, so the layout of an alert can be seen rather than guessed at.
    /// </summary>
    public async Task SendTestAsync(string recipients, SettingsDto? overrideSettings, bool asFailure, CancellationToken ct)
    {
        var subject = asFailure
            ? "[MiriTo] Test — backup failure report from " + Environment.MachineName
            : "[MiriTo] Test — backup success report from " + Environment.MachineName;
        await SendAsync(recipients, subject, note => EmailTemplate.Test(asFailure, note), ct, overrideSettings,
            interactive: true).ConfigureAwait(false);
    }

    // `interactive` is true where a person is waiting at the button. Those are the one place a
    // first failure is always worth diagnosing; a run at 3am is not.
    private async Task SendAsync(string recipients, string subject, Func<string, string> render, CancellationToken ct,
                                 SettingsDto? overrideSettings = null, bool interactive = false)
    {
        var stored = _settingsStore.Get();
        var effective = overrideSettings ?? stored;

        if (UsesCustomSmtp(effective))
        {
            // Testing a draft changes the host and maybe the account before anything is saved. Sending
            // the password that was saved for the PREVIOUS pair in that situation would hand a still
            // valid one to a point the user is trying out — so the test asks for it instead, and only
            // falls back to the saved password when the endpoint is the one already in use.
            if (overrideSettings != null && overrideSettings.SmtpPassword == null
                && _settingsStore.GetSmtpPassword() is { Length: > 0 } dormant
                && !Core.Security.CredentialBinding.SameSmtp(stored, overrideSettings))
            {
                throw new InvalidOperationException(
                    "Enter the SMTP password to test this server. The saved password belongs to " +
                    (string.IsNullOrWhiteSpace(stored.SmtpHost) ? "another server" : stored.SmtpHost) +
                    ", and it is not sent to a different server, port or account until it is typed again.");
            }
            // For SMTP, render gets a null note, so no not-monitored line is added.
            await SendViaSmtpAsync(effective, recipients, subject, render(null!), ct).ConfigureAwait(false);
            return;
        }

        // The saved token must never travel to a host other than the one it was saved for. A tester
        // pointing the form at a different one is asked for its token instead of having the saved one
        // silently turned into an unauthenticated request.
        if (overrideSettings != null && !Core.Security.CredentialBinding.SameMailEndpoint(stored, overrideSettings)
            && overrideSettings.MailServiceToken == null)
        {
            throw new InvalidOperationException(
                "Enter the mail service token to test a different mail service address. The saved token " +
                "is only sent to the address it was saved for.");
        }

        // Token precedence is the draft or effective setting first, then the saved token, then the
        // token built into this build.
        var token = effective.MailServiceToken ?? _settingsStore.GetMailServiceToken() ?? BuiltInToken;
        if (string.IsNullOrWhiteSpace(token))
            throw new InvalidOperationException(Advise(MailServiceAdvice.ForMissingToken(), interactive));

        // Without a reply-to address the message says that replies are not read.
        var replyTo = string.IsNullOrWhiteSpace(effective.ReplyTo) ? null : effective.ReplyTo.Trim();
        // The note is passed only when there is no reply-to address; otherwise null is passed.
        var htmlBody = render(replyTo == null
            ? "This mailbox is not monitored and replies are not read. For help, please write to support@mail-desk.example."
            : null!);

        // A blank endpoint falls back to the default one.
        var endpoint = string.IsNullOrWhiteSpace(effective.MailServiceEndpoint)
            ? new SettingsDto().MailServiceEndpoint
            : effective.MailServiceEndpoint;
        var result = await _relay.SendAsync(endpoint, token, recipients, subject, htmlBody,
            PlainTextFrom(htmlBody), replyTo, null, ct).ConfigureAwait(false);
        if (!result.Ok)
        {
            // The status, code and request id go with the advice.
            var detail = $"[{result.Status} {result.Code}, request_id {result.RequestId ?? "none"}]";
            throw new InvalidOperationException(Advise(MailServiceAdvice.For(result), interactive) + " " + detail);
        }
        // Reset on success: the escalation is about failures in a row.
        _consecutiveRelayFailures = 0;
        AppLog.Info("Run report sent via the MiriTo mail service. request_id=" + result.RequestId);
    }

    private string Advise(MailAdvice advice, bool interactive)
    {
        // Every call counts as a failure, including a missing token, and the count only resets
        // after a relay success.
        _consecutiveRelayFailures++;
        // The full advice, which suggests SMTP, is given straight away when someone is waiting at
        // the button, and unattended only after more failures than the advice allows; otherwise
        // just the cause is returned.
        if (advice.SmtpWouldHelp && (interactive || _consecutiveRelayFailures > advice.RepeatsBeforeAdvising))
        {
            AppLog.Warn($"MiriTo's email service is not usable from this machine " +
                        $"({advice.Kind}, {_consecutiveRelayFailures} consecutive failure(s)). {advice.Full}");
            return advice.Full;
        }
        return advice.Cause;
    }

    /// <summary>
    /// Whether the user has pointed MiriTo at their own SMTP server. When this is true the
    /// token is NOT sent anywhere — the message is delivered by the protocol client this
    /// package provides, over a connection it makes itself.
    /// </summary>
    public static bool UsesCustomSmtp(SettingsDto settings)
        => settings.UseCustomSmtp && !string.IsNullOrWhiteSpace(settings.SmtpHost);

    private async Task SendViaSmtpAsync(SettingsDto settings, string recipients, string subject, string htmlBody, CancellationToken ct)
    {
        // If neither a draft nor a saved password exists, an empty password is passed on.
        var password = settings.SmtpPassword ?? _settingsStore.GetSmtpPassword() ?? "";
        await _smtp.SendAsync(settings, password, recipients, subject, htmlBody, PlainTextFrom(htmlBody), ct)
                   .ConfigureAwait(false);
    }

    /// <summary>True when this copy of MiriTo was built with a report-service token baked in.</summary>
    public static bool HasBuiltInToken => BuiltInToken != null;

    // A plain-text alternative to the HTML body.
    private static string PlainTextFrom(string html)
    {
        // Script and style blocks are removed, together with their contents, before any other tags
        // are stripped, so their code never reaches the text body.
        var noScripts = Regex.Replace(html, "<(script|style)[^>]*>.*?</\\1>", " ", RegexOptions.Singleline | RegexOptions.IgnoreCase);
        var withBreaks = Regex.Replace(noScripts, "<br\\s*/?>|</p>|</tr>|</div>", "\n", RegexOptions.IgnoreCase);
        var withoutTags = Regex.Replace(withBreaks, "<[^>]+>", " ");
        // HTML entities are decoded after the tags are removed; spaces are then collapsed,
        // whitespace around line breaks is trimmed, and runs of three or more newlines become one
        // blank line.
        return Regex.Replace(Regex.Replace(Regex.Replace(System.Net.WebUtility.HtmlDecode(withoutTags), "[ \\t]+", " "), "\\s*\\n\\s*", "\n"), "\n{3,}", "\n\n").Trim();
    }
}
