using MiriTo.Core.Security;
using MiriTo.Core.Storage;

namespace MiriTo.Engine.Security;

/// <summary>
/// Trust-on-first-use record of remote machines and buckets: the
/// endpoint gets an id, then one entry per key (ssh-host-key,
/// tls-thumbprint, bucket-account-fingerprint), kept in the secret
/// store under "known-host".
/// </summary>
public sealed class SecretKnownHostStore : IKnownHostStore
{
    SecretStore sq;

    public SecretKnownHostStore(SecretStore secrets) => sq = secrets;

    /// <summary>
    /// Returns null when nothing has been recorded yet for this endpoint and key, which the caller
    /// treats as a first use to trust and store.
    /// </summary>
    public string? Get(string endpoint, string key) => sq.Get("known-host", endpoint, key);

    /// <summary>
    /// Writes under the same "known-host" section that Get reads from, so a stored value is what
    /// later lookups compare against.
    /// </summary>
    public Task SetAsync(string endpoint, string key, string? value, CancellationToken ct = default) => sq.SetAsync("known-host", endpoint, key, value, ct);
}
