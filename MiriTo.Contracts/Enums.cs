namespace MiriTo.Contracts;

public enum DbEngine
{
    /// <summary>
    /// The enums travel as names through JsonStringEnumConverter, but zero values are still the
    /// defaults for fields that were never set.
    /// </summary>
    SqlServer = 0,
    MySql = 1,
    PostgreSql = 2,
    /// <summary>Azure SQL Database.</summary>
    AzureSql = 3,
    /// <summary>Amazon RDS for SQL Server.</summary>
    AmazonRds = 4,
    /// <summary>Firebird.</summary>
    Firebird = 5,
    /// <summary>Plain files and folders. No database wrapper at all.</summary>
    Files = 6,
}

public enum BackupKind
{
    Full = 0,
    Differential = 1,
    TransactionLog = 2,
}

public enum AuthMode
{
    WindowsAuthentication = 0,
    ServerLogin = 1,
    EntraId = 2,
}

public enum DestinationKind
{
    LocalFolder = 0,
    NetworkShare = 1,
    Ftp = 2,
    AmazonS3 = 3,
    S3Compatible = 4,
    AzureBlob = 5,
    GoogleDrive = 6,
    Dropbox = 7,
    OneDrive = 8,
    OneDriveBusiness = 9,
    Box = 10,
    BackblazeB2 = 11,
    YandexDisk = 12,
}

public enum RunStatus
{
    /// <summary>
    /// Running is zero, so a FleetJobDto.LastResult that was never set reads as Running.
    /// </summary>
    Running = 0,
    Succeeded = 1,
    Warning = 2,
    Failed = 3,
    Cancelled = 4,
}

public enum CompressionProfile
{
    Fast = 0,
    Balanced = 1,
    Max = 2,
}

public enum ImmutabilityMode
{
    None = 0,
    /// <summary>Privileged users can lift the lock.</summary>
    Governance = 1,
    /// <summary>Nothing can lift it before it expires.</summary>
    Compliance = 2,
}

public enum FileBackupMethod
{
    /// <summary>One archive per run.</summary>
    Archive = 0,
    /// <summary>Each run copies only what changed since the last one.</summary>
    Mirror = 1,
}

/// <summary>What to do when an item is already there.</summary>
public enum FileConflictMode
{
    Skip = 0,
    OverwriteIfOlder = 1,
    Overwrite = 2,
    KeepBoth = 3,
}

public enum FindingLevel
{
    Critical = 0,
    /// <summary>Worth knowing about, does not change what the backup is.</summary>
    Warning = 1,
}

// What a restore point has proven, and never further than that.
public enum RestorePointTrust
{
    /// <summary>
    /// Ordered from weakest to strongest, so comparing values ranks how far a restore point has
    /// been proven.
    /// </summary>
    Suspect = 0,
    Unproven = 1,
    Verified = 2,
    KnownGood = 3,
}

public enum VerificationResult
{
    /// <summary>
    /// NotRun is zero, so a LastDrillResult that was never set reads as no drill at all.
    /// </summary>
    NotRun = 0,
    Passed = 1,
    Failed = 2,
    Skipped = 3,
    /// <summary>The check could not run, so it neither passed nor failed.</summary>
    Inconclusive = 4,
}

public enum RestoreMode
{
    OverOriginal = 0,
    AsNewDatabase = 1,
}

public enum LogLevel
{
    Trace = 0,
    Info = 1,
    Success = 2,
    Warning = 3,
    Error = 4,
}

public enum UpdateChannel
{
    Stable = 0,
    Beta = 1,
}

public enum SmtpSecurity
{
    /// <summary>Use the encryption the mail server asks for.</summary>
    Auto = 0,
    /// <summary>Send it as plain text. For an internal relay only.</summary>
    None = 1,
    /// <summary>Start plain, then switch to encrypted. Port 587.</summary>
    StartTls = 2,
    /// <summary>Encrypted from the first byte. Port 465.</summary>
    SslOnConnect = 3,
}

/// <summary>
/// Where a table choice in the restore screen came from, so it can say so.
/// </summary>
public enum TableListSource
{
    /// <summary>Read from the recorded backups — the point-in-time view.</summary>
    Backup = 0,
    /// <summary>Read from the live server.</summary>
    LiveServer = 1,
    /// <summary>Neither could be read.</summary>
    None = 2,
}

public enum WebhookFormat
{
    Slack = 0,
    Teams = 1,
    Json = 2,
}
