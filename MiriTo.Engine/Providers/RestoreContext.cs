using System;
using System.Collections.Generic;
using MiriTo.Contracts;

namespace MiriTo.Engine.Providers;

/// <summary>
/// Everything a single restore needs: where, which steps, how, and where to log.
/// </summary>
public sealed class RestoreContext
{
    public required ConnectionDto Connection { get; init; }
    public required string Password { get; init; }
    /// <summary>The database the backup came from, as MiriTo has it recorded.</summary>
    public required string SourceDatabaseName { get; init; }
    /// <summary>Where it is being restored to when it is restored alongside the source: a new name or a new path.</summary>
    public required string TargetDatabaseName { get; init; }
    /// <summary>
    /// Overwrite restores onto SourceDatabaseName; any other mode restores onto TargetDatabaseName.
    /// </summary>
    public required RestoreMode Mode { get; init; }
    /// <summary>
    /// Ordered steps; a provider may use only the last.
    /// </summary>
    public required IReadOnlyList<RestoreStep> Steps { get; init; }
    public DateTime? StopAtUtc { get; init; }
    public required Action<LogLevel, string> Log { get; init; }
}
