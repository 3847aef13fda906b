using System.Collections.Concurrent;
using Renci.SshNet;

namespace MiriTo.Engine.Security;

/// <summary>
/// Joins what a destination presents to what was trusted of it before.
/// </summary>
public sealed class KnownHosts
{
    /// <summary>
    /// The process-wide set of remembered identities. It defaults to one held in memory,
    /// and hosts may replace it at start-up.
    /// </summary>
    public static KnownHosts Current { get; set; } = new(new MemoryKnownHostStore());

    private IKnownHostStore store;

    /// <summary>The key the certificate was pinned under.</summary>
    internal const string KeyTlsCertificate = "tls-certificate";
    /// <summary>Present once TLS has been seen at this endpoint — the downgrade floor.</summary>
    internal const string KeyTlsRequired = "tls-required";
    /// <summary>The key SSH's host key was pinned under.</summary>
    internal const string KeySshHostKey = "ssh-host-key";
    /// <summary>Recorded when the operating system accepted the certificate, so that a later encounter can tell this from an unremembered self-signed one.</summary>
    internal const string PubliclyTrusted = "publicly-trusted";

    /// <summary>
    /// PubliclyTrusted is a value stored under KeyTlsCertificate, not a key of its own, so
    /// forgetting the three keys covers it.
    /// </summary>
    private static readonly string[] AllKeys = { KeyTlsCertificate, KeyTlsRequired, KeySshHostKey };

    public KnownHosts(IKnownHostStore store) => this.store = store;

    /// <summary>
    /// The key an endpoint is remembered under: the host, lower-cased and without a
    /// trailing dot, and the port.
    /// </summary>
    public static string Endpoint(string host, int port) =>
        // Trimmed of a trailing dot: "www.example.com." and "www.example.com" are the same
        // destination to DNS, and a store that told them apart would pin the same server
        // twice.
        $"{host.Trim().TrimEnd('.').ToLowerInvariant()}:{port}";

    /// <summary>
    /// Decides whether a certificate is accepted, and what to pin for it. A certificate is
    /// accepted when the machine trusts it, when the endpoint has none remembered, or when
    /// it is the one remembered.
    /// </summary>
    public IdentityDecision CheckCertificate(
        string endpoint, string thumbprint, bool trustedByMachine, string validationErrors)
    {
        // Holds either a thumbprint or the PubliclyTrusted marker; both share this key.
        var remembered = store.Get(endpoint, KeyTlsCertificate);

        // The operating system's word for the certificate supersedes any record of it. That
        // trust is itself remembered, so that a later loss of it is reported as what it is.
        if (trustedByMachine)
        {
            // Returns the marker only when it is not already stored, so it is written once; it
            // replaces any thumbprint pinned before.
            return IdentityDecision.Accept(remembered == PubliclyTrusted
                ? null
                : PubliclyTrusted);
        }

        // First encounter: the certificate is accepted and its thumbprint returned to be pinned.
        if (remembered is null)
            return IdentityDecision.Accept(thumbprint);

        // Thumbprints are hex, so case is ignored when comparing.
        if (string.Equals(remembered, thumbprint, StringComparison.OrdinalIgnoreCase))
            return IdentityDecision.Accept(null);

        // A certificate that the machine once trusted and that no longer validates is
        // named as what it is. Expiry, a name mismatch, or a chain that no longer reaches
        // the machine's roots are the commonest causes.
        if (remembered == PubliclyTrusted)
        {
            return IdentityDecision.Reject(
                $"{endpoint} used to present a certificate this computer trusts, and is now presenting "
                + $"one it does not ({validationErrors}; SHA-256 {Format(thumbprint)}). That is what "
                + $"an interception looks like, and also what an expired or replaced certificate looks "
                + $"like, so nothing was sent. {TrustAdvice("certificate")}");
        }

        // The remembered pin is a thumbprint that differs from the one presented.
        return IdentityDecision.Reject(
            $"The certificate presented by {endpoint} is not the one MiriTo saw there before. "
            + $"Expected SHA-256 {Format(remembered)}, received {Format(thumbprint)}. Nothing was sent, "
            + $"because a changed certificate is exactly what an interception looks like. {TrustAdvice("certificate")}");
    }

    /// <summary>
    /// Checks the host key SSH presented during key exchange against the one remembered
    /// for the endpoint.
    /// </summary>
    public IdentityDecision CheckHostKey(string endpoint, string presented)
    {
        var remembered = store.Get(endpoint, KeySshHostKey);
        // First encounter: the presented key is accepted and returned to be pinned.
        if (remembered is null)
            return IdentityDecision.Accept(presented);
        // Host keys are compared exactly, case included.
        if (string.Equals(remembered, presented, StringComparison.Ordinal))
            return IdentityDecision.Accept(null);

        return IdentityDecision.Reject(
            $"The SSH host key of {endpoint} is not the one MiriTo saw there before. Expected "
            + $"{remembered}, received {presented}. Nothing was sent, because a changed host key is "
            + $"exactly what an interception looks like. {TrustAdvice("host key")}");
    }

    /// <summary>
    /// Only the exact value "1", written by RememberTlsAsync, counts.
    /// </summary>
    public bool RequiresTls(string endpoint) => store.Get(endpoint, KeyTlsRequired) == "1";

    /// <summary>
    /// The refusal for a destination that has been secured before but no longer offers
    /// to be.
    /// </summary>
    public static string DowngradeMessage(string endpoint) =>
        $"{endpoint} has been reached over an encrypted connection before, and this time it did not offer "
        + $"one. Nothing was sent: an attacker between the two machines can remove the server's offer of TLS "
        + $"so that the password travels in the clear. {TrustAdvice("change in encryption")}";

    public Task RememberCertificateAsync(string endpoint, string pin, CancellationToken ct = default)
        => store.SetAsync(endpoint, KeyTlsCertificate, pin, ct);

    public Task RememberTlsAsync(string endpoint, CancellationToken ct = default)
        => store.SetAsync(endpoint, KeyTlsRequired, "1", ct);

    public Task RememberHostKeyAsync(string endpoint, string presented, CancellationToken ct = default)
        => store.SetAsync(endpoint, KeySshHostKey, presented, ct);

    public async Task ForgetAsync(string endpoint, CancellationToken ct = default)
    {
        // A null value deletes, so every record for the endpoint is cleared.
        foreach (var key in AllKeys)
            await store.SetAsync(endpoint, key, null, ct).ConfigureAwait(false);
    }

    private static string TrustAdvice(string what) =>
        $"If you know why the {what} changed — the server was reinstalled, moved or given a new "
        + $"certificate — test the destination or connection again in the MiriTo console and choose to "
        + $"trust the new one when asked. If you do not know why, find out before you do.";

    /// <summary>
    /// A certificate thumbprint in the form certificate viewers show when asked for the
    /// fingerprint by hand, so that the value in the message is one the operator can
    /// compare with what the server administrator reads off the server.
    /// </summary>
    internal static string Format(string thumbprint)
    {
        // The marker and odd-length text are returned as they are; otherwise "a1b2c3" becomes
        // "A1:B2:C3".
        if (thumbprint == PubliclyTrusted || thumbprint.Length % 2 != 0)
            return thumbprint;
        return string.Join(':', Enumerable.Range(0, thumbprint.Length / 2)
            .Select(i => thumbprint.Substring(i * 2, 2))).ToUpperInvariant();
    }
}

/// <summary>
/// What a destination should be considered to be.
/// </summary>
public sealed record IdentityDecision(bool Accepted, string? PinToRecord, string? Problem)
{
    /// <summary>
    /// A null pin means nothing new has to be written.
    /// </summary>
    public static IdentityDecision Accept(string? pinToRecord) => new(true, pinToRecord, null);
    public static IdentityDecision Reject(string problem) => new(false, null, problem);
}

/// <summary>
/// Thrown by a destination component when what it reached is not what it connected to
/// before. It is distinct from an ordinary failure because the remedy is not to retry.
/// </summary>
public sealed class ServerIdentityChangedException : InvalidOperationException
{
    public ServerIdentityChangedException(string message, Exception? inner = null)
        : base(message, inner) { }
}

/// <summary>
/// A <see cref="IKnownHostStore"/> held in memory only. It is the default behind
/// <see cref="KnownHosts.Current"/> until a host replaces it.
/// </summary>
public sealed class MemoryKnownHostStore : IKnownHostStore
{
    /// <summary>
    /// Each entry is keyed as "endpoint/key", with ordinal comparison.
    /// </summary>
    private readonly ConcurrentDictionary<string, string> _values = new(StringComparer.Ordinal);

    public string? Get(string endpoint, string key)
        => _values.TryGetValue($"{endpoint}/{key}", out var value) ? value : null;

    public Task SetAsync(string endpoint, string key, string? value, CancellationToken ct = default)
    {
        // A null value removes the entry, which is how ForgetAsync clears it.
        if (value is null) _values.TryRemove($"{endpoint}/{key}", out _);
        else _values[$"{endpoint}/{key}"] = value;
        return Task.CompletedTask;
    }
}
