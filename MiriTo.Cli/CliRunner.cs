using MiriTo.Core.Diagnostics;

namespace MiriTo.Cli;

/// <summary>
/// Turns an exception into one scriptable line and a stable exit code. Cancellation, which arrives
/// as a thrown exception out of an awaited pipe call, is reported as the operator pressing Ctrl+C
/// rather than as a crash.
/// </summary>
public static class CliRunner
{
    public static async Task<int> InvokeAsync(
        string[] argv, Func<CliArgs, CancellationToken, Task<int>> command)
    {
        using var cancellation = new CancellationTokenSource();

        // One handler for the whole process, registered here and always removed.
        ConsoleCancelEventHandler onCancel = (_, e) =>
        {
            // Cancelling the default action keeps the process alive. The awaited call then sees
            // the token, the finally still runs, and the exit code is 7 instead of an abrupt kill.
            e.Cancel = true;
            cancellation.Cancel();
            CliOut.Error("Stopping. Any run already started on the agent continues — use \"mirito status\" to see it.");
        };
        Console.CancelKeyPress += onCancel;

        try
        {
            // argv[0] is the verb; everything after it is the verb's own shape.
            return await command(new CliArgs(argv.Skip(1)), cancellation.Token).ConfigureAwait(false);
        }
        catch (CliException refused)
        {
            CliOut.Error(refused.Message);
            return refused.ExitCode;
        }
        catch (OperationCanceledException)
        {
            // A cancelled wait exits 7, the same code as a run that ended Cancelled.
            return 7;
        }
        catch (Exception ex)
        {
            // Logged, because exit 9 with an empty log file is indistinguishable from the service
            // never having run at all.
            AppLog.Error($"CLI verb \"{argv[0]}\" failed unexpectedly.", ex);
            CliOut.Error($"Unexpected failure: {ex.Message}");
            CliOut.Error("This is a defect. The details are in the MiriTo application log.");
            return 9;
        }
        finally
        {
            // Removed before the token source is disposed, so a later Ctrl+C cannot reach a
            // disposed source.
            Console.CancelKeyPress -= onCancel;
        }
    }
}
