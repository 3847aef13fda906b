using System.Text.Json.Serialization;

namespace MiriTo.Contracts;

/// <summary>The headline number for one database: how exposed it is right now.</summary>
public sealed class RecoveryPostureDto
{
    public string JobId { get; set; } = "";
    public string JobName { get; set; } = "";
    public string DatabaseName { get; set; } = "";

    /// <summary>When this database last had a backup that actually worked. Null means never —
    /// which is worse than being late, because it has never had a working copy at all.</summary>
    public DateTime? LastGoodBackupUtc { get; set; }
    public long LastGoodSizeBytes { get; set; }

    /// <summary>How much work would be lost if the database had to be restored now.</summary>
    public TimeSpan? Exposure { get; set; }

    /// <summary>When a drill last put this database back together and queried it.</summary>
    public DateTime? MeasuredAtUtc { get; set; }
    /// <summary>
    /// How long that drill's restore took, and for how many bytes.
    /// </summary>
    public TimeSpan? MeasuredRestore { get; set; }
    public long MeasuredRestoreBytes { get; set; }

    /// <summary>
    /// Kept beside MeasuredAtUtc, so a failed drill can be shown even when no measured restore
    /// exists.
    /// </summary>
    public VerificationResult LastDrillResult { get; set; }
    public DateTime? LastDrillUtc { get; set; }

    /// <summary>Whether this database has a working backup at all.</summary>
    [JsonIgnore] public bool HasBackup => LastGoodBackupUtc is not null;

    /// <summary>No proven bound yet: either no working backup (so no exposure) or no timed restore.</summary>
    [JsonIgnore] public bool IsUnmeasured => Exposure is null || MeasuredRestore is null;
}

/// <summary>One restore drill that was run, and how it went.</summary>
public sealed class DrillCoverageDto
{
    public string JobId { get; set; } = "";
    public string DatabaseName { get; set; } = "";
    public string RunId { get; set; } = "";
    public string ArtifactId { get; set; } = "";
    public DateTime WhenUtc { get; set; }
    public VerificationResult Result { get; set; }
    public TimeSpan Duration { get; set; }
    public long ArchiveBytes { get; set; }
    public string Message { get; set; } = "";
}

/// <summary>What running the drills is telling us — read-only, from the history the agent keeps.</summary>
public sealed class RecoveryReportDto
{
    public List<RecoveryPostureDto> Databases { get; set; } = new();
    public List<DrillCoverageDto> Drills { get; set; } = new();
}

/// <summary>One destination of a job's, shown by the readiness drill.</summary>
public sealed class ReadinessDestinationDto
{
    public string Id { get; set; } = "";
    public string Label { get; set; } = "";
    public string Target { get; set; } = "";
    public bool Ok { get; set; }
    public string Message { get; set; } = "";
    public string Remedy { get; set; } = "";
    /// <summary>
    /// Zero is the default when no free space is reported.
    /// </summary>
    public long FreeBytes { get; set; }
}
