namespace MiriTo.App;

/// <summary>What the whole console shares: where an error that no dialog can show is reported.</summary>
public static class Shell
{
    /// <summary>Set at start-up to the console's error window; until then errors are only logged.</summary>
    public static Action<Exception> ReportError { get; set; } =
        ex => MiriTo.Core.Diagnostics.AppLog.Error("An error was reported before the console started.", ex);
}
