using MiriTo.Contracts;
using MiriTo.Core.Archive;
using MiriTo.Engine.Files;

namespace MiriTo.Engine.Providers;

/// <summary>
/// What a provider's backup produced: either one staged file, or entries it writes into the archive
/// itself, and what the catalogue records about it.
/// </summary>
public sealed class BackupOutput
{
    /// <summary>
    /// The kind actually taken. A provider that could not take the kind asked for (no full to build
    /// on, an engine without differentials) says so here, and the backup is catalogued as this.
    /// </summary>
    public BackupKind Kind { get; set; }
    /// <summary>The backup file on the agent, packed into the archive and then deleted.</summary>
    public string? StagedFile { get; set; }
    public long UncompressedBytes { get; set; }
    /// <summary>The staged file's name inside the archive.</summary>
    public string? SuggestedEntryName { get; set; }
    public List<string> Warnings { get; } = new();
    public DateTime? BackupStartUtc { get; set; }
    public DateTime? BackupFinishUtc { get; set; }
    public string? FirstLsn { get; set; }
    public string? LastLsn { get; set; }
    public string? DifferentialBaseLsn { get; set; }
    /// <summary>The engine's position the next backup in the chain starts from (an LSN, a binlog name and position, a snapshot token).</summary>
    public string? CheckpointLsn { get; set; }
    /// <summary>Writes the backup's entries straight into the archive; returns the problems met on the way.</summary>
    public Func<ZipArchiveWriter, IProgress<long>, CancellationToken, Task<IReadOnlyList<string>>>? WriteEntries { get; set; }
    /// <summary>Released once the entries are written.</summary>
    public IDisposable? Resources { get; set; }
    public FileManifest? FileManifest { get; set; }
    /// <summary>Checks the finished archive in the engine's own way, instead of the staged file.</summary>
    public Func<string, string?, CancellationToken, Task<(VerificationResult, string)>>? VerifyArchive { get; set; }

    public BackupOutput WithWarnings(IEnumerable<string> warnings)
    {
        Warnings.AddRange(warnings);
        return this;
    }
}
