using MiriTo.Contracts;

namespace MiriTo.Engine.Recovery;

/// <summary>
/// Everything the recovery page says about one job: where it ran, what it backs up, each
/// database's chain of files in restore order, and where copies are kept.
/// </summary>
public sealed record RecoveryKit(
    string MachineName,
    DateTime GeneratedUtc,
    string ProductVersion,
    string JobId,
    string JobName,
    DbEngine Engine,
    string EngineLabel,
    string Server,
    bool Encrypted,
    IReadOnlyList<RecoveryDatabase> Databases,
    IReadOnlyList<string> Destinations)
{
    /// <summary>
    /// For a file set, each backed-up source and the folder its files come out under inside the
    /// archive; empty for a database job.
    /// </summary>
    public IReadOnlyList<(string Source, string Folder)> FileSources { get; init; } = [];

    /// <summary>True when the job backs up files rather than databases.</summary>
    public bool IsFileSet => Engine == DbEngine.Files;
}

/// <summary>
/// One database, or one file set, and the files that restore it. ChainProblem is never null; it
/// is empty when the chain has nothing to report.
/// </summary>
public sealed record RecoveryDatabase(
    string Name,
    DateTime? LatestPointUtc,
    bool ChainComplete,
    string ChainProblem,
    IReadOnlyList<RecoveryStep> Steps)
{
    /// <summary>The size of every file in the chain together.</summary>
    public long TotalBytes => Steps.Sum(s => s.SizeBytes);
}

/// <summary>
/// One archive in a restore chain, numbered from 1 in the order it must be restored, with the
/// SHA-256 recorded when it was uploaded and every other place a copy of it was put.
/// </summary>
public sealed record RecoveryStep(
    int Order,
    BackupKind Kind,
    DateTime WhenUtc,
    string FileName,
    long SizeBytes,
    string Sha256,
    IReadOnlyList<string> Copies);
