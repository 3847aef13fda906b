namespace MiriTo.Contracts;

public sealed class DatabaseInfoDto
{
    public string Name { get; set; } = "";
    public long SizeBytes { get; set; }
    public string SizeLabel { get; set; } = "";
    public string RecoveryModel { get; set; } = "";
    /// <summary>
    /// Both default to true, so an entry that never filled them in offers every backup kind.
    /// </summary>
    public bool SupportsDifferential { get; set; } = true;
    public bool SupportsLog { get; set; } = true;
    public bool IsSystem { get; set; }
    public bool CanBackUp { get; set; } = true;
    public string BackupBlockedReason { get; set; } = "";
}

public sealed class JobDto
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "New backup job";
    public bool Enabled { get; set; } = true;
    public ConnectionDto Connection { get; set; } = new();
    public List<string> Databases { get; set; } = new();
    /// <summary>
    /// The databases found on the server, kept beside the chosen names in Databases.
    /// </summary>
    public List<DatabaseInfoDto> AvailableDatabases { get; set; } = new();
    public List<DestinationDto> Destinations { get; set; } = new();
    public ScheduleDto Schedule { get; set; } = new();
    public EmailDto Email { get; set; } = new();
    public WebhookDto Webhook { get; set; } = new();
    public CommandsDto Commands { get; set; } = new();
    public RestoreCommandsDto RestoreCommands { get; set; } = new();
    public RetentionDto Retention { get; set; } = new();
    public DrillDto Drill { get; set; } = new();
    public bool VerifyAfterBackup { get; set; } = true;
    /// <summary>Whether server-level objects such as logins and server settings are backed up
    /// along with the databases.</summary>
    public bool BackupServerObjects { get; set; }
    /// <summary>When on, databases that appear on the server later are protected automatically.</summary>
    public bool ProtectNewDatabases { get; set; }

    /// <summary>File jobs use no database engine; they are told apart by the connection's engine.</summary>
    public bool IsFileJob => Connection.Engine == DbEngine.Files;
    public FileSetDto Files { get; set; } = new();
    /// <summary>The retention that applies to one destination: its own, when it has one,
    /// otherwise the job-wide one.</summary>
    public RetentionDto RetentionFor(DestinationDto destination) => destination.Retention ?? Retention;

    /// <summary>Every retention this job uses: the job-wide one, then each destination's own.</summary>
    public IEnumerable<RetentionDto> AllRetention() =>
        new[] { Retention }.Concat(Destinations.Select(d => d.Retention))
            .Where(r => r is not null).Cast<RetentionDto>();

    public DateTime? LastRunUtc { get; set; }
    public DateTime? NextRunUtc { get; set; }
    public BackupKind NextRunKind { get; set; }
    /// <summary>
    /// A job that has never run shows as Warning, not as success.
    /// </summary>
    public RunStatus LastStatus { get; set; } = RunStatus.Warning;

    /// <summary>Why this job cannot run yet, or an empty string when it can.
    /// Used to warn before a job is saved, so a daily job is not only discovered broken the next morning.</summary>
    public string SetupGap =>
        IsFileJob
            ? Files.Sources.Count == 0
                ? "no files or folders have been chosen"
            : !Destinations.Exists(d => d.Enabled)
                ? "no destination has been added"
            : ""
            : string.IsNullOrWhiteSpace(Connection.Server)
                ? "no database server has been set"
            : Databases.Count == 0
                ? "no databases have been selected"
            : !Destinations.Exists(d => d.Enabled)
                ? "no destination has been added"
            : "";

    /// <summary>
    /// Depends on SetupGap returning exactly "" when nothing is missing.
    /// </summary>
    public bool IsReadyToRun => SetupGap.Length == 0;

    /// <summary>Plain-English account name for the job list and the what-will-happen summary —
    /// so "Windows Authentication" never has to be translated in someone's head.</summary>
    public string AuthLabel => Connection.Auth switch
    {
        AuthMode.WindowsAuthentication => "Windows Authentication",
        AuthMode.EntraId => "Microsoft Entra ID",
        _ => "Server login: " + Connection.User
    };

    /// <summary>Plain product name, so a list of jobs does not open with "SqlServer / User".</summary>
    public string EngineLabel => Connection.Engine switch
    {
        DbEngine.SqlServer => "SQL Server",
        DbEngine.MySql => "MySQL",
        DbEngine.PostgreSql => "PostgreSQL",
        DbEngine.AzureSql => "Azure SQL",
        DbEngine.AmazonRds => "Amazon RDS",
        DbEngine.Firebird => "Firebird",
        DbEngine.Files => "Files and folders",
        _ => Connection.Engine.ToString()
    };
}
