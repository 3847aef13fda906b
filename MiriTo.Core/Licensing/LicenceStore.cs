using System.Text.Json;
using MiriTo.Core.Storage;

namespace MiriTo.Core.Licensing;

/// <summary>
/// The licence held on this machine: the signed token the licensing service or the offline
/// activation page issued, and since when it could not be confirmed. Kept in the secret store,
/// because the token carries the licence key. No row means no licence: the free Solo edition.
/// </summary>
public sealed class LicenceStore
{
    private const string Scope = "licence";
    private const string Id = "machine";
    private const string Name = "state";

    private readonly SecretStore _vault;

    public LicenceStore(BrarevelDatabase db) => _vault = new SecretStore(db);

    /// <summary>The held licence, or null when none is held or the stored state cannot be read.</summary>
    public LicenceRecord? Load()
    {
        var json = _vault.Get(Scope, Id, Name);
        if (string.IsNullOrEmpty(json)) return null;
        try { return JsonSerializer.Deserialize<LicenceRecord>(json); }
        catch (JsonException) { return null; }
    }

    public Task SaveAsync(LicenceRecord record, CancellationToken ct = default) =>
        _vault.SetAsync(Scope, Id, Name, JsonSerializer.Serialize(record), ct);

    public Task ClearAsync(CancellationToken ct = default) => _vault.PurgeAsync(Scope, Id, ct);
}

/// <summary>
/// One held licence. <paramref name="UnconfirmedSinceUtc"/> is set when a check with the licensing
/// service first failed and cleared by the next one that succeeds; <paramref name="Problem"/> says
/// what went wrong last.
/// </summary>
public sealed record LicenceRecord(string Token, DateTime? UnconfirmedSinceUtc = null, string? Problem = null);
