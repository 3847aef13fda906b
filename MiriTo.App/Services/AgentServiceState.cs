namespace MiriTo.App.Services;

/// <summary>The state of the background agent service as seen from the UI.</summary>
public enum AgentServiceState
{
    /// <summary>
    /// Explicit values keep each state's number fixed if members are reordered.
    /// </summary>
    Running = 0,
    Stopped = 1,
    Pending = 2,
    NotInstalled = 3,
    Unknown = 4,
}
