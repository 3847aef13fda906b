/*
 * Starts external command-line tools with redirected, windowless I/O in three shapes. RunAsync
 * captures text output, RunToStreamAsync copies binary stdout into a stream, and
 * RunFromStreamAsync pumps a stream into stdin. Captured text is appended line by line from event
 * handlers and stops growing once a builder holds MaxCaptured characters. When either stream
 * method finds its pipe broken, ChildFailedAsync gives the tool ExitGrace to exit and turns the
 * outcome into a result or an IOException. Cancellation or a timeout in RunAsync, and any failure
 * in the stream methods, kills the process tree before the exception propagates; ResolveTool finds
 * the executable path.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace MiriTo.Core.Util;

/// <summary>
/// Runs external command-line tools without a window, capturing their output (capped), honouring a timeout
/// and cancellation, and killing the process tree when it is abandoned.
/// </summary>
public static class ProcessRunner
{
    /// <summary>
    /// The cap counts characters and is checked before each append, so the last line kept can carry
    /// a builder past it by up to that line's length.
    /// </summary>
    private const int MaxCaptured = 1_000_000;
    private const int BufferSize = 262144;

    /// <summary>How long a tool that broke its pipe gets to exit on its own before it is stopped.</summary>
    internal static TimeSpan ExitGrace { get; set; } = TimeSpan.FromSeconds(30);

    /// <summary>
    /// The timeout and ct both end the wait, and either one kills the tool and surfaces as
    /// OperationCanceledException.
    /// </summary>
    public static async Task<ProcessResult> RunAsync(string fileName, IEnumerable<string> arguments,
        IDictionary<string, string>? environment = null, string? workingDirectory = null,
        Action<string>? onStdOut = null, Action<string>? onStdErr = null, TimeSpan? timeout = default,
        CancellationToken ct = default)
    {
        // Unless a working directory is given, it is the folder named in fileName.
        var info = new ProcessStartInfo
        {
            FileName = fileName,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            RedirectStandardInput = false,
            UseShellExecute = false,
            CreateNoWindow = true,
            WorkingDirectory = workingDirectory ?? Path.GetDirectoryName(fileName) ?? Environment.CurrentDirectory,
            StandardOutputEncoding = Encoding.UTF8,
            StandardErrorEncoding = Encoding.UTF8,
        };
        // ArgumentList passes each entry as one argument, so values holding spaces or quotes need
        // no manual escaping.
        foreach (var argument in arguments)
            info.ArgumentList.Add(argument);
        // Entries add to or overwrite the environment inherited from this process; nothing
        // inherited is removed.
        if (environment is not null)
            foreach (var pair in environment)
                info.Environment[pair.Key] = pair.Value;

        using var process = new Process { StartInfo = info, EnableRaisingEvents = true };
        var stdout = new StringBuilder();
        var stderr = new StringBuilder();
        // When onStdOut is set, stdout lines go only to the callback and the result's StdOut stays
        // empty; stderr lines go to both the callback and the builder.
        process.OutputDataReceived += (_, e) =>
        {
            // A null Data marks the end of the stream.
            if (e.Data is null) return;
            if (onStdOut is not null)
            {
                onStdOut(e.Data);
                return;
            }
            if (stdout.Length < MaxCaptured) stdout.AppendLine(e.Data);
        };
        process.ErrorDataReceived += (_, e) =>
        {
            if (e.Data is null) return;
            onStdErr?.Invoke(e.Data);
            if (stderr.Length < MaxCaptured) stderr.AppendLine(e.Data);
        };

        if (!process.Start())
            throw new InvalidOperationException("Could not start '" + fileName + "'.");
        // Reading has to start right after Start so that neither pipe fills and stalls the tool.
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();

        // Linking lets the caller's token and the optional timeout cancel one wait; with no
        // timeout, only ct can end it.
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(ct);
        if (timeout.HasValue)
            linked.CancelAfter(timeout.Value);
        try
        {
            await process.WaitForExitAsync(linked.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            TryKill(process);
            throw;
        }
        // After a normal exit, WaitForExitAsync also waits for the redirected streams to reach end
        // of file, so both builders are complete here.
        return new ProcessResult(process.ExitCode, stdout.ToString(), stderr.ToString());
    }

    /// <summary>Runs a tool and copies its binary standard output into <paramref name="target"/>.</summary>
    public static async Task<ProcessResult> RunToStreamAsync(string fileName, IEnumerable<string> arguments, Stream target,
        IDictionary<string, string>? environment = null, Action<string>? onStdErr = null, IProgress<long>? progress = null,
        CancellationToken ct = default)
    {
        // No StandardOutputEncoding is set because stdout is read as raw bytes from BaseStream,
        // not as lines.
        var info = new ProcessStartInfo
        {
            FileName = fileName,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true,
            WorkingDirectory = Path.GetDirectoryName(fileName) ?? Environment.CurrentDirectory,
            StandardErrorEncoding = Encoding.UTF8,
        };
        foreach (var argument in arguments)
            info.ArgumentList.Add(argument);
        if (environment is not null)
            foreach (var pair in environment)
                info.Environment[pair.Key] = pair.Value;

        using var process = new Process { StartInfo = info, EnableRaisingEvents = true };
        var stderr = new StringBuilder();
        process.ErrorDataReceived += (_, e) =>
        {
            if (e.Data is null) return;
            onStdErr?.Invoke(e.Data);
            if (stderr.Length < MaxCaptured) stderr.AppendLine(e.Data);
        };

        if (!process.Start())
            throw new InvalidOperationException("Could not start '" + fileName + "'.");
        // Only stderr is read through events, since stdout is read directly below and must not
        // also use BeginOutputReadLine.
        process.BeginErrorReadLine();

        try
        {
            var buffer = new byte[BufferSize];
            long total = 0;
            var source = process.StandardOutput.BaseStream;
            while (true)
            {
                int read;
                try
                {
                    // An IOException here means the pipe from the tool broke and goes to
                    // ChildFailedAsync; a cancellation goes on to the outer catch.
                    read = await source.ReadAsync(buffer.AsMemory(), ct).ConfigureAwait(false);
                }
                catch (IOException ex)
                {
                    return await ChildFailedAsync(process, fileName, stderr, ex, ct).ConfigureAwait(false);
                }
                // Zero bytes means the tool closed its stdout.
                if (read == 0)
                    break;
                await target.WriteAsync(buffer.AsMemory(0, read), ct).ConfigureAwait(false);
                total += read;
                // Progress carries the running byte total, for example 262144 and then 524288
                // after two full reads.
                progress?.Report(total);
            }
            await target.FlushAsync(ct).ConfigureAwait(false);
            await process.WaitForExitAsync(ct).ConfigureAwait(false);
        }
        catch (Exception)
        {
            // An IOException thrown by ChildFailedAsync also passes through here, and TryKill
            // skips a tool that has already exited.
            TryKill(process);
            throw;
        }
        // StdOut is empty because the output went to target.
        return new ProcessResult(process.ExitCode, "", stderr.ToString());
    }

    /// <summary>Runs a tool and feeds <paramref name="source"/> to its standard input.</summary>
    public static async Task<ProcessResult> RunFromStreamAsync(string fileName, IEnumerable<string> arguments, Stream source,
        IDictionary<string, string>? environment = null, Action<string>? onStdErr = null, IProgress<long>? progress = null,
        CancellationToken ct = default)
    {
        // stdout is redirected only so that it can be drained.
        var info = new ProcessStartInfo
        {
            FileName = fileName,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true,
            WorkingDirectory = Path.GetDirectoryName(fileName) ?? Environment.CurrentDirectory,
            StandardErrorEncoding = Encoding.UTF8,
        };
        foreach (var argument in arguments)
            info.ArgumentList.Add(argument);
        if (environment is not null)
            foreach (var pair in environment)
                info.Environment[pair.Key] = pair.Value;

        using var process = new Process { StartInfo = info, EnableRaisingEvents = true };
        var stderr = new StringBuilder();
        process.ErrorDataReceived += (_, e) =>
        {
            if (e.Data is null) return;
            onStdErr?.Invoke(e.Data);
            if (stderr.Length < MaxCaptured) stderr.AppendLine(e.Data);
        };
        // Drained and discarded so a chatty tool never blocks on a full stdout pipe.
        process.OutputDataReceived += (_, _) => { };

        if (!process.Start())
            throw new InvalidOperationException("Could not start '" + fileName + "'.");
        process.BeginErrorReadLine();
        process.BeginOutputReadLine();

        try
        {
            var buffer = new byte[BufferSize];
            long total = 0;
            var stdin = process.StandardInput.BaseStream;
            int read;
            // Each chunk is written to stdin before the next read, until source returns 0 bytes.
            while ((read = await source.ReadAsync(buffer.AsMemory(), ct).ConfigureAwait(false)) > 0)
            {
                try
                {
                    // A tool that exits or closes its input early makes this write fail, which is
                    // treated as a broken pipe.
                    await stdin.WriteAsync(buffer.AsMemory(0, read), ct).ConfigureAwait(false);
                }
                catch (IOException ex)
                {
                    return await ChildFailedAsync(process, fileName, stderr, ex, ct).ConfigureAwait(false);
                }
                total += read;
                progress?.Report(total);
            }
            try
            {
                await stdin.FlushAsync(ct).ConfigureAwait(false);
                // Closing stdin gives the tool end of file; without it, a tool reading to the end
                // would never exit and the wait below would not return.
                stdin.Close();
            }
            catch (IOException ex)
            {
                return await ChildFailedAsync(process, fileName, stderr, ex, ct).ConfigureAwait(false);
            }
            await process.WaitForExitAsync(ct).ConfigureAwait(false);
        }
        catch (Exception)
        {
            TryKill(process);
            throw;
        }
        return new ProcessResult(process.ExitCode, "", stderr.ToString());
    }

    /// <summary>
    /// The pipe to a tool broke: a tool that failed reports its own exit code; one that hangs or claims success
    /// is an incomplete transfer.
    /// </summary>
    private static async Task<ProcessResult> ChildFailedAsync(Process process, string fileName, StringBuilder stderr,
        IOException cause, CancellationToken ct)
    {
        // The grace token ends after ExitGrace or when ct is cancelled, whichever comes first.
        using (var grace = CancellationTokenSource.CreateLinkedTokenSource(ct))
        {
            grace.CancelAfter(ExitGrace);
            try
            {
                await process.WaitForExitAsync(grace.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (!ct.IsCancellationRequested)
            {
                TryKill(process);
                throw new IOException(Path.GetFileName(fileName)
                    + " stopped exchanging data but did not exit, and was stopped. " + Describe(stderr), cause);
            }
        }
        // A non-zero exit is returned as an ordinary result, so the caller sees the tool's own
        // code and stderr. Exit code 0 after a broken pipe means data went missing, so it throws.
        if (process.ExitCode != 0)
            return new ProcessResult(process.ExitCode, "", stderr.ToString());
        throw new IOException(Path.GetFileName(fileName)
            + " closed its pipe early but reported success, so the transfer is incomplete. " + Describe(stderr), cause);
    }

    /// <summary>
    /// Gives the error messages the trimmed stderr, or says the tool wrote nothing there.
    /// </summary>
    private static string Describe(StringBuilder stderr)
    {
        var text = stderr.ToString().Trim();
        return text.Length != 0 ? "It said: " + text : "It wrote nothing to stderr.";
    }

    /// <summary>
    /// Kill(true) ends the whole process tree. Any error, such as the process exiting between the
    /// check and the kill, is swallowed so that the caller sees the original exception.
    /// </summary>
    private static void TryKill(Process process)
    {
        try
        {
            if (!process.HasExited)
                process.Kill(true);
        }
        catch
        {
        }
    }

    /// <summary>The tool's full path: from the bin folder when it holds it, otherwise the first match on PATH.</summary>
    public static string ResolveTool(string? binFolder, string toolName)
    {
        // On Windows "tool" becomes "tool.exe"; a name already ending in .exe, in any case, is kept
        // as is. Elsewhere tools carry no extension.
        var exe = !OperatingSystem.IsWindows() || toolName.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) ? toolName : toolName + ".exe";
        // The bin folder is tried first and wins over PATH; a blank one is skipped.
        if (!string.IsNullOrWhiteSpace(binFolder))
        {
            var candidate = Path.Combine(binFolder, exe);
            if (File.Exists(candidate))
                return candidate;
        }
        // PATH entries are tried in order and empty entries are skipped. For example, on Windows
        // with no bin folder and PATH "C:\a;C:\b", "tool" is looked for as C:\a\tool.exe and then
        // C:\b\tool.exe.
        foreach (var folder in (Environment.GetEnvironmentVariable("PATH") ?? "")
                     .Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries))
        {
            try
            {
                // Spaces around an entry are trimmed, and an entry that makes Path.Combine or
                // File.Exists throw ArgumentException is skipped.
                var candidate = Path.Combine(folder.Trim(), exe);
                if (File.Exists(candidate))
                    return candidate;
            }
            catch (ArgumentException)
            {
            }
        }
        // The message names the file looked for, with ".exe" already added on Windows.
        throw new FileNotFoundException("'" + exe
            + "' was not found. Set the bin folder in the job's Advanced connection settings, or add it to PATH.", exe);
    }
}
