using MiriTo.Core.Updates;

namespace MiriTo.Engine.Updates;

/// <summary>
/// What one look at the update feed found. Version is what the feed named, which is only acted on
/// when the manifest verified; Message is the sentence shown to the user either way.
/// </summary>
public sealed record UpdateCheckResult(
    bool Available,
    string? Version,
    string? Notes,
    bool Mandatory,
    UpdateEligibility Eligibility,
    string? Message)
{
    /// <summary>True when this installation can take the update itself, through a route it can run.</summary>
    public bool CanInstall { get; init; }
}

/// <summary>One step of a download and install, for a progress bar: the stage, 0-100 and a line of detail.</summary>
public sealed record UpdateProgress(string Stage, int Percent, string Detail);
