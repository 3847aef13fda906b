using MiriTo.Contracts;
using MiriTo.Core.Security;

namespace MiriTo.Service.Ipc;

/// <summary>
/// What may be done to a job on a console's behalf when it is saved: who owns each destination,
/// which run-state the service keeps for itself, which tool and key paths are trusted, and what
/// is written to the audit log.
/// </summary>
public static class JobSaveRules
{
    /// <summary>
    /// Refuses a save that lists one destination twice, or claims a destination that already
    /// belongs to another job. Returns "" when there is no such problem.
    /// </summary>
    public static string OwnershipProblem(JobDto incoming, IReadOnlyList<JobDto> existing)
    {
        HashSet<string> others = new(StringComparer.Ordinal);
        foreach (DestinationDto destination in incoming.Destinations)
        {
            // Several new destinations may all have empty ids, so they are skipped rather than
            // counted as duplicates.
            if (string.IsNullOrEmpty(destination.Id)) continue;   // about to get its own id

            // Ids are compared ordinally, so ids differing only in case count as distinct.
            if (!others.Add(destination.Id))
                return $"{destination.DisplayName} {destination.Target} appears twice in " +
                    $"\"{incoming.Name}\". Remove one copy and save again.";

            // Skipping the incoming job's own id lets a job be resaved with destinations it
            // already owns.
            JobDto? owner = existing.FirstOrDefault(j => j.Id != incoming.Id &&
                j.Destinations.Any(d => d.Id == destination.Id));
            if (owner != null)
                return $"{destination.DisplayName} {destination.Target} belongs to the job " +
                    $"\"{owner.Name}\". Add it to this job as a new destination instead.";
        }

        return "";
    }

    /// <summary>
    /// Carries the run-state a console never edits over from the saved job: the last run, the
    /// next run and the drill's result. A console's form does not hold them, so whatever it sent
    /// is overruled.
    /// </summary>
    public static void KeepServerState(JobDto incoming, JobDto? previous)
    {
        // A fresh JobDto supplies the defaults used when there is no saved job, so a new job
        // starts from the same state a blank one would.
        JobDto blank = new();

        incoming.LastRunUtc = previous?.LastRunUtc;
        incoming.LastStatus = previous?.LastStatus ?? blank.LastStatus;

        incoming.NextRunUtc = previous?.NextRunUtc;
        incoming.NextRunKind = previous?.NextRunKind ?? blank.NextRunKind;

        // Drill may arrive null from a console; it is created so the saved job always holds one.
        incoming.Drill ??= new DrillDto();
        incoming.Drill.LastRunUtc = previous?.Drill?.LastRunUtc;
        incoming.Drill.LastResult = previous?.Drill?.LastResult ?? blank.Drill.LastResult;
        // With no previous drill the message is "", not the value the console sent.
        incoming.Drill.LastMessage = previous?.Drill?.LastMessage ?? "";
    }

    /// <summary>
    /// Checks the tools folder and the SSH key file a job points at with the trusted-path tests
    /// (TrustedPath). A path is checked when it changed or when it exists. Returns the problem,
    /// or "" when there is none.
    /// </summary>
    public static string PathProblem(JobDto incoming, JobDto? previous)
    {
        string bin = incoming.Connection.BinPath?.Trim() ?? "";
        // An unchanged path is still checked if it exists, so a folder whose trust was lost since
        // the last save is caught; an unchanged path that no longer exists is let through.
        if (bin.Length > 0
            && (!string.Equals(bin, previous?.Connection.BinPath?.Trim() ?? "", StringComparison.OrdinalIgnoreCase)
                || Directory.Exists(bin)))
        {
            string problem = TrustedPath.FolderProblem(bin, "The tools folder");
            if (problem.Length > 0) return problem;
        }

        string keyFile = incoming.Connection.SshKeyFile?.Trim() ?? "";
        // The key file matters only when the SSH tunnel is on, so a stale key path on a
        // tunnel-less job is never checked.
        if (incoming.Connection.UseSshTunnel && keyFile.Length > 0
            && (!string.Equals(keyFile, previous?.Connection.SshKeyFile?.Trim() ?? "", StringComparison.OrdinalIgnoreCase)
                || File.Exists(keyFile)))
        {
            string problem = TrustedPath.FileProblem(keyFile, "The SSH key file");
            if (problem.Length > 0) return problem;
        }

        return "";
    }

    /// <summary>
    /// What a save does to a job's standing scripts and tools folder, for the log. Only a
    /// CHANGE is named, so an ordinary resave of the same job says nothing.
    /// </summary>
    public static List<string> AuditLines(JobDto incoming, JobDto? previous, IpcCaller caller)
    {
        List<string> lines = [];

        string subject = $"\"{incoming.Name}\" ({incoming.Id})";
        CommandsDto before = previous?.Commands ?? new CommandsDto();
        var now = incoming.Commands ?? new CommandsDto();
        // Scripts are compared ordinally, so a whitespace-only edit still writes a line.
        if (before.Enabled != now.Enabled || before.Before != now.Before || before.After != now.After)
            lines.Add(
                $"{caller} changed the backup commands of {subject}: {(now.Enabled ? "on" : "off")}, " +
                $"before {Summary(now.Before)}, after {Summary(now.After)}.");

        RestoreCommandsDto beforeRestore = previous?.RestoreCommands ?? new RestoreCommandsDto();
        var nowRestore = incoming.RestoreCommands ?? new RestoreCommandsDto();
        if (beforeRestore.Enabled != nowRestore.Enabled || beforeRestore.Before != nowRestore.Before ||
            beforeRestore.AfterSql != nowRestore.AfterSql || beforeRestore.After != nowRestore.After)
            lines.Add(
                $"{caller} changed the restore commands of {subject}: " +
                $"{(nowRestore.Enabled ? "on" : "off")}, before {Summary(nowRestore.Before)}, " +
                $"SQL {Summary(nowRestore.AfterSql)}, after {Summary(nowRestore.After)}.");

        // The comparison ignores case, matching PathProblem, so retyping the same folder in
        // another case is not logged.
        string was = previous?.Connection.BinPath?.Trim() ?? "";
        string isNow = incoming.Connection.BinPath?.Trim() ?? "";
        if (!string.Equals(was, isNow, StringComparison.OrdinalIgnoreCase))
            lines.Add(
                $"{caller} changed the tools folder of {subject} from " +
                $"{(was.Length == 0 ? "(automatic)" : was)} to {(isNow.Length == 0 ? "(automatic)" : isNow)}.");

        return lines;
    }

    /// <summary>
    /// The shape of a script and not its content: its first line, how many lines it has and how
    /// long it is.
    /// </summary>
    static string Summary(string? script)
    {
        string text = script ?? "";
        // Whitespace-only scripts read as "(empty)", so their content never reaches the log.
        if (text.Trim().Length == 0) return "(empty)";

        string first = text.Replace("\r", "").Split('\n').FirstOrDefault(l => l.Trim().Length > 0)?.Trim() ?? "";
        if (first.Length > 80) first = first[..80] + "…";
        // Lines are counted including blank ones: "a\n\nb" reports 3 lines while the first line
        // shown is "a".
        int lines = text.Replace("\r", "").Split('\n').Length;
        return $"\"{first}\" ({lines} line{(lines == 1 ? "" : "s")}, {text.Length} characters)";
    }
}
