/*
 * Mutable settings carriers for a backup job: its database connection, storage destinations,
 * schedule, email and webhook alerts, before and after commands, restore drills and retention.
 * Each class holds only defaults and settable properties, apart from a few helpers: DestinationDto
 * maps its kind to a label, and ConnectionDto, ScheduleDto and RetentionDto produce copies. The
 * copies differ in depth: ConnectionDto and RetentionDto use MemberwiseClone, while ScheduleDto
 * rebuilds itself and clones its Days and MonthDays arrays.
 */
namespace MiriTo.Contracts;

public sealed class ConnectionDto
{
    public DbEngine Engine { get; set; }
    public string Server { get; set; } = "localhost";
    /// <summary>
    /// The default is fixed and does not change with the chosen Engine.
    /// </summary>
    public int Port { get; set; } = 1433;
    public AuthMode Auth { get; set; }
    public string User { get; set; } = "";
    /// <summary>
    /// Submitted password value. Null means an existing stored password is reused,
    /// an empty string means clear the stored password, and non-empty replaces it.
    /// </summary>
    public string? Password { get; set; }
    /// <summary>
    /// Kept apart from Password, whose null means reuse, so a stored password's presence can be
    /// reported while Password itself stays null.
    /// </summary>
    public bool HasStoredPassword { get; set; }
    public int TimeoutSeconds { get; set; } = 30;
    public bool EncryptConnection { get; set; }
    public bool TrustServerCertificate { get; set; }
    public string SslMode { get; set; } = "Prefer";
    public string? BinPath { get; set; }
    /// <summary>
    /// A free-form string defaulting to "env"; nothing in this class limits it to known values.
    /// </summary>
    public string PasswordMode { get; set; } = "env";
    public string? DefaultDatabase { get; set; }
    public string StagingPath { get; set; } = "";
    /// <summary>
    /// The Ssh properties below are independent values; this class does not tie them to
    /// UseSshTunnel or clear them when it is off.
    /// </summary>
    public bool UseSshTunnel { get; set; }
    public string? SshHost { get; set; }
    public int SshPort { get; set; } = 22;
    public string? SshUser { get; set; }
    public string? SshPassword { get; set; }
    public string? SshKeyFile { get; set; }
    public bool TrustNewIdentity { get; set; }

    /// <summary>Shallow copy, used so a "test the connection" run can change the port it reconnects to
    /// without disturbing the connection the rest of the wizard is still showing.</summary>
    public ConnectionDto Clone() => (ConnectionDto)MemberwiseClone();
}

/// <summary>
/// When Retention is null, JobDto.RetentionFor falls back to the job-wide retention for this
/// destination.
/// </summary>
public sealed class DestinationDto
{
    public string Id { get; set; } = "";
    public DestinationKind Kind { get; set; }
    public string Target { get; set; } = "";
    public string? Secret { get; set; }
    public bool HasStoredSecret { get; set; }
    public string Secondary { get; set; } = "";
    public string? Region { get; set; }
    public ImmutabilityMode Immutability { get; set; }
    public int ImmutableDays { get; set; } = 30;
    public bool AppendOnly { get; set; }
    public RetentionDto? Retention { get; set; }
    public bool Enabled { get; set; } = true;
    public string? FolderLayout { get; set; }
    public bool TrustNewIdentity { get; set; }

    /// <summary>
    /// Kinds not listed fall back to Kind.ToString(), which gives the member name, or the number
    /// for a value with no defined member.
    /// </summary>
    public string DisplayName => Kind switch
    {
        DestinationKind.LocalFolder => "Local folder",
        DestinationKind.NetworkShare => "Network share",
        DestinationKind.Ftp => "FTP / SFTP",
        DestinationKind.AmazonS3 => "Amazon S3",
        DestinationKind.S3Compatible => "S3 Compatible",
        DestinationKind.AzureBlob => "Azure Blob",
        DestinationKind.GoogleDrive => "Google Drive",
        DestinationKind.Dropbox => "Dropbox",
        DestinationKind.OneDrive => "OneDrive",
        DestinationKind.OneDriveBusiness => "OneDrive Business",
        DestinationKind.Box => "Box",
        DestinationKind.BackblazeB2 => "Backblaze B2",
        DestinationKind.YandexDisk => "Yandex.Disk",
        _ => Kind.ToString()
    };
}

/// <summary>
/// No range checks are made here, so values such as WindowFromHour greater than WindowToHour are
/// stored as given.
/// </summary>
public sealed class ScheduleDto
{
    public bool FullEnabled { get; set; } = true;
    public int FullHours { get; set; } = 24;
    public int FullMinutes { get; set; }
    public bool DiffEnabled { get; set; }
    public int DiffHours { get; set; } = 6;
    public int DiffMinutes { get; set; }
    public bool LogEnabled { get; set; }
    public int LogMinutes { get; set; } = 15;
    public bool WindowEnabled { get; set; }
    public int WindowFromHour { get; set; }
    public int WindowToHour { get; set; } = 23;
    /// <summary>
    /// Seven entries, all true by default.
    /// </summary>
    public bool[] Days { get; set; } = new[] { true, true, true, true, true, true, true };
    public bool MonthDaysOnly { get; set; }
    public int[] MonthDays { get; set; } = new[] { 1 };
    /// <summary>
    /// DateTime.Today is read as each instance is created, giving that local date at midnight with
    /// DateTimeKind.Local.
    /// </summary>
    public DateTime FirstFullStart { get; set; } = DateTime.Today;

    /// <summary>
    /// Sets all fifteen properties by hand, so a property added to the class must also be added
    /// here, or copies will silently carry its default.
    /// </summary>
    public ScheduleDto Clone() => new()
    {
        FullEnabled = FullEnabled, FullHours = FullHours, FullMinutes = FullMinutes,
        DiffEnabled = DiffEnabled, DiffHours = DiffHours, DiffMinutes = DiffMinutes,
        LogEnabled = LogEnabled, LogMinutes = LogMinutes, WindowEnabled = WindowEnabled,
        WindowFromHour = WindowFromHour, WindowToHour = WindowToHour,
        Days = (bool[])Days.Clone(), MonthDaysOnly = MonthDaysOnly,
        MonthDays = (int[])MonthDays.Clone(), FirstFullStart = FirstFullStart
    };
}

public sealed class EmailDto
{
    public bool Enabled { get; set; }
    public string Recipients { get; set; } = "";
    public bool OnSuccess { get; set; }
    public bool OnFailure { get; set; } = true;
}

public sealed class WebhookDto
{
    public bool Enabled { get; set; }
    public string? Url { get; set; }
    public bool HasStoredUrl { get; set; }
    public string UrlHint { get; set; } = "";
    public WebhookFormat Format { get; set; }
    public bool OnSuccess { get; set; }
    public bool OnFailure { get; set; } = true;
}

public sealed class CommandsDto
{
    public bool Enabled { get; set; }
    public string Before { get; set; } = "";
    public string After { get; set; } = "";
    public int TimeoutSeconds { get; set; } = 300;
    public bool StopIfBeforeFails { get; set; } = true;
}

public sealed class RestoreCommandsDto
{
    public bool Enabled { get; set; }
    public string Before { get; set; } = "";
    /// <summary>
    /// Besides Before and After, which CommandsDto also has, this class holds an AfterSql text.
    /// </summary>
    public string AfterSql { get; set; } = "";
    public string After { get; set; } = "";
    public int TimeoutSeconds { get; set; } = 300;
    public bool StopIfBeforeFails { get; set; } = true;
}

public sealed class DrillDto
{
    public bool Enabled { get; set; }
    public int EveryDays { get; set; } = 7;
    public string TargetServer { get; set; } = "";
    /// <summary>
    /// The {db} placeholder is only text here; this class performs no substitution.
    /// </summary>
    public string ScratchNameTemplate { get; set; } = "{db}_mirito_drill";
    public string ValidationQuery { get; set; } = "";
    public DateTime? LastRunUtc { get; set; }
    public VerificationResult LastResult { get; set; }
    public string LastMessage { get; set; } = "";
}

public sealed class RetentionDto
{
    /// <summary>
    /// KeepLast and the daily, weekly, monthly and yearly counts are stored side by side; this
    /// class does not combine them or act on GfsEnabled.
    /// </summary>
    public int KeepLast { get; set; } = 30;
    public bool GfsEnabled { get; set; }
    public int KeepDaily { get; set; } = 7;
    public int KeepWeekly { get; set; } = 4;
    public int KeepMonthly { get; set; } = 12;
    public int KeepYearly { get; set; } = 3;
    public int MinimumAgeDays { get; set; }

    /// <summary>
    /// MemberwiseClone yields a fully independent copy because every property is an int or bool.
    /// </summary>
    public RetentionDto Copy() => (RetentionDto)MemberwiseClone();
}
