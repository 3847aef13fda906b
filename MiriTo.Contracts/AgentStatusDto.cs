/*
 * Snapshot of the agent's state: whether the service runs, its version, start time, active run
 * count and last error.
 */
namespace MiriTo.Contracts;

public sealed class AgentStatusDto
{
    public bool ServiceRunning { get; set; }
    public string Version { get; set; } = "";
    public DateTime StartedUtc { get; set; }
    public int ActiveRuns { get; set; }
    public string? LastError { get; set; }
}
