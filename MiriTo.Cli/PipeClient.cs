using System.IO.Pipes;
using System.Security.Principal;
using System.Text;
using MiriTo.Contracts;
using MiriTo.Core.Security;

namespace MiriTo.Cli;

/// <summary>
/// The CLI's one way to talk to the agent: the authenticated named pipe and the same
/// <see cref="IpcRequest"/>/<see cref="IpcResponse"/> pair, one JSON line per message.
/// </summary>
public sealed class PipeClient : IAsyncDisposable
{
    private NamedPipeClientStream? _pipe;
    private StreamReader? _reader;
    private StreamWriter? _writer;

    public async Task ConnectAsync(int timeoutMs, CancellationToken ct)
    {
        // Identification lets the agent learn who is calling without being able to act as this
        // user.
        var pipe = new NamedPipeClientStream(".", "MiriTo.Agent.v1",
            PipeDirection.InOut, PipeOptions.WriteThrough | PipeOptions.Asynchronous, TokenImpersonationLevel.Identification);
        try
        {
            await pipe.ConnectAsync(timeoutMs, ct).ConfigureAwait(false);
        }
        catch (TimeoutException)
        {
            // The pipe is not yet stored in _pipe, so DisposeAsync would never release it. It is
            // disposed here before throwing.
            pipe.Dispose();
            throw new CliException(2,
                "The MiriTo Backup Agent service is not running. Start it with \"MiriTo.Agent start\" from an elevated prompt.");
        }
        catch (UnauthorizedAccessException)
        {
            pipe.Dispose();
            var user = OperatingSystem.IsWindows() ? WindowsIdentity.GetCurrent().Name : Environment.UserName;
            throw new CliException(2,
                $"{user} is not allowed to manage MiriTo Backup on this computer. " +
                $"Run this from an elevated prompt, or add the account to the operators group with " +
                $"\"MiriTo.Agent grant {user}\" and start a new session.");
        }

        // The CLI runs in the user's own session, which is exactly where "named pipe" is not the
        // same as "the agent".
        var problem = AgentPipeIdentity.Problem(pipe);
        // The check runs before anything is written, so no request goes to a pipe that fails it.
        // An empty string means no problem was found.
        if (problem.Length > 0)
        {
            pipe.Dispose();
            throw new CliException(2, problem);
        }

        // Messages are delimited by newlines, not by pipe messages, so the pipe is read as a plain
        // byte stream.
        pipe.ReadMode = PipeTransmissionMode.Byte;
        _pipe = pipe;
        // leaveOpen keeps the pipe alive when the reader or writer is disposed; DisposeAsync
        // releases the pipe separately.
        _reader = new StreamReader(pipe, Encoding.UTF8, false, 64 * 1024, leaveOpen: true);
        // The encoding writes no byte-order mark, so the first request starts directly with JSON.
        // With AutoFlush off, the explicit flush after each line sends the request.
        _writer = new StreamWriter(pipe, new UTF8Encoding(false), 64 * 1024, leaveOpen: true) { AutoFlush = false };
    }

    public async Task<TResult?> CallAsync<TResult>(string method, object? payload, CancellationToken ct)
    {
        if (_writer is null || _reader is null)
            throw new InvalidOperationException("ConnectAsync must be called before CallAsync.");

        var request = new IpcRequest
        {
            Method = method,
            Payload = payload is null ? null : IpcJson.ToElement(payload),
        };

        string? line;
        try
        {
            await _writer.WriteLineAsync(IpcJson.Serialize(request)).ConfigureAwait(false);
            await _writer.FlushAsync(ct).ConfigureAwait(false);
            // Each request gets exactly one response line, matched only by order. Calls on one
            // client must therefore not overlap.
            line = await _reader.ReadLineAsync(ct).ConfigureAwait(false);
        }
        catch (IOException ex)
        {
            throw new CliException(2, $"The agent closed the connection ({ex.Message}).");
        }

        // A null line is end of stream: the agent went away between the request and its answer.
        if (line is null)
            throw new CliException(2, "The agent closed the connection.");

        var response = IpcJson.Deserialize<IpcResponse>(line)
                       ?? throw new CliException(2, "The agent returned a malformed response.");

        // Exit 4, not 2: the pipe was reachable and what arrived was a real answer, so only this
        // one request was refused.
        if (!response.Ok)
            throw new CliException(4, response.Error ?? "The agent reported an error.");

        return IpcJson.FromElement<TResult>(response.Payload);
    }

    public ValueTask DisposeAsync()
    {
        // Each part is released on its own, so a peer that has already gone away cannot turn a
        // verb that succeeded into an exception.
        try { _writer?.Dispose(); } catch { }
        try { _reader?.Dispose(); } catch { }
        try { _pipe?.Dispose(); } catch { }
        _writer = null;
        _reader = null;
        _pipe = null;
        return ValueTask.CompletedTask;
    }

    public static async Task<PipeClient> OpenAsync(CancellationToken ct)
    {
        var client = new PipeClient();
        // A stopped service is reported as exit 2 after this four-second wait.
        await client.ConnectAsync(timeoutMs: 4_000, ct).ConfigureAwait(false);
        return client;
    }
}
