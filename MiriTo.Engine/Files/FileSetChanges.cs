using MiriTo.Core.Analytics;

namespace MiriTo.Engine.Files;

/// <summary>
/// What a differential has to read, and what it can carry forward.
///
/// <para>
/// A differential that consults the manifest but still reads every file has
/// measured nothing - it has only paid for the index. This is the point at
/// which paying for the index starts buying something: a file whose size and
/// recorded timestamp both agree is left where it is, and only the difference
/// reaches the source.
/// </para>
///
/// <para>
/// One thing is taken on trust, and it is worth saying plainly: a file that
/// has been written again but kept its size and its timestamp is not seen
/// here.
/// </para>
/// </summary>
public static class FileSetChanges
{
    public const int MinimumFiles = 50;

    public const double AlarmingShare = 0.4; // most of the set changed at once - ransomware or a bulk delete

    public const int AlarmingRenames = 20; // many files under one name: ransomware renames as it writes

    /// <param name="ToCopy">Files that have to be read and written out.</param>
    /// <param name="FromBase">
    /// Entries the base holds that need no copy at all.
    /// </param>
    public sealed record Plan(List<ScannedFile> ToCopy, List<FileManifest.FileEntry> FromBase);

    /// <summary>
    /// Splits a just-scanned set against the previous one.
    ///
    /// <para>
    /// The judgement is size and timestamp together, and it deliberately does
    /// not consider content. A file whose size changed has certainly been
    /// written; a file whose timestamp moved may have been touched without
    /// changing; treating either as changed is the safe error, and it costs
    /// one read.
    /// </para>
    /// </summary>
    public static Plan ForDifferential(FileScan scan, FileManifest baseManifest)
    {
        // Paths are matched without regard to case, and a repeated path keeps its last entry.
        Dictionary<string, FileManifest.FileEntry> previous = new(StringComparer.OrdinalIgnoreCase);
        foreach (FileManifest.FileEntry entry in baseManifest.Files)
        {
            previous[entry.Entry] = entry;
        }

        List<ScannedFile> copy = [];
        List<FileManifest.FileEntry> carry = [];

        foreach (ScannedFile current in scan.Files)
        {
            // Both timestamps are brought to UTC ticks first, so the same instant recorded as
            // local time on one side and UTC on the other still counts as unchanged.
            if (previous.TryGetValue(current.Entry, out FileManifest.FileEntry? before)
                && before.Size == current.Size
                && before.ModifiedUtc.ToUniversalTime().Ticks == current.ModifiedUtc.ToUniversalTime().Ticks)
            {
                // The recorded hash is carried forward beside the bytes.
                FileManifest.FileEntry kept = new()
                {
                    Entry = current.Entry,
                    Size = before.Size,
                    ModifiedUtc = before.ModifiedUtc,
                    Attributes = (int)current.Attributes,
                    In = "base",
                };
                // The base entry's hash is reused rather than recomputed, because the carried file
                // is never read.
                kept.ShareHashOf(before);

                carry.Add(kept);
            }
            else
            {
                copy.Add(current);
            }
        }

        return new Plan(copy, carry);
    }

    /// <summary>
    /// What one scan has to say about another of the same set.
    /// </summary>
    public static List<ShapeChange> Compare(FileManifest previous, FileManifest current)
    {
        List<ShapeChange> alerts = [];

        // This guard also keeps an empty previous set from reaching the division further down.
        if (previous.Files.Count < MinimumFiles)
        {
            return alerts; // too small to say anything about proportions
        }

        // The previous set's paths are translated into the current one's
        // before anything is compared.
        Func<string, string> translate = FileManifest.Translator(previous, current);
        // This list is index-aligned with previous.Files, and the loop below relies on that.
        List<string> stated = previous.Files.Select(f => translate(f.Entry)).ToList();

        Dictionary<string, FileManifest.FileEntry> now = new(StringComparer.OrdinalIgnoreCase);
        foreach (FileManifest.FileEntry entry in current.Files)
        {
            now[entry.Entry] = entry;
        }

        int rewritten = 0, gone = 0;
        for (int i = 0; i < previous.Files.Count; i++)
        {
            FileManifest.FileEntry from = previous.Files[i];
            if (!now.TryGetValue(stated[i], out FileManifest.FileEntry? to))
            {
                gone++;
                continue;
            }

            // A file that is still present counts as rewritten on either a size or a timestamp
            // difference, which is the same test the differential plan uses.
            if (to.Size != from.Size || to.ModifiedUtc.ToUniversalTime().Ticks != from.ModifiedUtc.ToUniversalTime().Ticks)
            {
                rewritten++;
            }
        }

        // New files that carry a gone file's name with a suffix added are
        // counted per suffix.
        List<string> taken = stated.Where(e => !now.ContainsKey(e)).ToList();
        HashSet<string> goneExact = new(taken, StringComparer.OrdinalIgnoreCase);
        HashSet<string> goneStems = new(taken.Select(StemOf), StringComparer.OrdinalIgnoreCase);
        // This holds the previous set's translated paths, so any current entry not found in it is
        // new since the previous scan.
        HashSet<string> now_ = new(stated, StringComparer.OrdinalIgnoreCase);

        Dictionary<string, int> suffixEvents = new(StringComparer.OrdinalIgnoreCase);
        foreach (FileManifest.FileEntry entry in current.Files)
        {
            if (now_.Contains(entry.Entry))
            {
                continue;
            }

            string suffix = Path.GetExtension(entry.Entry);
            // A new file with no extension cannot be a renamed copy under this test, so it is
            // skipped.
            if (suffix.Length == 0)
            {
                continue;
            }

            string stem = entry.Entry[..^suffix.Length];
            // A suffix is counted when the new name's stem is either a gone path whole ("a.doc"
            // becoming "a.doc.locked") or a gone path with its own extension removed ("a.doc"
            // becoming "a.locked").
            if (goneExact.Contains(stem) || goneStems.Contains(stem))
            {
                suffixEvents[suffix] = suffixEvents.GetValueOrDefault(suffix) + 1;
            }
        }

        // Counted and only alarming in proportion.
        double shareChanged = (double)(rewritten + gone) / previous.Files.Count;
        // For example, 100 previous files with 30 rewritten and 15 gone give 0.45, which reaches
        // the 0.4 share.
        if (shareChanged >= AlarmingShare)
        {
            alerts.Add(new ShapeChange(
                ChangeLevel.Critical,
                $"{shareChanged:P0} of the files changed or disappeared since the previous backup",
                $"{rewritten:N0} of {previous.Files.Count:N0} files were rewritten and {gone:N0} deleted. A change this large "
                + "at once is what ransomware or a mistaken bulk delete looks like. "
                + "The previous backup is being held back from retention until you release it."));
        }

        // The bar scales with the set: it is the larger of 20 and a twentieth of the previous
        // count, so 50 files need 20 renames under one suffix and 1,000 files need 50.
        foreach ((string key, int value) in suffixEvents.Where(r => r.Value >= Math.Max(AlarmingRenames, previous.Files.Count / AlarmingRenames)))
        {
            alerts.Add(new ShapeChange(
                ChangeLevel.Critical,
                $"{value:N0} files were renamed to end in {key}",
                "Files that existed before now appear under the same name with " + key + " added, and the originals are gone. "
                + "Ransomware typically renames what it encrypts this way. The previous backup is being held back from retention until you release it."));
        }

        // The notice is raised only when nothing critical was, and needs both a quarter of the set
        // and at least MinimumFiles gone: 120 files need 50 deletions, and 400 files need 100.
        if (alerts.Count == 0 && gone >= previous.Files.Count / 4 && gone >= MinimumFiles)
        {
            alerts.Add(new ShapeChange(
                ChangeLevel.Warning,
                $"{gone:N0} files were deleted since the previous backup",
                "A quarter or more of the set is gone. If that was intended, nothing needs doing."));
        }

        return alerts;
    }

    private static string StemOf(string entry)
    {
        string suffix = Path.GetExtension(entry);
        return suffix.Length == 0 ? entry : entry[..^suffix.Length];
    }
}
