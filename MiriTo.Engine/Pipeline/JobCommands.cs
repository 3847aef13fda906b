using MiriTo.Contracts;
using MiriTo.Core.Util;

namespace MiriTo.Engine.Pipeline;

/// <summary>
/// runs the user's own <c>before</c> and <c>after</c> commands. Each one is written to a script in the
/// work folder and run through the command shell under a time limit. The first lines of its output are
/// logged with the job, and the script is removed afterwards.
/// </summary>
public static class JobCommands
{
    /// <summary>
    /// Used whenever the job's own limit is zero, negative or over two hours.
    /// </summary>
    public const int DefaultTimeoutSeconds = 300;

    /// <summary>
    /// Two hours, in seconds: 7200.
    /// </summary>
    private const int MaxTimeoutSeconds = 2 * 60 * 60;

    /// <summary>
    /// Caps the output kept per command, so a chatty command cannot flood the job's log.
    /// </summary>
    const int MaxLoggedLines = 20;

    public static TimeSpan TimeoutOf(CommandsDto commands) => TimeoutOf(commands.TimeoutSeconds);

    /// <summary>
    /// the limit a command runs under. A number from 1 up to two hours is the limit; anything else
    /// means the default.
    /// </summary>
    public static TimeSpan TimeoutOf(int seconds) => TimeSpan.FromSeconds(seconds is > 0 and <= MaxTimeoutSeconds ? seconds : DefaultTimeoutSeconds);

    public static bool HasBefore(CommandsDto? c) => c is { Enabled: true } && !string.IsNullOrWhiteSpace(c.Before);

    public static bool HasAfter(CommandsDto? c) => c is { Enabled: true } && !string.IsNullOrWhiteSpace(c.After);

    /// <summary>
    /// runs one command and reports what happened. Never throws on a failure of the command itself - the
    /// run continues or stops on <see cref="CommandOutcome.Succeeded"/>, as the job chose.
    /// </summary>
    public static async Task<CommandOutcome> RunAsync(string command, string label, TimeSpan timeout, string workFolder,
                                                      Action<LogLevel, string> log, CancellationToken ct,
                                                      string subject = "backup", IDictionary<string, string>? environment = null)
    {
        // A blank command counts as not run, with exit code 0 and no timeout.
        if (string.IsNullOrWhiteSpace(command)) return new CommandOutcome(false, 0, false, "");

        // the user's own text in a script, whatever it contains, with nothing left to leak
        // Off Windows there is no cmd.exe: the script is a plain one for /bin/sh.
        var windows = OperatingSystem.IsWindows();
        var script = Path.Combine(workFolder, "mirito-" + label + (windows ? ".cmd" : ".sh"));
        // Lines are rewritten to CRLF for the command shell, and the file is written without a
        // byte order mark so the first line is not misread.
        try { await File.WriteAllTextAsync(script, windows ? "@echo off\r\n" + command.Replace("\n", "\r\n") : command, new System.Text.UTF8Encoding(false), ct).ConfigureAwait(false); }
        catch (Exception ex) { log(LogLevel.Warning, $"Could not prepare the {label}-{subject} command: {ex.Message}"); return new CommandOutcome(false, -1, false, ex.Message); }

        log(LogLevel.Info, $"Running the {label}-{subject} command…");

        // Holds at most MaxLoggedLines non-empty lines from stdout and stderr together, in arrival
        // order.
        var shown = new List<string>();
        try
        {
            // ComSpec picks the user's configured shell, and cmd.exe is used when it is unset.
            var result = await ProcessRunner.RunAsync(
                windows ? Environment.GetEnvironmentVariable("ComSpec") ?? "cmd.exe" : "/bin/sh", windows ? new[] { "/c", script } : new[] { script },
                environment: environment,
                workingDirectory: workFolder,
                onStdOut: line => { if (line.Length > 0 && shown.Count < MaxLoggedLines) shown.Add(line); },
                onStdErr: line => { if (line.Length > 0 && shown.Count < MaxLoggedLines) shown.Add(line); },
                timeout: timeout, ct: ct).ConfigureAwait(false);

            // The captured lines are logged only once the process has ended.
            foreach (var line in shown) log(LogLevel.Trace, "  " + line);

            if (result.Success) { log(LogLevel.Info, $"The {label}-{subject} command finished."); return new CommandOutcome(true, result.ExitCode, false, ""); }

            // The last three captured lines become the message, for example "a / b / c".
            var last = shown.Count > 0 ? string.Join(" / ", shown.TakeLast(3)) : "";
            log(LogLevel.Warning, $"The {label}-{subject} command exited with code {result.ExitCode}{(last.Length > 0 ? ": " + last : ".")}");
            // A non-zero exit still reports that the command ran; the caller decides from the exit
            // code.
            return new CommandOutcome(true, result.ExitCode, false, last);
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            // the timeout, not the user - what makes this a timeout and not a cancel.
            log(LogLevel.Warning, $"The {label}-{subject} command was still running after {timeout.TotalSeconds:0} seconds and was stopped.");
            // Exit code -1 and the timed-out flag separate this case from a normal exit.
            return new CommandOutcome(true, -1, true, "timed out");
        }
        catch (System.ComponentModel.Win32Exception ex)
        {
            // The shell itself could not be started; that is a failed command, not a crash of the run.
            log(LogLevel.Warning, $"The {label}-{subject} command could not be started: {ex.Message}");
            return new CommandOutcome(false, -1, false, ex.Message);
        }
        finally { try { if (File.Exists(script)) File.Delete(script); } catch (IOException) { } }
    }
}
