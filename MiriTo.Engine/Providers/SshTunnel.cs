using MiriTo.Contracts;
using MiriTo.Engine.Security;
using Renci.SshNet;
using Renci.SshNet.Common;

namespace MiriTo.Engine.Providers;

/// <summary>
/// The way to a database server that is reached through SSH: a local port forwarded over an SSH
/// connection to the server's host and port as the SSH host sees them. Without a tunnel it is a
/// pass-through that names the configured server and port, so callers always connect to
/// <see cref="Host"/>:<see cref="Port"/>.
/// </summary>
public sealed class SshTunnel : IDisposable
{
    private readonly SshClient? _client;
    private readonly ForwardedPortLocal? _forward;

    public string Host { get; }
    public int Port { get; }

    private SshTunnel(string host, int port, SshClient? client = null, ForwardedPortLocal? forward = null)
    {
        Host = host;
        Port = port;
        _client = client;
        _forward = forward;
    }

    /// <summary>
    /// The key the SSH host's identity is remembered under, or null when the connection uses no
    /// tunnel.
    /// </summary>
    public static string? IdentityEndpoint(ConnectionDto c) =>
        c.UseSshTunnel && !string.IsNullOrWhiteSpace(c.SshHost)
            ? KnownHosts.Endpoint(c.SshHost, SshPortOf(c))
            : null;

    /// <summary>
    /// Opens the tunnel the connection asks for, or returns the pass-through when it asks for none.
    /// The SSH host's key is checked against the one remembered for it; a new host is trusted on
    /// first use and remembered.
    /// </summary>
    public static SshTunnel OpenIfConfigured(ConnectionDto c, string? sshPassword, Action<LogLevel, string> log)
    {
        if (!c.UseSshTunnel)
            return new SshTunnel(c.Server, c.Port);
        if (string.IsNullOrWhiteSpace(c.SshHost))
            throw new InvalidOperationException("The connection uses an SSH tunnel, but no SSH host is set.");

        var sshPort = SshPortOf(c);
        var user = string.IsNullOrWhiteSpace(c.SshUser) ? Environment.UserName : c.SshUser;
        var methods = new List<AuthenticationMethod>();
        if (!string.IsNullOrWhiteSpace(c.SshKeyFile))
        {
            PrivateKeyFile key;
            try { key = new PrivateKeyFile(c.SshKeyFile); }
            // An encrypted key takes the SSH password as its passphrase.
            catch (SshPassPhraseNullOrEmptyException) when (!string.IsNullOrEmpty(sshPassword))
            {
                key = new PrivateKeyFile(c.SshKeyFile, sshPassword);
            }
            methods.Add(new PrivateKeyAuthenticationMethod(user, key));
        }
        if (!string.IsNullOrEmpty(sshPassword))
            methods.Add(new PasswordAuthenticationMethod(user, sshPassword));
        if (methods.Count == 0)
            throw new InvalidOperationException("The SSH tunnel needs a password or a key file.");

        var info = new ConnectionInfo(c.SshHost, sshPort, user, methods.ToArray())
        {
            Timeout = TimeSpan.FromSeconds(Math.Max(5, c.TimeoutSeconds)),
        };
        var endpoint = KnownHosts.Endpoint(c.SshHost, sshPort);
        var hosts = KnownHosts.Current;
        IdentityDecision? decision = null;
        var client = new SshClient(info);
        client.HostKeyReceived += (_, e) =>
        {
            // Filed as "<key name> SHA256:<fingerprint>", the same way the SFTP destination files it.
            decision = hosts.CheckHostKey(endpoint, $"{e.HostKeyName} SHA256:{e.FingerPrintSHA256}");
            e.CanTrust = decision.Accepted;
        };

        try
        {
            try
            {
                client.Connect();
            }
            catch (Exception ex) when (decision is { Accepted: false } refused)
            {
                throw new ServerIdentityChangedException(refused.Problem!, ex);
            }
            if (decision?.PinToRecord is { } hostKey)
                hosts.RememberHostKeyAsync(endpoint, hostKey).GetAwaiter().GetResult();

            // Port 0 lets the system pick a free local port; the database is then reached there.
            var forward = new ForwardedPortLocal("127.0.0.1", 0, c.Server, (uint)c.Port);
            client.AddForwardedPort(forward);
            forward.Start();
            log(LogLevel.Info, $"SSH tunnel open: {c.SshHost}:{sshPort} → {c.Server}:{c.Port}");
            return new SshTunnel("127.0.0.1", (int)forward.BoundPort, client, forward);
        }
        catch
        {
            client.Dispose();
            throw;
        }
    }

    private static int SshPortOf(ConnectionDto c) => c.SshPort > 0 ? c.SshPort : 22;

    public void Dispose()
    {
        if (_client is null)
            return;
        try
        {
            _forward?.Stop();
            _client.Disconnect();
        }
        catch (Exception)
        {
            // The tunnel is going away either way; a failed goodbye changes nothing.
        }
        _client.Dispose();
    }
}
