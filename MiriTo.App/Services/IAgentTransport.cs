namespace MiriTo.App.Services;

/// <summary>
/// The channel the UI uses to talk to the agent: connect once, then make calls by method name with an
/// optional payload.
/// </summary>
public interface IAgentTransport : IAsyncDisposable
{
    /// <summary>True when the agent runs inside this process rather than behind a connection.</summary>
    bool IsInProcess { get; }

    /// <summary>
    /// Call once before any CallAsync or CallVoidAsync.
    /// </summary>
    Task ConnectAsync(CancellationToken ct = default);

    Task<TResult> CallAsync<TResult>(string method, object? payload = null, CancellationToken ct = default);

    /// <summary>
    /// For methods with no result; failures surface as exceptions, which callers show to the user.
    /// </summary>
    Task CallVoidAsync(string method, object? payload = null, CancellationToken ct = default);
}
