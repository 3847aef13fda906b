using MiriTo.Contracts;

namespace MiriTo.Core.Analytics;

/// <summary>
/// What a backup was found to <em>hold</em>, as opposed to how long it took or whether it moved.
/// </summary>
public sealed record DatabaseShape(string Database, DateTime TakenUtc, long RawBytes,
    long ArchiveBytes, IReadOnlyList<TableShape> Tables)
{
    public long TotalRows => Tables.Sum(t => t.Rows);
    /// <summary>
    /// Archive size over raw size, so lower means better compression. 1,000 raw bytes packed to 300
    /// gives 0.30. With no raw bytes it reads as 1, the same as not compressing at all.
    /// </summary>
    public double Compressibility => RawBytes > 0 ? (double)ArchiveBytes / RawBytes : 1;
    /// <summary>
    /// The minimum timestamp marks this as "no earlier backup", and Compare returns nothing for it.
    /// </summary>
    public static readonly DatabaseShape None = new("", DateTime.MinValue, 0, 0, Array.Empty<TableShape>());
}

/// <summary>A single observed change between one backup and the next.</summary>
public sealed record ShapeChange(ChangeLevel Level, string Headline, string Detail);

/// <summary>
/// Compares each table in a backup against the same table in the one before it.
/// </summary>
/// <remarks>
/// <para>
/// What it notices is row counts, not checksums. Two genuinely different backups of a busy database
/// are different by construction; asking "did the contents change" every night would produce an
/// answer that was true and never interesting. Asking "did the shape change", a table gone, a table
/// emptied, the whole archive no longer compressing, produces something that can be acted on.
/// </para>
/// </remarks>
public static class ShapeComparer
{
    // A table losing more than this fraction of its rows between two ordinary backups is reported.
    // It is not a statement that anything is wrong (a customer may have been deleted).
    private const double RowLossFraction = 0.30;
    /// <summary>
    /// This looser threshold is used only for estimated counts that are still above zero. An
    /// estimated count of zero uses the ordinary threshold.
    /// </summary>
    private const double ApproximateRowLossFraction = 0.75;
    /// <summary>
    /// Tables that held fewer rows than this last time are never judged, whether they vanished or
    /// shrank.
    /// </summary>
    private const long MinimumRowsToJudge = 100;
    private const double SizeLossFraction = 0.40;
    /// <summary>
    /// An archive at 85% or more of its raw size counts as barely compressed.
    /// </summary>
    private const double CompressibilityAlarm = 0.85;

    public static IReadOnlyList<ShapeChange> Compare(DatabaseShape? previous, DatabaseShape current)
    {
        var changes = new List<ShapeChange>();
        if (previous is null || previous.TakenUtc == DateTime.MinValue) return changes; // nothing to compare with — not a change, just a first sample
        if (current is null) return changes;

        // Table names are matched ignoring case. If two earlier tables differ only by case,
        // they share one entry holding the smaller of their row counts.
        var before = previous.Tables.GroupBy(t => t.Name, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.Min(t => t.Rows), StringComparer.OrdinalIgnoreCase);
        var now = current.Tables.Select(t => t.Name).ToHashSet(StringComparer.OrdinalIgnoreCase);

        // A table present last time and absent now is reported rather than merely counted, because
        // "one row fewer" and "this table no longer exists" mean nothing like the same thing.
        foreach (var (name, rows) in before.Where(t => !now.Contains(t.Key)))
        {
            if (rows < MinimumRowsToJudge) continue;
            changes.Add(new ShapeChange(ChangeLevel.Critical,
                Headline: $"The table {name} is gone",
                Detail: $"It held {rows:N0} rows in the previous backup and is not in this one. " +
                        "If that was deliberate, nothing needs doing; if not, the previous backup is the one to restore."));
        }

        foreach (var table in current.Tables)
        {
            // Tables that are new this time, or were small last time, are skipped. Growth is never
            // reported.
            if (!before.TryGetValue(table.Name, out var was) || was < MinimumRowsToJudge) continue;

            if (table.Rows < was)
            {
                // 1,000 rows falling to 600 is a 0.40 loss. That passes the exact threshold of
                // 0.30 but not the estimate threshold of 0.75.
                var lost = (double)(was - table.Rows) / was;
                // An approximate count that has fallen is weaker evidence than an exact one, so the
                // threshold is raised for an estimate rather than the estimate being believed.
                var threshold = table.Approximate && table.Rows > 0 ? ApproximateRowLossFraction : RowLossFraction;
                if (lost < threshold) continue; // a day's deletes; not a story

                changes.Add(new ShapeChange(
                    table.Rows == 0 ? ChangeLevel.Critical : ChangeLevel.Warning,
                    Headline: table.Rows == 0
                        ? $"The table {table.Name} is now empty"
                        : $"The table {table.Name} lost {lost:P0} of its rows",
                    Detail: $"{was:N0} rows in the previous backup, {table.Rows:N0} in this one. " +
                            "This backup is faithful to what the database now contains — which is the " +
                            "problem if the change was not intended."));
            }
        }

        // Only shrinkage is checked, and only against a nonzero earlier size, so there is no
        // division by zero. 10,000 bytes falling to 5,000 is a 50% loss and is reported.
        if (previous.RawBytes > 0 && current.RawBytes < previous.RawBytes)
        {
            var lost = (double)(previous.RawBytes - current.RawBytes) / previous.RawBytes;
            if (lost >= SizeLossFraction)
                changes.Add(new ShapeChange(ChangeLevel.Warning,
                    Headline: $"The backup is {lost:P0} smaller than the last one",
                    Detail: $"{previous.RawBytes:N0} bytes previously, {current.RawBytes:N0} now."));
        }

        // This fires only on the transition from compressing to not compressing, so a database
        // that never compressed is not reported every night. 0.30 before and 0.90 now trips it.
        if (previous.RawBytes > 0 && current.RawBytes > 0 &&
            previous.Compressibility < CompressibilityAlarm && current.Compressibility >= CompressibilityAlarm)
        {
            changes.Add(new ShapeChange(ChangeLevel.Critical,
                Headline: "This backup barely compressed, and the last one did",
                Detail: $"It squashed to {previous.Compressibility:P0} of its size before and {current.Compressibility:P0} now. " +
                        "Data that has been encrypted stops compressing, so this is worth looking at before the older copies age out."));
        }

        return changes;
    }

    /// <summary>Whether these changes say the previous backup shouldn't be aged out behind it.</summary>
    public static bool ShouldPinPreviousBackup(IReadOnlyList<ShapeChange> changes) =>
        changes.Any(c => c.Level == ChangeLevel.Critical);
}
