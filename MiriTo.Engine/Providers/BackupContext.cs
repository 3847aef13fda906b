using MiriTo.Contracts;
using MiriTo.Engine.Files;

namespace MiriTo.Engine.Providers;

/// <summary>
/// Everything one database's backup needs: where, what, which kind, where to stage, and where to log.
/// </summary>
public sealed class BackupContext
{
    public required ConnectionDto Connection { get; init; }
    public required string Password { get; init; }
    public required string DatabaseName { get; init; }
    /// <summary>The kind asked for; the provider may take another and says so in <see cref="BackupOutput.Kind"/>.</summary>
    public required BackupKind Kind { get; init; }
    /// <summary>The run's own folder on the agent, where staged files go.</summary>
    public required string WorkFolder { get; init; }
    public required Action<LogLevel, string> Log { get; init; }
    /// <summary>Bytes produced so far, as the provider counts them.</summary>
    public IProgress<long>? Progress { get; init; }
    public required JobDto Job { get; init; }
    /// <summary>Folders a file set never reads from, such as the agent's own work folders.</summary>
    public IReadOnlyList<string> ExcludedRoots { get; init; } = Array.Empty<string>();
    public long FileSetByteLimit { get; init; } = long.MaxValue;
    public string RunId { get; init; } = "";
    /// <summary>The full a file-set differential builds on; null for a full.</summary>
    public FileBaseInfo? FileBase { get; init; }
    /// <summary>
    /// Where this database's newest catalogued backup left off (its CheckpointLsn, such as a binlog
    /// name and position): where a log backup starts. Null when nothing is catalogued.
    /// </summary>
    public string? ChainCheckpoint { get; init; }
    /// <summary>When set, the backup is written straight into this stream instead of a staged file.</summary>
    public Stream? DirectTarget { get; init; }
}
