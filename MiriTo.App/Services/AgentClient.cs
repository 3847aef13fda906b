using System.Collections.Concurrent;
using System.IO;
using System.IO.Pipes;
using System.Security.Principal;
using System.Text;
using MiriTo.Contracts;
using MiriTo.Core.Security;

namespace MiriTo.App.Services;

/// <summary>
/// The console's connection to the agent service over its pipe, one JSON line per message.
///
/// <para>The agent answers each connection in request order, and the console overlaps calls (a
/// 20-second change wait runs beside every click), so each call borrows a connection of its own:
/// an idle one when there is one, a new one otherwise. Connections are made on first use, and a
/// connection that failed is dropped, so calls after an agent restart simply connect again.</para>
/// </summary>
public sealed class AgentClient : IAgentTransport
{
    private const int ConnectTimeoutMs = 4_000;

    private readonly ConcurrentBag<Connection> _idle = new();
    private volatile bool _disposed;

    public bool IsInProcess => false;

    public async Task ConnectAsync(CancellationToken ct = default)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        _idle.Add(await Connection.OpenAsync(ct).ConfigureAwait(false));
    }

    public async Task<TResult> CallAsync<TResult>(string method, object? payload = null, CancellationToken ct = default)
    {
        var response = await SendAsync(method, payload, ct).ConfigureAwait(false);
        return IpcJson.FromElement<TResult>(response.Payload)!;
    }

    public Task CallVoidAsync(string method, object? payload = null, CancellationToken ct = default) =>
        SendAsync(method, payload, ct);

    private async Task<IpcResponse> SendAsync(string method, object? payload, CancellationToken ct)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (!_idle.TryTake(out var connection))
            connection = await Connection.OpenAsync(ct).ConfigureAwait(false);

        IpcResponse response;
        try
        {
            response = await connection.SendAsync(new IpcRequest
            {
                Method = method,
                Payload = payload is null ? null : IpcJson.ToElement(payload),
            }, ct).ConfigureAwait(false);
        }
        catch
        {
            // A connection that failed or was abandoned mid-call may still carry an answer meant
            // for that call, so it is never reused.
            connection.Dispose();
            throw;
        }

        if (_disposed)
            connection.Dispose();
        else
            _idle.Add(connection);

        if (!response.Ok)
            throw new AgentException(response.Error ?? "The agent reported an error.");
        return response;
    }

    public ValueTask DisposeAsync()
    {
        _disposed = true;
        while (_idle.TryTake(out var connection))
            connection.Dispose();
        return ValueTask.CompletedTask;
    }

    private sealed class Connection : IDisposable
    {
        private readonly NamedPipeClientStream _pipe;
        private readonly StreamReader _reader;
        private readonly StreamWriter _writer;

        private Connection(NamedPipeClientStream pipe)
        {
            _pipe = pipe;
            _reader = new StreamReader(pipe, Encoding.UTF8, false, 64 * 1024, leaveOpen: true);
            _writer = new StreamWriter(pipe, new UTF8Encoding(false), 64 * 1024, leaveOpen: true) { AutoFlush = false };
        }

        public static async Task<Connection> OpenAsync(CancellationToken ct)
        {
            // Identification lets the agent learn who is calling without being able to act as
            // this user.
            var pipe = new NamedPipeClientStream(".", IpcChannel.PipeName, PipeDirection.InOut,
                PipeOptions.WriteThrough | PipeOptions.Asynchronous, TokenImpersonationLevel.Identification);
            try
            {
                await pipe.ConnectAsync(ConnectTimeoutMs, ct).ConfigureAwait(false);
                var problem = AgentPipeIdentity.Problem(pipe);
                if (problem.Length > 0)
                    throw new IOException(problem);
                pipe.ReadMode = PipeTransmissionMode.Byte;
                return new Connection(pipe);
            }
            catch (TimeoutException)
            {
                pipe.Dispose();
                throw new TimeoutException("The MiriTo Backup Agent service is not running.");
            }
            catch (UnauthorizedAccessException)
            {
                pipe.Dispose();
                throw new AgentException(
                    $"{Environment.UserName} is not allowed to manage MiriTo Backup on this computer. " +
                    $"Run the console as an administrator, or add the account to the operators group with " +
                    $"\"MiriTo.Agent grant {Environment.UserName}\" and sign in again.");
            }
            catch
            {
                pipe.Dispose();
                throw;
            }
        }

        public async Task<IpcResponse> SendAsync(IpcRequest request, CancellationToken ct)
        {
            await _writer.WriteLineAsync(IpcJson.Serialize(request)).ConfigureAwait(false);
            await _writer.FlushAsync(ct).ConfigureAwait(false);
            var line = await _reader.ReadLineAsync(ct).ConfigureAwait(false)
                       ?? throw new IOException("The agent closed the connection.");
            return IpcJson.Deserialize<IpcResponse>(line)
                   ?? throw new IOException("The agent returned a malformed response.");
        }

        public void Dispose()
        {
            try { _writer.Dispose(); } catch { }
            try { _reader.Dispose(); } catch { }
            try { _pipe.Dispose(); } catch { }
        }
    }
}
