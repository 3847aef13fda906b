using MiriTo.Contracts;
using System.Text;

namespace MiriTo.Core.Analytics;

/// <summary>
/// The small document a machine writes into the destination it backs up to, and the code that reads
/// those documents back to see a whole estate.
/// </summary>
/// <remarks>
/// <para>
/// The point is what this lets an operator answer without opening a console on every machine: of the
/// machines that back things up, which ones are quietly not, which databases are at risk, and which
/// ones have <em>never</em> been proven restorable.
/// </para>
/// <para>
/// Only names reach the file, never a password or a connection string. And the reader takes what it
/// is handed: the folder is a shared destination, something a receiving machine could have planted a
/// reassuring document into, so an unreadable, very old or structurally wrong document is reported
/// as exactly that, rather than as a clean bill of health.
/// </para>
/// </remarks>
public static class FleetStatus
{
    /// <summary>The folder inside a destination that holds these documents, one per machine.</summary>
    public const string Folder = "_mirito/fleet";

    /// <summary>Past this, a machine that has stopped reporting is stated as stale rather than absent.</summary>
    public const int StaleAfterHours = 48;

    /// <summary>The path of a machine's document, given the folder by the caller.</summary>
    public static string PathFor(string machineName) => Folder + "/" + Sanitise(machineName) + ".json";

    /// <summary>Builds this machine's document from what its own scheduler already knows.</summary>
    public static FleetStatusDto Build(
        string machineName,
        string productVersion,
        IReadOnlyList<JobDto> jobs,
        IReadOnlyList<RunDto> runs,
        IReadOnlyList<ArtifactDto> artifacts,
        IReadOnlyList<DrillCoverageDto> drills,
        IReadOnlyDictionary<string, DateTime?> nextRunByJob,
        bool includeDatabaseNames,
        DateTime nowUtc)
    {
        // Null lists are treated as empty. The next-run map is null-checked where it is used.
        jobs ??= Array.Empty<JobDto>();
        runs ??= Array.Empty<RunDto>();
        artifacts ??= Array.Empty<ArtifactDto>();
        drills ??= Array.Empty<DrillCoverageDto>();

        var document = new FleetStatusDto
        {
            MachineName    = machineName,
            ProductVersion = productVersion,
            WrittenUtc     = nowUtc,
            DatabaseCount  = jobs.Sum(j => j.Databases.Count),
        };

        // Postures are computed once for all jobs and filtered per job below.
        var postures = RecoveryPostureCalculator.Build(jobs, artifacts, drills, nowUtc);

        foreach (var job in jobs)
        {
            var jobRuns = runs.Where(r => r.JobId == job.Id && r.IsBackupRun)
                              .OrderByDescending(r => r.StartedUtc).ToList();
            // A run still in progress is skipped so it cannot hide the last finished result. With
            // no finished run, LastResult is the enum default and LastRunUtc is null.
            var lastResult = jobRuns.Find(r => r.Status != RunStatus.Running);

            var jobPostures = postures.Where(p => p.JobId == job.Id).ToList();
            var coverage = RecoveryPostureCalculator.Coverage(job, drills, nowUtc, windowDays: 90);

            // DatabaseCount is always filled in. Names are sent only when includeDatabaseNames is
            // set, and otherwise the list is empty rather than null.
            document.Jobs.Add(new FleetJobDto
            {
                JobId          = job.Id,
                JobName        = job.Name,
                Engine         = job.EngineLabel,   // never the Engine int
                Server         = job.Connection.Server,
                Enabled        = job.Enabled,
                LastResult     = lastResult?.Status ?? default,
                LastRunUtc     = lastResult?.StartedUtc,
                NextRunUtc     = nextRunByJob is not null && nextRunByJob.TryGetValue(job.Id, out var n) ? n : null,
                RecentFailures = jobRuns.Count(r => r.Status == RunStatus.Failed && r.StartedUtc >= nowUtc.AddDays(-7)),
                DatabaseCount  = job.Databases.Count,
                Databases      = includeDatabaseNames ? new List<string>(job.Databases) : new List<string>(),
                WorstExposure  = jobPostures.Count == 0 ? null : jobPostures.Max(r => r.Exposure),
                SlowestRestore = jobPostures.Count == 0 ? null : jobPostures.Max(r => r.MeasuredRestore),
                LastDrillUtc   = drills.Where(d => d.JobId == job.Id).OrderByDescending(d => d.WhenUtc)
                                       .Select(d => (DateTime?)d.WhenUtc).FirstOrDefault(),
                LastDrillResult = drills.Where(d => d.JobId == job.Id).OrderByDescending(d => d.WhenUtc)
                                        .Select(d => d.Result).FirstOrDefault(),
                DrillsTested   = coverage.Tested,
                DrillsTotal    = coverage.Total,
            });
        }

        // This must come after every field is set. Any later change to the document stops it
        // matching its checksum.
        document.ContentHash = HashOf(document);
        return document;
    }

    /// <summary>
    /// The checksum over a document with its check field set aside, so a reader can state that what
    /// it decoded is what was written — distinct from the next test, which is whether it is true.
    /// </summary>
    public static string HashOf(FleetStatusDto document)
    {
        // The check field is blanked so the hash never covers itself. The finally restores it even
        // if serialising throws. Writer and reader must serialise identically for the hashes to
        // agree.
        var was = document.ContentHash;
        document.ContentHash = "";
        try
        {
            return Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(
                Encoding.UTF8.GetBytes(IpcJson.Serialize(document)))).ToLowerInvariant();
        }
        finally { document.ContentHash = was; }
    }

    /// <summary>
    /// Turns whatever <c>_mirito/fleet</c> contains into one report, with the machines
    /// demanding attention first and everything that could not be read reported as such.
    /// </summary>
    /// <param name="documents">File name → content. Names only ever come from the folder listing.</param>
    public static FleetReportDto Assemble(
        string source,
        IReadOnlyList<(string FileName, string Content)> documents,
        string? thisMachine,
        DateTime nowUtc)
    {
        var report = new FleetReportDto { Source = source, ReadUtc = nowUtc };

        // A null set of documents produces an empty report.
        foreach (var (fileName, content) in documents ?? Array.Empty<(string, string)>())
        {
            FleetStatusDto? document = null;
            string problem = "";

            try
            {
                // A parse failure lands in the catch below. The file is still listed, with the
                // reason, instead of being dropped.
                document = IpcJson.Deserialize<FleetStatusDto>(content);
                if (document is null)
                    problem = "The file is empty or is not a MiriTo status document.";
                else if (document.Version > 1)
                    problem = $"Written by a newer version of MiriTo (document version {document.Version}). " +
                              "Update this console to read it fully.";
                else if (!string.Equals(document.ContentHash, HashOf(document), StringComparison.OrdinalIgnoreCase))
                    problem = "The file does not match its own checksum — it was truncated in transit, or something has edited it.";
            }
            catch (Exception ex)
            {
                problem = "The file could not be read: " + ex.Message;
            }

            // Even an unreadable file yields an entry named after the file, so the machine does
            // not silently disappear from the report.
            if (document is null)
                document = new FleetStatusDto { MachineName = NameFromFile(fileName) };
            if (string.IsNullOrWhiteSpace(document.MachineName))
                document.MachineName = NameFromFile(fileName);

            // A document with no write time counts as infinitely old and therefore stale.
            var age = document.WrittenUtc == default
                ? TimeSpan.MaxValue
                : nowUtc - document.WrittenUtc;
            if (age < TimeSpan.Zero) age = TimeSpan.Zero;      // a machine with a clock that is ahead isn't stale

            report.Machines.Add(new FleetMachineDto
            {
                Status        = document,
                IsThisMachine = string.Equals(document.MachineName, thisMachine, StringComparison.OrdinalIgnoreCase),
                Age           = age,
                Stale         = age > TimeSpan.FromHours(StaleAfterHours),
                Problem       = problem,
            });
        }

        // False sorts before true, so descending on each flag puts problem files first, then
        // stale, then unhealthy, then the rest by name.
        report.Machines = report.Machines
            .OrderByDescending(m => m.Problem.Length > 0)
            .ThenByDescending(m => m.Stale)
            .ThenByDescending(Unhealthy)
            .ThenBy(m => m.Status.MachineName, StringComparer.OrdinalIgnoreCase)
            .ToList();

        return report;
    }

    /// <summary>
    /// A machine is unhealthy if any job's last result failed or it had any failure in the seven
    /// days counted by Build.
    /// </summary>
    private static bool Unhealthy(FleetMachineDto machine) =>
        machine.Status.Jobs.Exists(j => j.LastResult == RunStatus.Failed || j.RecentFailures > 0);

    private static string NameFromFile(string fileName)
    {
        // Either separator is accepted, and only the last segment is kept. "fleet\host-1.json"
        // gives "host-1".
        var name = (fileName ?? "").Replace('\\', '/').Split('/').Last();
        return name.EndsWith(".json", StringComparison.OrdinalIgnoreCase) ? name[..^5] : name;
    }

    /// <summary>
    /// A machine name reduced to something that is a single file name everywhere it might be carried:
    /// a Windows server names things with spaces and "$", and a shared destination is read on machines
    /// that will refuse either. Letters, digits, and internal hyphen/dot/underscore only.
    /// </summary>
    public static string Sanitise(string? machineName)
    {
        var builder = new StringBuilder(machineName?.Length ?? 0);
        foreach (var c in machineName ?? "")
            builder.Append(char.IsLetterOrDigit(c) || c is '-' or '.' or '_' ? c : '-');

        // "SQL$ 01" becomes "SQL--01". Only dots and hyphens are trimmed from the ends. Names that
        // differ only in replaced characters, such as "a b" and "a$b", map to the same file. A
        // name left empty falls back to "unnamed-machine".
        return builder.ToString().Trim('.', '-') is { Length: > 0 } kept ? kept : "unnamed-machine";
    }
}
