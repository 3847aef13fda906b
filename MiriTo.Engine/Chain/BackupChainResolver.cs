using System.Globalization;
using MiriTo.Contracts;

namespace MiriTo.Engine.Chain;

/// <summary>
/// Works out which backups rebuild a database to a chosen moment: the newest full at or before
/// it, the newest differential after that full, and every log after that base up to the
/// moment, in the order they must be restored.
///
/// The catalogue holds one row per destination copy, so copies of one backup (same run, same
/// SHA-256) count as one step. Where the engine recorded log positions they must join up;
/// otherwise the order is by time alone.
/// </summary>
public static class BackupChainResolver
{
    /// <summary>The chain that rebuilds <paramref name="databaseName"/> as it was at <paramref name="targetUtc"/>.</summary>
    public static RestoreChainDto Build(IReadOnlyList<ArtifactDto> catalogue, string databaseName, DateTime targetUtc)
    {
        var chain = new RestoreChainDto { DatabaseName = databaseName, TargetUtc = targetUtc };
        var backups = Backups(catalogue, databaseName, null);

        var full = backups.LastOrDefault(a => a.Kind == BackupKind.Full && PointOf(a) <= targetUtc);
        if (full is null)
        {
            var firstFull = backups.FirstOrDefault(a => a.Kind == BackupKind.Full);
            chain.Problem = firstFull is null
                ? $"There is no full backup of {databaseName} in the catalogue, so there is nothing to restore from."
                : $"The earliest full backup of {databaseName} is from {PointOf(firstFull).ToLocalTime():g}, so nothing reaches {targetUtc.ToLocalTime():g}.";
            return chain;
        }

        chain.Steps.Add(full);
        var restoreBase = full;
        var differential = backups.LastOrDefault(a => a.Kind == BackupKind.Differential
                                                      && PointOf(a) > PointOf(full) && PointOf(a) <= targetUtc
                                                      && BuildsOn(a, full));
        if (differential is not null)
        {
            chain.Steps.Add(differential);
            restoreBase = differential;
        }

        // Every log after the base up to the moment, and the first one past it: a log covers the
        // time up to its own end, so the moment inside it is reached by stopping part way.
        var problem = "";
        foreach (var log in backups.Where(a => a.Kind == BackupKind.TransactionLog && PointOf(a) > PointOf(restoreBase)))
        {
            var previous = chain.Steps[^1];
            if (previous.Kind == BackupKind.TransactionLog && !Follows(log, previous))
            {
                problem = $"A log backup of {databaseName} between {PointOf(previous).ToLocalTime():g} and {PointOf(log).ToLocalTime():g} is missing, " +
                          $"so the chain stops at {PointOf(previous).ToLocalTime():g}.";
                break;
            }
            chain.Steps.Add(log);
            if (PointOf(log) >= targetUtc)
                break;
        }

        chain.EarliestPoint = PointOf(full);
        chain.LatestPoint = PointOf(chain.Steps[^1]);
        chain.IsComplete = problem.Length == 0;
        chain.Problem = problem;
        return chain;
    }

    /// <summary>The chain that ends in one chosen backup: that backup and whatever it builds on.</summary>
    public static RestoreChainDto BuildFromArtifact(IReadOnlyList<ArtifactDto> catalogue, ArtifactDto tail)
    {
        var point = PointOf(tail);
        var chain = new RestoreChainDto { DatabaseName = tail.DatabaseName, TargetUtc = point };
        // The other steps are taken from the destination the chosen copy is on, where it has them.
        var backups = Backups(catalogue, tail.DatabaseName, tail.DestinationId);

        switch (tail.Kind)
        {
            case BackupKind.Full:
                chain.Steps.Add(tail);
                break;

            case BackupKind.Differential:
                var full = backups.LastOrDefault(a => a.Kind == BackupKind.Full && PointOf(a) < point && BuildsOn(tail, a));
                if (full is null)
                {
                    chain.Problem = "The full backup this differential builds on is no longer catalogued, so it cannot be restored.";
                    return chain;
                }
                chain.Steps.Add(full);
                chain.Steps.Add(tail);
                break;

            default:
                var built = Build(catalogue, tail.DatabaseName, point);
                // The chain to the log's own end, with the chosen copy as its last step.
                var steps = built.Steps.TakeWhile(s => PointOf(s) < point && !SameBackup(s, tail)).ToList();
                if (!built.IsComplete || steps.Count == 0)
                {
                    chain.Problem = built.Problem.Length > 0 ? built.Problem
                        : "The full backup this log backup builds on is no longer catalogued, so it cannot be restored.";
                    chain.Steps = steps;
                    return chain;
                }
                chain.Steps = steps;
                chain.Steps.Add(tail);
                break;
        }

        chain.EarliestPoint = PointOf(chain.Steps[0]);
        chain.LatestPoint = point;
        chain.IsComplete = true;
        return chain;
    }

    /// <summary>Every backup of a database, one per backup however many destinations hold it, newest first.</summary>
    public static List<ArtifactDto> Timeline(IReadOnlyList<ArtifactDto> catalogue, string databaseName)
    {
        var backups = Backups(catalogue, databaseName, null);
        backups.Reverse();
        return backups;
    }

    /// <summary>The moment a backup rebuilds to: when it finished, or when it was catalogued.</summary>
    public static DateTime PointOf(ArtifactDto artifact) => artifact.BackupFinishUtc ?? artifact.CreatedUtc;

    /// <summary>
    /// One row per backup of the database, oldest first. Of several copies the one on
    /// <paramref name="preferredDestination"/> is taken, else the first catalogued.
    /// </summary>
    static List<ArtifactDto> Backups(IReadOnlyList<ArtifactDto> catalogue, string databaseName, string? preferredDestination) =>
        catalogue
            .Where(a => string.Equals(a.DatabaseName, databaseName, StringComparison.OrdinalIgnoreCase))
            .GroupBy(CopyKey, StringComparer.OrdinalIgnoreCase)
            .Select(g => g.OrderBy(a => a.DestinationId == preferredDestination ? 0 : 1)
                .ThenBy(a => a.CreatedUtc)
                .ThenBy(a => a.Id, StringComparer.Ordinal)
                .First())
            .OrderBy(PointOf)
            .ThenBy(a => a.CreatedUtc)
            .ToList();

    /// <summary>Copies of one backup share the run and the SHA-256; without a hash a row stands alone.</summary>
    static string CopyKey(ArtifactDto a) =>
        string.IsNullOrEmpty(a.Sha256) ? "id|" + a.Id : a.RunId + "|" + a.Kind + "|" + a.Sha256;

    static bool SameBackup(ArtifactDto a, ArtifactDto b) =>
        a.Id == b.Id || string.Equals(CopyKey(a), CopyKey(b), StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Whether a differential was taken against this full. Where the engine recorded both
    /// positions they must agree; otherwise any earlier full will do.
    /// </summary>
    static bool BuildsOn(ArtifactDto differential, ArtifactDto full) =>
        string.IsNullOrEmpty(differential.DifferentialBaseLsn) || string.IsNullOrEmpty(full.CheckpointLsn)
        || LsnEquals(differential.DifferentialBaseLsn, full.CheckpointLsn);

    /// <summary>Whether a log picks up where the previous one ended, where both recorded their positions.</summary>
    static bool Follows(ArtifactDto log, ArtifactDto previous) =>
        string.IsNullOrEmpty(log.FirstLsn) || string.IsNullOrEmpty(previous.LastLsn)
        || LsnEquals(log.FirstLsn, previous.LastLsn)
        || (TryNumber(log.FirstLsn, out var first) && TryNumber(previous.LastLsn, out var last) && first <= last);

    static bool LsnEquals(string a, string b) =>
        TryNumber(a, out var x) && TryNumber(b, out var y) ? x == y : string.Equals(a.Trim(), b.Trim(), StringComparison.OrdinalIgnoreCase);

    static bool TryNumber(string text, out decimal value) =>
        decimal.TryParse(text.Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out value);
}
