using System.Net;
using MiriTo.Contracts;
using MiriTo.Core.Diagnostics;
using MailKit;
using MailKit.Net.Smtp;
using MailKit.Security;
using MimeKit;

namespace MiriTo.Engine.Notifications;

/// <summary>
/// Sends run reports through a mail relay using STARTTLS or implicit TLS, with password
/// authentication. One connection per message.
///
/// <para>This deliberately supports only username and password. Operating some servers
/// requires OAuth 2.0 — Microsoft stopped accepting account passwords for Exchange Online
/// SMTP, for example — and supporting that is a different feature rather than an option set
/// that belongs here quietly.</para>
/// </summary>
public sealed class SmtpMailClient
{
    private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(60);

    public async Task SendAsync(SettingsDto settings, string password, string recipients, string subject,
                                string htmlBody, string textBody, CancellationToken ct = default)
    {
        MimeMessage message = Build(settings, recipients, subject, htmlBody, textBody);

        using SmtpClient client = new() { Timeout = (int)Timeout.TotalMilliseconds };
        try
        {
            // Connect and send run on a fresh client each call, so no state carries between
            // reports; the 60-second timeout applies to each network operation rather than to the
            // whole send.
            await client.ConnectAsync(settings.SmtpHost.Trim(), settings.SmtpPort, SecurityFor(settings), ct).ConfigureAwait(false);

            // Only authenticate when the server actually offered it.
            if (!string.IsNullOrWhiteSpace(settings.SmtpUser) && client.Capabilities.HasFlag(SmtpCapabilities.Authentication))
                await client.AuthenticateAsync(settings.SmtpUser.Trim(), password, ct).ConfigureAwait(false);

            await client.SendAsync(message, ct).ConfigureAwait(false);
            // quit: true sends QUIT so the relay ends the session cleanly; a failure here still
            // lands in the catch blocks below even though the message was already accepted.
            await client.DisconnectAsync(quit: true, ct).ConfigureAwait(false);
        }
        catch (MailKit.Security.AuthenticationException auth)
        {
            // Each catch rewraps the error as InvalidOperationException with the host named,
            // keeping the original as the inner exception so callers need to handle a single type.
            throw new InvalidOperationException(
                $"{settings.SmtpHost} rejected the credentials for {settings.SmtpUser}. If the mailbox has " +
                "multi-factor authentication, an ordinary password will not work — create an app password " +
                $"instead. ({auth.Message})", auth);
        }
        catch (SmtpCommandException command) when (command.ErrorCode == SmtpErrorCode.SenderNotAccepted)
        {
            // The sender here is whatever was configured, not necessarily what the server holds
            // an account for.
            throw new InvalidOperationException(
                $"{settings.SmtpHost} refused to send as {FromAddress(settings)}. Most servers only accept a " +
                $"From address belonging to the authenticated mailbox or to a domain they host. ({command.Message})", command);
        }
        catch (SmtpCommandException command) when (command.ErrorCode == SmtpErrorCode.RecipientNotAccepted)
        {
            throw new InvalidOperationException($"{settings.SmtpHost} refused the recipient address: {command.Message}", command);
        }
        catch (MailKit.Security.SslHandshakeException handshake)
        {
            throw new InvalidOperationException(
                $"The TLS handshake with {settings.SmtpHost}:{settings.SmtpPort} failed. Check that the " +
                "encryption setting matches the port — 465 is TLS from the first byte, 587 and 25 use " +
                "STARTTLS — and that the server's certificate is trusted by this machine. (" +
                handshake.Message + ")", handshake);
        }
        catch (NotSupportedException refused) when (SecurityFor(settings) == SecureSocketOptions.StartTls)
        {
            // A relay that does not offer STARTTLS surfaces as NotSupportedException before any
            // credentials are sent. Say what actually happened.
            throw new InvalidOperationException(
                $"{settings.SmtpHost}:{settings.SmtpPort} did not offer STARTTLS, so the report was not " +
                "sent and the password was not either. If this relay genuinely has no TLS and the network " +
                "to it is trusted, set the encryption to None. Otherwise something between this machine " +
                $"and the relay may be removing the offer. ({refused.Message})", refused);
        }
        catch (Exception error) when (error is not OperationCanceledException and not InvalidOperationException)
        {
            // Cancellation passes through unchanged, and exceptions already rewrapped above are
            // excluded so they are not wrapped a second time.
            throw new InvalidOperationException($"Could not send through {settings.SmtpHost}:{settings.SmtpPort}. {error.Message}", error);
        }

        // Reached only when every step succeeded, since each catch rethrows.
        AppLog.Info($"Run report sent through {settings.SmtpHost} as {FromAddress(settings)}.");
    }

    public static MimeMessage Build(SettingsDto settings, string recipients, string subject,
                                    string htmlBody, string textBody)
    {
        MimeMessage message = new();
        message.From.Add(new MailboxAddress(
            string.IsNullOrWhiteSpace(settings.SmtpFromName) ? "MiriTo Backup" : settings.SmtpFromName.Trim(),
            FromAddress(settings)));

        foreach (string address in Split(recipients))
            message.To.Add(MailboxAddress.Parse(address));
        if (message.To.Count == 0)
            throw new InvalidOperationException("No recipient addresses were supplied.");

        if (!string.IsNullOrWhiteSpace(settings.ReplyTo))
            message.ReplyTo.Add(MailboxAddress.Parse(settings.ReplyTo.Trim()));

        // Line breaks in a subject would start a new header line, so they are flattened to spaces.
        message.Subject = subject.Replace("\r", " ").Replace("\n", " ").Trim();

        BodyBuilder body = new() { HtmlBody = htmlBody, TextBody = textBody };
        // With both bodies set, BodyBuilder produces a multipart/alternative, letting clients that
        // cannot show HTML fall back to the text.
        message.Body = body.ToMessageBody();
        return message;
    }

    /// <summary>
    /// Precedence is the configured address, then the login when it looks like a mailbox, then a
    /// name built from this machine.
    /// </summary>
    private static string FromAddress(SettingsDto settings)
    {
        if (!string.IsNullOrWhiteSpace(settings.SmtpFromAddress)) return settings.SmtpFromAddress.Trim();

        // Most relays require the envelope sender to be a mailbox they hold, so defaulting to the
        // account being authenticated as is the least surprising choice.
        if (settings.SmtpUser.Contains('@')) return settings.SmtpUser.Trim();

        return "mirito@" + Environment.MachineName.ToLowerInvariant();
    }

    /// <summary>
    /// Explicit settings are used exactly as given. Otherwise, port 465 means TLS from the first
    /// byte, a loopback host may fall back to cleartext, and any other host must offer STARTTLS.
    /// </summary>
    internal static SecureSocketOptions SecurityFor(SettingsDto settings) => settings.SmtpSecurity switch
    {
        SmtpSecurity.None => SecureSocketOptions.None,

        // Never downgrade silently: StartTls raises if the server does not offer TLS rather
        // than continuing in cleartext with a password attached.
        SmtpSecurity.StartTls => SecureSocketOptions.StartTls,
        SmtpSecurity.SslOnConnect => SecureSocketOptions.SslOnConnect,

        _ => settings.SmtpPort == 465 ? SecureSocketOptions.SslOnConnect
           : IsLoopback(settings.SmtpHost) ? SecureSocketOptions.StartTlsWhenAvailable
           : SecureSocketOptions.StartTls,
    };

    private static bool IsLoopback(string host)
    {
        // Brackets are stripped so an IPv6 literal such as "[::1]" parses as loopback.
        string trimmed = host.Trim().Trim('[', ']');
        if (trimmed.Equals("localhost", StringComparison.OrdinalIgnoreCase)) return true;

        return IPAddress.TryParse(trimmed, out IPAddress? address) && IPAddress.IsLoopback(address);
    }

    private static IEnumerable<string> Split(string recipients)
        => recipients.Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                     .Distinct(StringComparer.OrdinalIgnoreCase);
}
