using System.Security.Cryptography;
using System.Text;

namespace MiriTo.Core.Storage;

/// <summary>
/// The vault: passwords, tokens and remembered host identities, kept apart from the job payloads.
/// A secret is addressed by scope ("job", "dest", "known-host", "settings"), the id of what owns
/// it, and its name. On Windows each value is protected with DPAPI for this machine, so the
/// database file is useless elsewhere; where the OS has no DPAPI the value is stored as it is.
/// </summary>
public sealed class SecretStore
{
    private readonly BrarevelDatabase _db;

    public SecretStore(BrarevelDatabase db) => _db = db;

    /// <summary>
    /// The secrets table keys on two columns, so the owner id joins the scope: "job:j1a2b3c",
    /// name "password". Scopes never contain ':', so two different pairs never compose alike, and
    /// everything one owner holds sits under one scope value for <see cref="PurgeAsync"/>.
    /// </summary>
    private static string ScopeOf(string scope, string id) => scope + ":" + id;

    /// <summary>The stored value, or null when none is stored or it cannot be unprotected here.</summary>
    public string? Get(string scope, string id, string name)
    {
        using var connection = _db.Open();
        using var cmd = connection.CreateCommand();
        cmd.CommandText = "SELECT value FROM secrets WHERE scope = $scope AND key = $key";
        cmd.Parameters.AddWithValue("$scope", ScopeOf(scope, id));
        cmd.Parameters.AddWithValue("$key", name);
        return cmd.ExecuteScalar() is string stored ? Unprotect(stored) : null;
    }

    public bool Has(string scope, string id, string name)
    {
        using var connection = _db.Open();
        using var cmd = connection.CreateCommand();
        cmd.CommandText = "SELECT COUNT(*) FROM secrets WHERE scope = $scope AND key = $key AND value IS NOT NULL";
        cmd.Parameters.AddWithValue("$scope", ScopeOf(scope, id));
        cmd.Parameters.AddWithValue("$key", name);
        return Convert.ToInt64(cmd.ExecuteScalar()) > 0;
    }

    /// <summary>Stores or replaces the value; null or "" deletes it.</summary>
    public Task SetAsync(string scope, string id, string name, string? value, CancellationToken ct = default) =>
        _db.WriteAsync(async connection =>
        {
            await using var cmd = connection.CreateCommand();
            if (string.IsNullOrEmpty(value))
            {
                cmd.CommandText = "DELETE FROM secrets WHERE scope = $scope AND key = $key";
            }
            else
            {
                cmd.CommandText = """
                    INSERT INTO secrets (scope, key, value) VALUES ($scope, $key, $value)
                    ON CONFLICT(scope, key) DO UPDATE SET value = excluded.value
                    """;
                cmd.Parameters.AddWithValue("$value", Protect(value));
            }
            cmd.Parameters.AddWithValue("$scope", ScopeOf(scope, id));
            cmd.Parameters.AddWithValue("$key", name);
            await cmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
        }, ct);

    /// <summary>Deletes every secret the owner holds, whatever its name.</summary>
    public Task PurgeAsync(string scope, string id, CancellationToken ct = default) =>
        _db.WriteAsync(async connection =>
        {
            await using var cmd = connection.CreateCommand();
            cmd.CommandText = "DELETE FROM secrets WHERE scope = $scope";
            cmd.Parameters.AddWithValue("$scope", ScopeOf(scope, id));
            await cmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
        }, ct);

    /// <summary>
    /// LocalMachine scope: the agent runs as LocalSystem and the console may run it in-process
    /// under another account, and both must read what either wrote on this machine.
    /// </summary>
    private static string Protect(string value)
    {
        if (!OperatingSystem.IsWindows()) return value;
        var sealedBytes = ProtectedData.Protect(Encoding.UTF8.GetBytes(value), null, DataProtectionScope.LocalMachine);
        return Convert.ToBase64String(sealedBytes);
    }

    private static string? Unprotect(string stored)
    {
        if (!OperatingSystem.IsWindows()) return stored;
        try
        {
            return Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(stored), null, DataProtectionScope.LocalMachine));
        }
        catch (Exception ex) when (ex is CryptographicException or FormatException)
        {
            // Sealed on another machine (a copied database) or damaged: no secret is better than a
            // wrong one, and the operator is asked for it again.
            return null;
        }
    }
}
