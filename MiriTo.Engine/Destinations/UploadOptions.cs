using System;
using System.Threading;
using MiriTo.Contracts;

namespace MiriTo.Engine.Destinations;

/// <summary>Options that vary per upload, applied on top of the destination.</summary>
public sealed class UploadOptions
{
    /// <summary>Number of days an immutable upload is retained.</summary>
    public int ImmutableDays { get; init; } = 30;

    /// <summary>Whether Object Lock / immutability is being used.</summary>
    public ImmutabilityMode Immutability { get; init; } = ImmutabilityMode.None;

    /// <summary>Transfer limit in Mbit/s; 0 for no limit.</summary>
    public int ThrottleMbps { get; init; }

    /// <summary>Raised with the running byte count.</summary>
    public IProgress<long>? Progress { get; init; }

    /// <summary>
    /// Raised with diagnostics that never stop a transfer.
    /// </summary>
    public Action<MiriTo.Contracts.LogLevel, string> Log { get; init; } =
        static (_, _) => { };
}
