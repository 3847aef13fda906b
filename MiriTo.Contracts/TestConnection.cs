namespace MiriTo.Contracts;

/// <summary>What the wizard needs from a connection test beyond pass/fail:
/// the databases it can see (for the level-2 screen) and how many of them
/// can actually be backed up (shown the moment the test succeeds).</summary>
public sealed class TestConnectionResultDto
{
    public bool Success { get; set; }
    /// <summary>Stable signature for the target, stored on the job after a successful wizard test
    /// so the save path can tell "same target, different password" from "different target".</summary>
    public string Identity { get; set; } = "";
    public string Message { get; set; } = "";
    public string ServerVersion { get; set; } = "";
    public List<DatabaseInfoDto> Databases { get; set; } = new();
    /// <summary>
    /// The number of Databases entries that can be backed up.
    /// </summary>
    public int BackupableCount { get; set; }
    /// <summary>
    /// Set when Identity differs from the one stored on the job, which the save path uses to tell
    /// whether the target changed.
    /// </summary>
    public bool IdentityChanged { get; set; }
}

/// <summary>One named step of a destination's prove-it probe.</summary>
public sealed class ProbeStepDto
{
    public string Name { get; set; } = "";
    public string Detail { get; set; } = "";
    public bool Ok { get; set; }
}

/// <summary>Everything the wizard's "Test the destination" screen needs: an OK-or-failed,
/// a free-space figure, and the list of steps that were checked.</summary>
public sealed class DestinationTestResultDto
{
    public bool Success { get; set; }
    public string Message { get; set; } = "";
    /// <summary>
    /// Zero is the default when no free-space figure is filled in.
    /// </summary>
    public long FreeBytes { get; set; }
    public long ElapsedMs { get; set; }
    public string Identity { get; set; } = "";
    public bool IdentityChanged { get; set; }
    public List<ProbeStepDto> Steps { get; set; } = new();
    /// <summary>What to change to put a problem right.</summary>
    public string Remedy { get; set; } = "";
    /// <summary>
    /// Whatever the probe left at the target, kept separate from Warning and Remedy.
    /// </summary>
    public string LeftBehind { get; set; } = "";
    /// <summary>A warning to show alongside the result.</summary>
    public string Warning { get; set; } = "";
}
