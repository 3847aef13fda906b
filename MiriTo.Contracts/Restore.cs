namespace MiriTo.Contracts;

public sealed class ArtifactDto
{
    public string Id { get; set; } = "";
    public string RunId { get; set; } = "";
    public string JobId { get; set; } = "";
    public string DestinationId { get; set; } = "";
    public string DestinationLabel { get; set; } = "";
    public string DatabaseName { get; set; } = "";
    public BackupKind Kind { get; set; }
    public string RemotePath { get; set; } = "";
    public long SizeBytes { get; set; }
    /// <summary>
    /// The checksum kept as a string.
    /// </summary>
    public string Sha256 { get; set; } = "";
    public DateTime CreatedUtc { get; set; }
    public DateTime? ImmutableUntilUtc { get; set; }
    /// <summary>
    /// The log positions are strings because each engine writes them in its own form; null means
    /// the engine gave none.
    /// </summary>
    public string? FirstLsn { get; set; }
    public string? LastLsn { get; set; }
    public string? DifferentialBaseLsn { get; set; }
    /// <summary>Engine-specific log position for point-in-time restore (PostgreSQL LSN, binlog name/position).</summary>
    public string? CheckpointLsn { get; set; }
    /// <summary>When the backup began.</summary>
    public DateTime? BackupStartUtc { get; set; }
    /// <summary>When the backup ended.</summary>
    public DateTime? BackupFinishUtc { get; set; }
    public bool Encrypted { get; set; }

    /// <summary>Marked to be kept; PinReason says why.</summary>
    public bool Pinned { get; set; }
    public string PinReason { get; set; } = "";
}

/// <summary>The newest full, the newest differential after it, and every log after that —
/// enough to rebuild the database to a chosen moment.</summary>
public sealed class RestoreChainDto
{
    public string DatabaseName { get; set; } = "";
    public DateTime TargetUtc { get; set; }
    /// <summary>
    /// When false, Problem says why the chain cannot reach TargetUtc.
    /// </summary>
    public bool IsComplete { get; set; }
    /// <summary>The oldest moment this chain can rebuild.</summary>
    public DateTime? EarliestPoint { get; set; }
    /// <summary>The newest moment it can rebuild.</summary>
    public DateTime? LatestPoint { get; set; }
    public string Problem { get; set; } = "";
    public List<ArtifactDto> Steps { get; set; } = new();
}

/// <summary>A moment a database can be put back to, drawn from one backup.</summary>
public sealed class RestorePointDto
{
    public DateTime PointUtc { get; set; }
    /// <summary>The backup it is taken from, so the right destination and files are used.</summary>
    public ArtifactDto Artifact { get; set; } = new();
    /// <summary>How far this point has been proven to restore.</summary>
    public RestorePointTrust Trust { get; set; } = RestorePointTrust.Unproven;
    /// <summary>A drill that restored this exact backup and queried the result.</summary>
    public bool ProvenExactly { get; set; }
    /// <summary>
    /// Null when no drill has proven this point.
    /// </summary>
    public DateTime? DrillProvenUtc { get; set; }
    public bool Pinned { get; set; }
    public string PinReason { get; set; } = "";
    public string Headline { get; set; } = "";
    public string Why { get; set; } = "";
}

/// <summary>The points one database of a job can be restored to, with the one recommended.</summary>
public sealed class RestorePointsDto
{
    public string JobId { get; set; } = "";
    public string DatabaseName { get; set; } = "";
    /// <summary>Which point to restore and why.</summary>
    public string Recommendation { get; set; } = "";
    /// <summary>
    /// The Id of the ArtifactDto that goes with the recommended point.
    /// </summary>
    public string RecommendedArtifactId { get; set; } = "";
    /// <summary>Whether any of the points is suspect.</summary>
    public bool HasSuspectPoints { get; set; }
    public List<RestorePointDto> Points { get; set; } = new();
}

/// <summary>What a database restore needs.</summary>
public sealed class RestoreRequestDto
{
    public string JobId { get; set; } = "";
    public string DatabaseName { get; set; } = "";
    public DateTime? PointInTimeUtc { get; set; }
    /// <summary>
    /// A chosen backup; PointInTimeUtc is the other way to pick what to restore.
    /// </summary>
    public string? ArtifactId { get; set; }
    public RestoreMode Mode { get; set; } = RestoreMode.AsNewDatabase;
    public string NewDatabaseName { get; set; } = "";
    public bool Verify { get; set; } = true;
    public string TargetServer { get; set; } = "";
    /// <summary>
    /// Like ConnectionDto.Password, this is a submitted value carried as plain text.
    /// </summary>
    public string? TargetPassword { get; set; }
    public bool SkipRestoreCommands { get; set; }
}
