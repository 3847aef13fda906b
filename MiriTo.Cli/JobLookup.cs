using MiriTo.Contracts;

namespace MiriTo.Cli;

/// <summary>
/// Resolves the name the operator typed to a job. An exact id wins outright; after that an exact
/// name, and only then a unique name prefix.
/// </summary>
public static class JobLookup
{
    public static JobDto Resolve(IReadOnlyList<JobDto> jobs, string wanted)
    {
        if (string.IsNullOrWhiteSpace(wanted))
            throw new CliException(1, "Name a job, by name or by id.");

        // An id match ignores case and wins even when another job's name is the same text.
        if (jobs.FirstOrDefault(job => string.Equals(job.Id, wanted, StringComparison.OrdinalIgnoreCase)) is { } byId)
            return byId;

        // Names need not be unique, so two jobs with the same name are ambiguous (exit 1) rather
        // than resolved to the first.
        var exact = jobs.Where(job => string.Equals(job.Name, wanted, StringComparison.OrdinalIgnoreCase)).ToList();
        if (exact.Count == 1)
            return exact[0];
        if (exact.Count > 1)
            throw Ambiguous(wanted, exact);

        // Prefixes are tried only when no name matches exactly. "Nightly" picks the job named
        // "Nightly" over "Nightly SQL", while "Night" matches both and is ambiguous.
        var near = jobs.Where(job => job.Name.StartsWith(wanted, StringComparison.OrdinalIgnoreCase)).ToList();
        if (near.Count == 1)
            return near[0];
        if (near.Count > 1)
            throw Ambiguous(wanted, near);

        // Exit 3 means nothing matched, which is distinct from exit 1 for too many matches.
        throw new CliException(3, jobs.Count == 0
            ? "There are no backup jobs on this machine yet."
            : $"No backup job matches \"{wanted}\". Run \"mirito jobs\" to list them.");
    }

    private static CliException Ambiguous(string wanted, IReadOnlyList<JobDto> matches)
    {
        // One indented line per match, name then id, so the id can be copied into the next
        // command.
        var list = string.Join("\n", matches.Select(m => $"  {m.Name}  ({m.Id})"));
        return new CliException(1,
            $"\"{wanted}\" matches {matches.Count} jobs. Use the id instead:\n{list}");
    }

    /// <summary>
    /// <c>restore-files</c> over a File job, or <c>restore</c> over a Database job, is refused here
    /// in one line naming the right verb rather than submitted and failed.
    /// </summary>
    public static void RequireDatabaseJob(JobDto job)
    {
        if (job.IsFileJob)
            throw new CliException(1,
                $"\"{job.Name}\" backs up files and folders, not databases. Restore it with:\n" +
                $"  mirito restore-files \"{job.Name}\" --to \"D:\\Restored\"\n" +
                "or --original to put the files back where they came from.");
    }

    public static void RequireFileJob(JobDto job)
    {
        // Any job that is not a file job is treated as a database job here.
        if (!job.IsFileJob)
            throw new CliException(1,
                $"\"{job.Name}\" backs up {job.EngineLabel} databases, not files. Restore it with " +
                "\"mirito restore \\\"" + job.Name + "\\\" --database NAME --as NEWNAME\".");
    }

    /// <summary>
    /// Refused before anything is sent at all, naming the missing databases and the ones the job
    /// does cover, so the operator who typed the name sees why.
    /// </summary>
    public static void RequireDatabases(JobDto job, IReadOnlyList<string> databases)
    {
        // Matching ignores case. An empty request never throws, and each missing name is listed.
        var missing = databases
            .Where(database => !job.Databases.Contains(database, StringComparer.OrdinalIgnoreCase))
            .ToList();
        if (missing.Count == 0)
            return;

        var covered = job.Databases.Count == 0
            ? "That job has no databases selected."
            : $"The job covers: {string.Join(", ", job.Databases)}.";
        throw new CliException(3,
            $"\"{job.Name}\" does not cover {string.Join(", ", missing.Select(m => $"\"{m}\""))}. " +
            $"{covered}");
    }
}
