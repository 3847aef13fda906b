using System.Text.Json;
using System.Text.Json.Serialization;

namespace MiriTo.Contracts;

// ---- Readiness -------------------------------------------------------------

/// <summary>One chain's readiness, as the service measured it.</summary>
public sealed class ReadinessCheckDto
{
    public string JobId { get; set; } = "";
    public string JobName { get; set; } = "";
    public DateTime WhenUtc { get; set; }
    public bool Ok { get; set; }
    /// <summary>
    /// Derived from Ok on every read, so there is nothing to keep in step with it; it is still
    /// written to the wire, and a value sent by a client is ignored.
    /// </summary>
    public bool HasProblem => !Ok;
    public string Identity { get; set; } = "";
    public bool ConnectionOk { get; set; }
    public string ConnectionMessage { get; set; } = "";
    /// <summary>
    /// Empty lists default to new instances, so a reader can enumerate them without a null check
    /// even when the sender left them out.
    /// </summary>
    public List<string> NotBackupable { get; set; } = new();
    public List<string> Missing { get; set; } = new();
    public List<ReadinessDestinationDto> Destinations { get; set; } = new();
}

public sealed class UnprotectedDatabaseDto
{
    public string Server { get; set; } = "";
    public string DatabaseName { get; set; } = "";
    public DateTime SeenUtc { get; set; }
    public string SeenByJobId { get; set; } = "";
    public string SeenByJobName { get; set; } = "";
    /// <summary>
    /// Defaults to true, so a payload that omits the field reads as backupable; BlockedReason is
    /// only meaningful when this is false.
    /// </summary>
    public bool CanBackUp { get; set; } = true;
    public string BlockedReason { get; set; } = "";
}

public sealed class ReadinessReportDto
{
    public List<ReadinessCheckDto> Checks { get; set; } = new();
    public List<UnprotectedDatabaseDto> Unprotected { get; set; } = new();
}

// ---- Table restore ---------------------------------------------------------

/// <summary>One table that can be picked for a table restore.</summary>
public sealed class TableChoiceDto
{
    public string Name { get; set; } = "";
    public long Rows { get; set; }
    /// <summary>True when the row count is an estimate.</summary>
    public bool Approximate { get; set; }
    /// <summary>
    /// Set when a table listed from a backup no longer exists on the server, so it can still be
    /// offered for restore.
    /// </summary>
    public bool MissingFromServer { get; set; }
}

/// <summary>The tables a restore can offer, and where the list came from.</summary>
public sealed class TableListDto
{
    /// <summary>
    /// Starts at None, so an unfilled list says that neither the backups nor the live server was
    /// read.
    /// </summary>
    public TableListSource Source { get; set; } = TableListSource.None;
    /// <summary>
    /// Null when Source is not Backup, or when no backup time applied.
    /// </summary>
    public DateTime? TakenUtc { get; set; }
    public List<TableChoiceDto> Tables { get; set; } = new();
    public string Problem { get; set; } = "";
    /// <summary>
    /// Defaults to true; a payload that omits it is treated as a supported engine.
    /// </summary>
    public bool EngineSupported { get; set; } = true;
}

public sealed class TableListQuery
{
    public string JobId { get; set; } = "";
    public string DatabaseName { get; set; } = "";
    public DateTime? PointInTimeUtc { get; set; }
}

public enum TableRestoreMode
{
    /// <summary>New _recovered tables beside the originals — the safe default.</summary>
    SideBySide = 0,
    /// <summary>Replace the live table's rows with the recovered ones.</summary>
    ReplaceRows = 1,
}

public sealed class TableRestoreRequestDto
{
    public string JobId { get; set; } = "";
    public string DatabaseName { get; set; } = "";
    public List<string> Tables { get; set; } = new();
    /// <summary>The date to restore to; null = the current live data.</summary>
    public DateTime? PointInTimeUtc { get; set; }
    /// <summary>Which backup run to draw from; null = the right one for the date.</summary>
    public string? ArtifactId { get; set; }
    public TableRestoreMode Mode { get; set; }
    /// <summary>
    /// Only used in SideBySide mode; each recovered table is named as the original plus this
    /// suffix, so "Orders" becomes "Orders_recovered".
    /// </summary>
    public string RecoveredSuffix { get; set; } = "_recovered";
    /// <summary>Another SQL Server to restore into; empty = this one.</summary>
    public string TargetServer { get; set; } = "";
    /// <summary>
    /// Only read when TargetServer is set. It is nullable, so the shared options leave it out of
    /// the JSON when it is null.
    /// </summary>
    public string? TargetPassword { get; set; }
}

public sealed class TableRestoreResultDto
{
    public string Table { get; set; } = "";
    public string Target { get; set; } = "";
    public long Rows { get; set; }
    public bool Recovered { get; set; }
    public string Note { get; set; } = "";
}

// ---- Fleet status (v4.13) --------------------------------------------------

/// <summary>
/// The small per-machine digest the nightly task writes to the shared
/// folder. Versioned because the reader is a different build than the
/// writer — an old copy meeting a new one is exactly the point.
/// </summary>
public sealed class FleetStatusDto
{
    /// <summary>Schema version. Bump only for a change an old reader
    /// could not simply ignore — new fields are additive.</summary>
    public int Version { get; set; } = 1;
    /// <summary>
    /// The reader works out FleetMachineDto.Age and Stale from this time, so the writer should set
    /// it in UTC.
    /// </summary>
    public DateTime WrittenUtc { get; set; }
    public string MachineName { get; set; } = "";
    public string ProductVersion { get; set; } = "";
    public int DatabaseCount { get; set; }
    public List<FleetJobDto> Jobs { get; set; } = new();
    /// <summary>A content hash over the job list, so a reader can spot a
    /// half-written or stale file without parsing the whole thing.</summary>
    public string ContentHash { get; set; } = "";
}

public sealed class FleetJobDto
{
    public string JobId { get; set; } = "";
    public string JobName { get; set; } = "";
    public string Engine { get; set; } = "";
    public bool Enabled { get; set; }
    public RunStatus LastResult { get; set; }
    public DateTime? LastRunUtc { get; set; }
    public DateTime? NextRunUtc { get; set; }
    public int RecentFailures { get; set; }
    public List<string> Databases { get; set; } = new();
    /// <summary>
    /// Kept apart from Databases.Count so it can be filled in without listing every name.
    /// </summary>
    public int DatabaseCount { get; set; }
    /// <summary>
    /// Null means there was nothing to measure, which is not the same as zero.
    /// </summary>
    public TimeSpan? WorstExposure { get; set; }
    public TimeSpan? SlowestRestore { get; set; }
    public DateTime? LastDrillUtc { get; set; }
    public VerificationResult LastDrillResult { get; set; }
    public int DrillsTested { get; set; }
    public int DrillsTotal { get; set; }
    public string Server { get; set; } = "";
}

/// <summary>What a hub window has read from one or more status files.</summary>
public sealed class FleetReportDto
{
    public DateTime ReadUtc { get; set; }
    /// <summary>Where the numbers came from — a folder path, or "per machine".</summary>
    public string Source { get; set; } = "";
    public List<FleetMachineDto> Machines { get; set; } = new();
    /// <summary>When no source could be enumerated at all — the words to show.</summary>
    public string Problem { get; set; } = "";
}

public sealed class FleetMachineDto
{
    /// <summary>
    /// Never null, so a machine whose file could not be read still has a Status object, and Problem
    /// says why.
    /// </summary>
    public FleetStatusDto Status { get; set; } = new();
    public TimeSpan Age { get; set; }
    public bool IsThisMachine { get; set; }
    public bool Stale { get; set; }
    public string Problem { get; set; } = "";
}

// ---- IPC envelopes ---------------------------------------------------------

/// <summary>
/// The single wire envelope. Requests and responses are JSON,
/// correlated by <see cref="Id"/> so nothing assumes strict one-in-one-out.
/// </summary>
public sealed class IpcRequest
{
    /// <summary>
    /// A new id is made for each instance by default. A response copies it into IpcResponse.Id so
    /// the caller can match replies that come back out of order.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Method { get; set; } = "";
    /// <summary>
    /// Nullable because some methods take no payload; with WhenWritingNull the field is left out of
    /// the JSON entirely.
    /// </summary>
    public JsonElement? Payload { get; set; }
}

public sealed class IpcResponse
{
    public string Id { get; set; } = "";
    public bool Ok { get; set; }
    /// <summary>
    /// Only meaningful when Ok is false, and omitted from the JSON when null.
    /// </summary>
    public string? Error { get; set; }
    public JsonElement? Payload { get; set; }
}

public static class IpcJson
{
    /// <summary>
    /// Every side of the pipe has to use these same options. Property names are camelCase on the
    /// wire but read case-insensitively, null members are not written, and enums travel as their
    /// names, not numbers.
    /// </summary>
    public static readonly JsonSerializerOptions Options = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        Converters = { new JsonStringEnumConverter() },
    };

    public static string Serialize<T>(T value) => JsonSerializer.Serialize(value, Options);

    /// <summary>
    /// Returns null when the JSON text is the literal null, and throws JsonException on malformed
    /// input.
    /// </summary>
    public static T? Deserialize<T>(string json) => JsonSerializer.Deserialize<T>(json, Options);

    public static JsonElement ToElement<T>(T value) =>
        JsonSerializer.SerializeToElement(value, Options);

    /// <summary>
    /// A missing payload gives default(T), which is null for classes and zero for value types, and
    /// does not throw.
    /// </summary>
    public static T? FromElement<T>(JsonElement? element) =>
        element is null ? default
                        : JsonSerializer.Deserialize<T>(element.Value, Options);
}

/// <summary>Payload shapes used by more than one method.</summary>
public sealed class IdRequest
{
    public string Id { get; set; } = "";
}

public sealed class RunNowRequest
{
    public string JobId { get; set; } = "";
    public BackupKind Kind { get; set; }
    /// <summary>
    /// "Choose the databases to back up" for this run only. Empty means
    /// every database the job covers.
    /// </summary>
    public List<string> Databases { get; set; } = new();
}

public sealed class HistoryQuery
{
    public string? JobId { get; set; }
    /// <summary>
    /// Defaults to 500 when the caller does not set it.
    /// </summary>
    public int Limit { get; set; } = 500;
}

public sealed class ChainQuery
{
    public string JobId { get; set; } = "";
    public string DatabaseName { get; set; } = "";
    public DateTime TargetUtc { get; set; }
}

/// <summary>Everything to draw for one source's life on the timeline.</summary>
public sealed class TimelineQuery
{
    public string JobId { get; set; } = "";
    public string DatabaseName { get; set; } = "";
}

/// <summary>Every safe point to restore, in time, with its proof level.</summary>
public sealed class RestorePointsQuery
{
    public string JobId { get; set; } = "";
    public string DatabaseName { get; set; } = "";
}

/// <summary>Read every other machine's status from this shared folder.</summary>
public sealed class FleetQuery
{
    public string DestinationId { get; set; } = "";
}

/// <summary>
/// One selectable source for fleet reading: the destination itself. The
/// reader then lists the folder for status files, so a single machine, a
/// NAS of many, or an empty folder all read the same way.
/// </summary>
public sealed class FleetSourceDto
{
    public string DestinationId { get; set; } = "";
    public string Label { get; set; } = "";
    public string Target { get; set; } = "";
    public string JobName { get; set; } = "";
    public bool CanEnumerate { get; set; }
    /// <summary>Why a destination can or cannot be enumerated — shown to the user.</summary>
    public string Why { get; set; } = "";
}

/// <summary>Block until something new happened, or the timeout passes.</summary>
public sealed class WaitForChangeRequest
{
    public long SinceRevision { get; set; }
    /// <summary>
    /// Default wait of 20 seconds. The caller passes back the Revision it last saw, so no change is
    /// lost between two waits.
    /// </summary>
    public int TimeoutMs { get; set; } = 20_000;
}

public sealed class ChangeNotification
{
    /// <summary>
    /// Each flag says which area changed since SinceRevision, so a client can reload only what
    /// changed.
    /// </summary>
    public long Revision { get; set; }
    public bool JobsChanged { get; set; }
    public bool RunsChanged { get; set; }
    public bool HistoryChanged { get; set; }
    public bool SettingsChanged { get; set; }
}

/// <summary>
/// The archive password a GUI needs to open backups a drill or a restore will
/// read.
/// </summary>
public sealed class ArchiveKeyDto
{
    public bool EncryptionEnabled { get; set; }
    /// <summary>
    /// Carries the secret in clear text over the pipe; it is empty when EncryptionEnabled is false.
    /// </summary>
    public string Password { get; set; } = "";
    public string MachineName { get; set; } = "";
}

/// <summary>
/// A test message, with optional unsaved values so the operator can try the
/// settings they are editing rather than only what is already saved.
/// </summary>
public sealed class TestEmailRequest
{
    public string Recipients { get; set; } = "";
    /// <summary>
    /// Null means the saved settings are used for the test.
    /// </summary>
    public SettingsDto? OverrideSettings { get; set; }
}

/// <summary>
/// A snapshot of the service's licence state, for both UIs to render.
/// </summary>
public sealed class LicenceDto
{
    /// <summary>
    /// Defaults to "Solo" before the service fills in the real state.
    /// </summary>
    public string Edition { get; set; } = "Solo";
    public string? Holder { get; set; }
    public string Fingerprint { get; set; } = "";
    public string? MaskedKey { get; set; }
    public int Seats { get; set; }
    public DateTime? ExpiresUtc { get; set; }
    public DateTime? UpdatesUntilUtc { get; set; }
    public bool InGrace { get; set; }
    public DateTime? GraceEndsUtc { get; set; }
    public string? Message { get; set; }

    // Usage against the edition's limits (v4.12).
    public int MaxJobs { get; set; }
    /// <summary>
    /// Sent next to DatabasesInUse, so a UI can show how much of the limit is used.
    /// </summary>
    public int MaxDatabases { get; set; }
    public int MaxDestinationsPerJob { get; set; }
    public int DatabasesInUse { get; set; }
}

/// <summary>
/// A webhook test to send with operator-supplied values, which may not have
/// been saved yet.
/// </summary>
public sealed class TestWebhookRequest
{
    public WebhookFormat Format { get; set; }
    public string Url { get; set; } = "";
}

public sealed class LicenceActivateRequest
{
    /// <summary>
    /// The licence FILE's contents, when the customer uploaded one. Most
    /// activations have no file — only a key typed in.
    /// </summary>
    public string? Token { get; set; }
    public string Key { get; set; } = "";
}

/// <summary>
/// Outcome of an activation or deactivation. A bad key moves the service
/// from "working" to "not"; that state has to reach the operator rather than
/// failing silently at their next backup.
/// </summary>
public sealed class LicenceActionResult
{
    public bool Ok { get; set; }
    public string Message { get; set; } = "";
    /// <summary>
    /// The licence state after the action, so the UI can refresh without another licence.get call.
    /// </summary>
    public LicenceDto? Licence { get; set; }
}

/// <summary>Where to look for backups a job did not record itself.</summary>
public sealed class FindArchivesRequest
{
    public string JobId { get; set; } = "";
    public string DestinationId { get; set; } = "";
}

/// <summary>One backup file found at a destination it was never recorded at.</summary>
public sealed class FoundArchiveDto
{
    public string RemotePath { get; set; } = "";
    public string FileDatabase { get; set; } = "";
    /// <summary>True when the file belongs to the database the job backs up.</summary>
    public bool MatchesJob { get; set; }
    public BackupKind Kind { get; set; }
    public DateTime TakenUtc { get; set; }
    public long SizeBytes { get; set; }
    /// <summary>
    /// Files already catalogued are still listed, so ImportArchivesResult can count them apart from
    /// new imports.
    /// </summary>
    public bool AlreadyCatalogued { get; set; }
    /// <summary>
    /// Kept apart from FileDatabase, which holds the database named by the file itself.
    /// </summary>
    public string DatabaseName { get; set; } = "";
}

public sealed class FindArchivesResult
{
    public List<FoundArchiveDto> Archives { get; set; } = new();
    /// <summary>
    /// Files found that cannot be backups or do not belong to the job,
    /// counted so an operator knows something else is sat in the folder.
    /// </summary>
    public int Unrecognised { get; set; }
}

/// <summary>
/// Bring chosen archives into the catalogue. They stay at their destination.
/// </summary>
public sealed class ImportArchivesRequest
{
    public string JobId { get; set; } = "";
    public string DestinationId { get; set; } = "";
    public List<string> RemotePaths { get; set; } = new();
    /// <summary>
    /// The archive password as it was when these were made, to check whether
    /// a restore can work. Optional; leave empty to only record them.
    /// </summary>
    public string? ArchivePassword { get; set; }
}

public sealed class ImportArchivesResult
{
    public int Imported { get; set; }
    public int AlreadyCatalogued { get; set; }
    /// <summary>
    /// null when there was nothing encrypted to check against, or no password
    /// was supplied. True confirms a restore can open them.
    /// </summary>
    public bool? PasswordWorks { get; set; }
    public string PasswordMessage { get; set; } = "";
}

/// <summary>
/// An operator's decision that the backups under these holds are to be
/// retired.
/// </summary>
public sealed class ReleaseHoldsRequest
{
    public string JobId { get; set; } = "";
    /// <summary>Within a multi-database job, which chain to release; empty = all of it.</summary>
    public string DatabaseName { get; set; } = "";
}
