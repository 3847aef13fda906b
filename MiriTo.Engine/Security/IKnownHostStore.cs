namespace MiriTo.Engine.Security;

/// <summary>
/// Where remembered identities are kept: one value per endpoint and key.
/// </summary>
public interface IKnownHostStore
{
    /// <summary>The remembered value, or null when nothing has been recorded.</summary>
    string? Get(string endpoint, string key);

    /// <summary>Records a value; null removes it.</summary>
    Task SetAsync(string endpoint, string key, string? value, CancellationToken ct = default);
}
