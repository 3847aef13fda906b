using System.Diagnostics;
using System.IO;
using MiriTo.Contracts;

namespace MiriTo.App.Services;

/// <summary>
/// Watches the MiriToAgent Windows service and reports each change of its state, and installs or
/// starts it on request. Both need administrator approval, which Windows asks for.
/// </summary>
public sealed class ServiceWatcher : IDisposable
{
    private static readonly TimeSpan Interval = TimeSpan.FromSeconds(5);

    private Timer? _timer;
    private AgentServiceState? _last;

    /// <summary>Raised on a thread-pool thread, never on the UI thread.</summary>
    public event Action<AgentServiceState>? StateChanged;

    /// <summary>Whether the agent program ships beside the console, so the service can be installed from here.</summary>
    public static bool AgentAvailable => File.Exists(Path.Combine(AppContext.BaseDirectory, "MiriTo.Agent.exe"));

    public void Start() => _timer ??= new Timer(_ => Poll(), null, TimeSpan.Zero, Interval);

    private void Poll()
    {
        var state = Query();
        if (state == _last)
            return;
        _last = state;
        StateChanged?.Invoke(state);
    }

    public static AgentServiceState Query()
    {
        try
        {
            var info = new ProcessStartInfo("sc.exe", $"query {IpcChannel.ServiceName}")
            {
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true,
            };
            using var process = Process.Start(info);
            if (process is null)
                return AgentServiceState.Unknown;
            var output = process.StandardOutput.ReadToEnd();
            process.WaitForExit(10_000);
            // 1060: the specified service does not exist as an installed service.
            if (process.ExitCode == 1060)
                return AgentServiceState.NotInstalled;
            if (output.Contains("RUNNING", StringComparison.OrdinalIgnoreCase))
                return AgentServiceState.Running;
            if (output.Contains("PENDING", StringComparison.OrdinalIgnoreCase))
                return AgentServiceState.Pending;
            if (output.Contains("STOPPED", StringComparison.OrdinalIgnoreCase))
                return AgentServiceState.Stopped;
            return AgentServiceState.Unknown;
        }
        catch (Exception)
        {
            return AgentServiceState.Unknown;
        }
    }

    /// <summary>Registers and starts the service, with one approval prompt for both.</summary>
    private static string AgentPath => Path.Combine(AppContext.BaseDirectory, "MiriTo.Agent.exe");

    public static bool TryInstallService(out string output) =>
        RunElevated("cmd.exe", $"/c \"\"{AgentPath}\" install && \"{AgentPath}\" start\"",
            "The service was installed and started.", out output);

    /// <summary>Through the agent's own verb where it ships beside the console, sc.exe otherwise.</summary>
    public static bool TryStartService(out string output) => AgentAvailable
        ? RunElevated(AgentPath, "start", "The service was started.", out output)
        : RunElevated("sc.exe", $"start {IpcChannel.ServiceName}", "The service was started.", out output);

    private static bool RunElevated(string tool, string arguments, string success, out string output)
    {
        try
        {
            // An elevated process can't hand its output back, so the exit code is the answer.
            var info = new ProcessStartInfo(tool, arguments)
            {
                UseShellExecute = true,
                Verb = "runas",
                WindowStyle = ProcessWindowStyle.Hidden,
            };
            using var process = Process.Start(info) ?? throw new IOException($"{tool} could not be started.");
            process.WaitForExit();
            output = process.ExitCode == 0 ? success : $"{tool} ended with exit code {process.ExitCode}.";
            return process.ExitCode == 0;
        }
        catch (System.ComponentModel.Win32Exception ex) when (ex.NativeErrorCode == 1223)
        {
            output = "Administrator approval was declined; nothing was changed.";
            return false;
        }
        catch (Exception ex)
        {
            output = ex.Message;
            return false;
        }
    }

    public void Dispose()
    {
        _timer?.Dispose();
        _timer = null;
    }
}
