using System.Diagnostics;
using System.Net.Sockets;
using System.Text;
using MiriTo.Contracts;

namespace MiriTo.Tests.Agent;

// The built MiriTo.Agent, started as a user starts it, with its data in a folder of its own.
// TMPDIR is set too: off Windows the pipe is a socket in the temp folder, so each agent started
// here has a pipe of its own, and the CLI run with the same environment reaches that agent.
sealed class AgentProcess : IDisposable
{
    public readonly string Root = Directory.CreateTempSubdirectory("mirito-agent-").FullName;
    public string Home => Path.Combine(Root, "home");
    string Temp => Path.Combine(Root, "tmp");
    public string Socket => Path.Combine(Temp, "CoreFxPipe_" + IpcChannel.PipeName);
    // The agent checks for updates as it starts: against a feed on this machine, never the vendor's.
    // Nothing listens on this port unless a test points it at a feed of its own.
    public string UpdateFeed = "http://127.0.0.1:9/v1/backup/updates";
    Process? process;

    // prepare runs before the agent starts, to lay out its home or choose its feed.
    public static AgentProcess Start(Action<AgentProcess>? prepare = null)
    {
        var agent = new AgentProcess();
        Directory.CreateDirectory(agent.Home);
        Directory.CreateDirectory(agent.Temp);
        prepare?.Invoke(agent);
        agent.process = Process.Start(agent.Info("MiriTo.Agent.dll"))!;
        agent.process.BeginOutputReadLine();
        agent.process.BeginErrorReadLine();
        var deadline = DateTime.UtcNow.AddSeconds(60);
        while (!File.Exists(agent.Socket))
        {
            Assert.False(agent.process.HasExited, "the agent exited at start");
            Assert.True(DateTime.UtcNow < deadline, "the agent did not open its pipe");
            Thread.Sleep(200);
        }
        return agent;
    }

    ProcessStartInfo Info(string dll, params string[] args)
    {
        var info = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true, RedirectStandardInput = true };
        info.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, dll));
        foreach (var a in args) info.ArgumentList.Add(a);
        info.Environment["MIRITO_HOME"] = Home;
        info.Environment["TMPDIR"] = Temp;
        info.Environment["MIRITO_UPDATE_FEED"] = UpdateFeed;
        return info;
    }

    // Runs the mirito CLI (or the agent with a verb) against this agent.
    public (int Code, string Out, string Err) Run(string dll, params string[] args)
    {
        using var p = Process.Start(Info(dll, args))!;
        p.StandardInput.Close();
        var output = p.StandardOutput.ReadToEndAsync();
        var error = p.StandardError.ReadToEndAsync();
        Assert.True(p.WaitForExit(180_000), $"{dll} {string.Join(' ', args)} did not finish");
        return (p.ExitCode, output.Result, error.Result);
    }

    public (int Code, string Out, string Err) Cli(params string[] args) => Run("mirito.dll", args);

    // A raw connection to the pipe: one JSON line per message, as every client speaks it.
    public Connection Connect()
    {
        var socket = new System.Net.Sockets.Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.Unspecified);
        socket.Connect(new UnixDomainSocketEndPoint(Socket));
        return new Connection(new NetworkStream(socket, ownsSocket: true));
    }

    public async Task<T> CallAsync<T>(string method, object? payload = null)
    {
        using var connection = Connect();
        var response = await connection.CallAsync(method, payload);
        Assert.True(response.Ok, response.Error);
        return IpcJson.FromElement<T>(response.Payload)!;
    }

    // Stops the agent as the service manager does (SIGTERM), and tells how long it took.
    public TimeSpan Stop()
    {
        var watch = Stopwatch.StartNew();
        Process.Start("kill", ["-TERM", process!.Id.ToString()])!.WaitForExit();
        Assert.True(process.WaitForExit(30_000), "the agent did not stop");
        return watch.Elapsed;
    }

    public void Dispose()
    {
        if (process is { HasExited: false }) process.Kill();
        process?.Dispose();
        try { Directory.Delete(Root, recursive: true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
    }

    public sealed class Connection(Stream stream) : IDisposable
    {
        readonly StreamReader reader = new(stream, new UTF8Encoding(false));
        readonly StreamWriter writer = new(stream, new UTF8Encoding(false)) { AutoFlush = true };

        public Task SendAsync(IpcRequest request) => writer.WriteLineAsync(IpcJson.Serialize(request));
        public Task SendLineAsync(string line) => writer.WriteLineAsync(line);

        public async Task<IpcResponse?> ReadAsync()
        {
            var line = await reader.ReadLineAsync();
            return line is null ? null : IpcJson.Deserialize<IpcResponse>(line);
        }

        public async Task<IpcResponse> CallAsync(string method, object? payload = null)
        {
            await SendAsync(Request(method, payload));
            return (await ReadAsync())!;
        }

        public static IpcRequest Request(string method, object? payload = null) =>
            new() { Method = method, Payload = payload is null ? null : IpcJson.ToElement(payload) };

        public void Dispose() => stream.Dispose();
    }
}
