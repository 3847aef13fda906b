namespace MiriTo.Contracts;

public sealed class RunDto
{
    public string Id { get; set; } = "";
    public string JobId { get; set; } = "";
    public string JobName { get; set; } = "";
    public BackupKind Kind { get; set; }
    public RunStatus Status { get; set; }
    /// <summary>0..100, total work done across all databases.</summary>
    public int PercentComplete { get; set; }
    public DateTime StartedUtc { get; set; } = DateTime.UtcNow;
    public DateTime? FinishedUtc { get; set; }
    public long SizeBytes { get; set; }
    public string DestinationSummary { get; set; } = "";
    public string PrimaryDatabase { get; set; } = "";
    public bool Manual { get; set; }
    public List<LogLineDto> Log { get; set; } = new();
    public List<RunFindingDto> Findings { get; set; } = new();
    public List<RunDatabaseDto> Databases { get; set; } = new();
    public VerificationResult Verification { get; set; }
    /// <summary>Set for a restore drill, so it is not counted as a backup run.</summary>
    public bool IsDrill { get; set; }

    /// <summary>Run types that share the backup records but are not backups. Older records
    /// omit the drill flag, so their recorded summaries are checked as well.</summary>
    static readonly HashSet<string> NotBackupSummaries = new(StringComparer.OrdinalIgnoreCase)
        { "restore", "restore files", "restore drill", "table recovery" };
    /// <summary>
    /// A run counts as a backup only when it is not a drill and its summary is not one of those
    /// names; the match ignores case.
    /// </summary>
    public bool IsBackupRun => !IsDrill && !NotBackupSummaries.Contains(DestinationSummary);

    /// <summary>
    /// For a run that has not finished, the duration keeps growing with the current time.
    /// </summary>
    public TimeSpan Duration => (FinishedUtc ?? DateTime.UtcNow) - StartedUtc;
}

public sealed class RunDatabaseDto
{
    public string Name { get; set; } = "";
    public RunStatus Status { get; set; }
    public long SizeBytes { get; set; }
    /// <summary>
    /// How many of DestinationCount destinations now hold this database's backup.
    /// </summary>
    public int StoredOn { get; set; }
    public int DestinationCount { get; set; }
    public string Message { get; set; } = "";
}

public sealed class RunFindingDto
{
    public FindingLevel Level { get; set; }
    public string DatabaseName { get; set; } = "";
    public string Headline { get; set; } = "";
    public string Detail { get; set; } = "";
}
