using MiriTo.Contracts;
using MiriTo.Service;
using MiriTo.Service.Ipc;

namespace MiriTo.App.Services;

/// <summary>
/// The agent run inside the console, for a packaged install with no service: the same AgentCore,
/// dispatcher and scheduler the service hosts, so scheduled backups run while the console runs.
/// Requests make the same JSON round trip as over the pipe, so both transports answer alike.
/// </summary>
public sealed class InProcessAgent : IAgentTransport
{
    private AgentCore? _core;
    private RequestDispatcher? _dispatcher;
    private SchedulerService? _scheduler;

    public bool IsInProcess => true;

    /// <summary>Whether a backup or restore would be cancelled by closing the console.</summary>
    public bool HasActiveRuns => _core is { ActiveRunCount: > 0 };

    public async Task ConnectAsync(CancellationToken ct = default)
    {
        if (_core is not null)
            return;
        // Opening the database and building the stores is disk work, kept off the UI thread.
        _core = await Task.Run(() => new AgentCore(), ct).ConfigureAwait(false);
        _dispatcher = new RequestDispatcher(_core);
        _scheduler = new SchedulerService(_core);
        await _scheduler.StartAsync(ct).ConfigureAwait(false);
        // As with the service's pipe, nothing is asked before interrupted runs are recovered.
        await _scheduler.Recovered.WaitAsync(ct).ConfigureAwait(false);
    }

    public async Task<TResult> CallAsync<TResult>(string method, object? payload = null, CancellationToken ct = default)
    {
        var response = await DispatchAsync(method, payload, ct).ConfigureAwait(false);
        return IpcJson.FromElement<TResult>(response.Payload)!;
    }

    public Task CallVoidAsync(string method, object? payload = null, CancellationToken ct = default) =>
        DispatchAsync(method, payload, ct);

    private async Task<IpcResponse> DispatchAsync(string method, object? payload, CancellationToken ct)
    {
        var dispatcher = _dispatcher ?? throw new InvalidOperationException("ConnectAsync must be called before CallAsync.");
        var response = await dispatcher.DispatchAsync(new IpcRequest
        {
            Method = method,
            Payload = payload is null ? null : IpcJson.ToElement(payload),
        }, ct, IpcCaller.InProcess).ConfigureAwait(false);
        if (!response.Ok)
            throw new AgentException(response.Error ?? "The agent reported an error.");
        return response;
    }

    public async ValueTask DisposeAsync()
    {
        // Stopping the scheduler cancels the runs still going, as closing the console promised.
        if (_scheduler is not null)
        {
            await _scheduler.StopAsync(CancellationToken.None).ConfigureAwait(false);
            _scheduler.Dispose();
        }
        _scheduler = null;
        _dispatcher = null;
        _core = null;
    }
}
