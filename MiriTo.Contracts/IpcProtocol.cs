namespace MiriTo.Contracts;

/// <summary>Which methods the named pipe understands.</summary>
public static class IpcMethod
{
    /// <summary>
    /// The client and the service have to agree on these strings exactly; changing one breaks every
    /// client that was built against the old string.
    /// </summary>
    public const string GetStatus = "status.get";

    public const string ListJobs = "jobs.list";
    public const string GetJob = "jobs.get";
    public const string SaveJob = "jobs.save";
    public const string DeleteJob = "jobs.delete";
    public const string TestConnection = "conn.test";
    public const string TestDestination = "dest.test";

    public const string RunNow = "run.start";
    public const string StopRun = "run.stop";
    public const string GetRun = "run.get";
    public const string ListActiveRuns = "run.active";

    public const string GetHistory = "history.list";
    public const string ListArtifacts = "artifacts.list";
    public const string FindArchives = "artifacts.find";
    public const string ImportArchives = "artifacts.import";

    /// <summary>
    /// Release the backups a job is holding beyond its own retention.
    /// Restrict it to one database with
    /// <see cref="ReleaseHoldsRequest.DatabaseName"/>.
    /// </summary>
    public const string ReleaseHolds = "artifacts.release";

    public const string BuildChain = "artifacts.chain";

    public const string GetTimeline = "artifacts.timeline";

    /// <summary>
    /// The name is artifacts.trust even though the constant is GetRestorePoints; the wire string is
    /// what counts, not the C# name.
    /// </summary>
    public const string GetRestorePoints = "artifacts.trust";

    public const string Restore = "restore.start";
    public const string GetRestore = "restore.get";
    public const string ListTables = "restore.tables";
    public const string RestoreTable = "restore.table";
    public const string RestoreFiles = "restore.files";
    public const string ListFiles = "files.list";
    public const string EstimateFiles = "files.estimate";

    public const string RunDrill = "drill.start";

    public const string GetRecovery = "recovery.get";
    public const string GetReadiness = "readiness.get";
    public const string CheckReadiness = "readiness.check";
    public const string GetFleet = "fleet.get";
    public const string ListFleetSources = "fleet.sources";

    public const string GetSettings = "settings.get";
    public const string SaveSettings = "settings.save";
    public const string SendTestEmail = "settings.testmail";
    public const string SendTestWebhook = "settings.testwebhook";
    /// <summary>The archive password, for a console that needs to open backups.</summary>
    public const string RevealArchivePassword = "settings.archivekey";

    public const string GetLicence = "licence.get";
    public const string ActivateLicence = "licence.activate";

    /// <summary>Set a holder's own file as the licence, with no key typed in.</summary>
    public const string ApplyLicenceToken = "licence.apply";
    public const string DeactivateLicence = "licence.deactivate";

    /// <summary>
    /// A long poll; its payload is WaitForChangeRequest and its reply is ChangeNotification.
    /// </summary>
    public const string WaitForChange = "events.wait";
}

public static class IpcChannel
{
    /// <summary>
    /// The version suffix is part of the pipe name, so clients and services that use different
    /// suffixes cannot connect to each other.
    /// </summary>
    public const string PipeName = "MiriTo.Agent.v1";
    /// <summary>Operators needed to stop, drill or restore without being admins.</summary>
    public const string OperatorsGroup = "MiriTo Operators";
    /// <summary>
    /// The Windows service name, as distinct from the pipe name above.
    /// </summary>
    public const string ServiceName = "MiriToAgent";
}
