using MiriTo.Contracts;

namespace MiriTo.Core.Security;

/// <summary>
/// A saved secret goes only where it was saved for. A request that leaves a secret blank keeps
/// the saved one, so a request that also changes where that secret would be sent (a server, a
/// destination's location, a mail endpoint) must carry the secret again; otherwise anyone able to
/// edit a job could point it somewhere else and collect the saved password.
/// Every check returns the sentence to refuse with, or "" when there is no problem.
/// </summary>
public static class CredentialBinding
{
    /// <summary>
    /// A job save: the saved database password, SSH password and destination secrets may follow
    /// the job only to the server, tunnel, drill server and locations they were saved for.
    /// <paramref name="has"/> answers (scope, id, name) for the secret store;
    /// <paramref name="storedPassword"/> reads the job's saved password only when it is needed.
    /// </summary>
    public static string SaveProblem(JobDto incoming, JobDto? existing,
        Func<string, string, string, bool> has, Func<string?> storedPassword)
    {
        var id = incoming.Id ?? "";
        var connection = incoming.Connection;

        // A blank password keeps the saved one; an empty saved one is treated as none.
        if (id.Length > 0 && connection.Password is null && has("job", id, "password")
            && !string.IsNullOrEmpty(storedPassword()))
        {
            if (existing is null || !SameServer(existing.Connection, connection))
                return "The server, port or login changed, so the saved password is not sent to it. " +
                       "Enter the password again.";

            // A restore drill signs in to its own server with the job's login. Moving the drill to
            // a new server is the same as pointing the job at one.
            var target = incoming.Drill?.TargetServer?.Trim() ?? "";
            if (target.Length > 0
                && !Same(target, existing.Drill?.TargetServer)
                && !Same(target, connection.Server))
                return $"Restore drills now go to {target}, so the saved password is not sent there. " +
                       "Enter the password for that server.";
        }

        if (id.Length > 0 && connection.SshPassword is null && has("job", id, "ssh-password")
            && (existing is null || !SameTunnel(existing.Connection, connection)))
            return "The SSH host, port or user changed, so the saved SSH password is not sent to it. " +
                   "Enter the SSH password again.";

        foreach (var destination in incoming.Destinations)
        {
            if (destination.Secret is not null || string.IsNullOrEmpty(destination.Id)
                || !has("dest", destination.Id, "secret"))
                continue;
            // Only this job's own destination, at the same location, keeps its saved secret.
            var saved = existing?.Destinations.FirstOrDefault(d => d.Id == destination.Id);
            if (saved is null || !SameDestination(saved, destination))
                return $"{destination.DisplayName}: the location changed, so the saved credential is not " +
                       "sent to it. Enter the credential again.";
        }

        return "";
    }

    /// <summary>
    /// A settings save: the saved SMTP password stays with its server, port, account and security,
    /// and the mail service token (saved or built in) with its address.
    /// </summary>
    public static string SettingsSaveProblem(SettingsDto before, SettingsDto incoming,
        bool hasSmtpPassword, bool hasMailToken)
    {
        if (incoming.SmtpPassword is null && hasSmtpPassword && !SameSmtp(before, incoming))
            return "The SMTP server, port or account changed, so the saved password is not sent to it. " +
                   "Enter the SMTP password again.";

        // An empty token clears the saved one, which would leave the built-in token to travel,
        // so only a token typed for the new address lets the address change.
        if (string.IsNullOrEmpty(incoming.MailServiceToken) && hasMailToken && !SameMailEndpoint(before, incoming))
            return "The mail service address changed, so the saved token is not sent to it. " +
                   "Enter the token for the new address.";

        return "";
    }

    /// <summary>
    /// A restore or table recovery onto another server: the job's saved password is for the job's
    /// own server, so another one needs its password typed.
    /// </summary>
    public static string TargetServerProblem(JobDto job, string? server, string? password, bool hasStored)
    {
        var target = server?.Trim() ?? "";
        if (target.Length == 0 || Same(target, job.Connection.Server) || !string.IsNullOrEmpty(password) || !hasStored)
            return "";
        return $"Enter the password for {target}. The saved password belongs to {job.Connection.Server}, " +
               "and it is not sent to a different server until it is typed again.";
    }

    /// <summary>The same server, port and login, reached the same way (directly or down the same tunnel).</summary>
    public static bool SameServer(ConnectionDto a, ConnectionDto b) =>
        a.Engine == b.Engine
        && Same(a.Server, b.Server)
        && a.Port == b.Port
        && a.Auth == b.Auth
        && Same(a.User, b.User)
        && a.UseSshTunnel == b.UseSshTunnel
        && (!a.UseSshTunnel || SameTunnel(a, b));

    /// <summary>The same kind of destination at the same location, with the same account and region.</summary>
    public static bool SameDestination(DestinationDto a, DestinationDto b) =>
        a.Kind == b.Kind
        && Same(a.Target, b.Target)
        && string.Equals((a.Secondary ?? "").Trim(), (b.Secondary ?? "").Trim(), StringComparison.Ordinal)
        && Same(a.Region, b.Region);

    /// <summary>The same SMTP server, port, account and transport security.</summary>
    public static bool SameSmtp(SettingsDto a, SettingsDto b) =>
        Same(a.SmtpHost, b.SmtpHost)
        && a.SmtpPort == b.SmtpPort
        && Same(a.SmtpUser, b.SmtpUser)
        && a.SmtpSecurity == b.SmtpSecurity;

    /// <summary>The same mail service address; a trailing slash makes no difference.</summary>
    public static bool SameMailEndpoint(SettingsDto a, SettingsDto b) =>
        Same(a.MailServiceEndpoint?.Trim().TrimEnd('/'), b.MailServiceEndpoint?.Trim().TrimEnd('/'));

    private static bool SameTunnel(ConnectionDto a, ConnectionDto b) =>
        Same(a.SshHost, b.SshHost) && a.SshPort == b.SshPort && Same(a.SshUser, b.SshUser);

    // Host names, logins and paths are compared trimmed and without regard to case.
    private static bool Same(string? a, string? b) =>
        string.Equals((a ?? "").Trim(), (b ?? "").Trim(), StringComparison.OrdinalIgnoreCase);
}
