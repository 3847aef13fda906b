using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using MiriTo.Contracts;
using MiriTo.Core.Analytics;
using MiriTo.Core.Util;

namespace MiriTo.Engine.Files;

/// <summary>
/// Keeps a live, browsable copy of a file set's sources on the destination.
///
/// <para>Nothing is wrapped: the mirror holds the sources' own folders with their own
/// names, so it is safe to browse and a file can be taken back out by hand. The cost is
/// that a run has to work out what changed since the last one.</para>
///
/// <para>Each run is first checked with <see cref="FileSetChanges"/> against the file
/// set's last known-good run. A run the check flags is held back: new files are still
/// copied, but nothing already on the destination is overwritten or removed, and the
/// manifest of the last known-good run is left untouched, so the runs that follow are
/// checked against that same baseline.</para>
///
/// <para>A held change can be accepted. The acceptance carries the id of the run that
/// was held, so it applies to that run and no later one, and it is dated so one left
/// behind does not wait for some unrelated run much later.</para>
///
/// <para>Changed and removed files are kept for the file set's "keep for N days", in the
/// <c>_mirito-recycle</c> folder under the destination root.</para>
/// </summary>
public static class FileMirror
{
    /// <summary>The folder under a destination's mirror root a file set keeps replaced work in.</summary>
    public const string RecycleFolder = "_mirito-recycle";

    private const string PartialSuffix = ".mirito-partial";

    /// <summary>
    /// The identity under which a file set's last known-good manifest is kept.
    /// </summary>
    private const string BaselineRun = "mirror-baseline";

    /// <summary>Where the acceptance of a held run is recorded: that run's id and when it was accepted.</summary>
    private const string AcceptMarker = "mirror-accept";

    /// <summary>Which run the held change was produced by, and whether one is being held at all.</summary>
    private const string HeldMarker = "mirror-held";

    /// <summary>A change found by an earlier run stays available to accept for this long. Longer than
    /// a broken drive stays broken; short enough that an acceptance left behind silently does not
    /// wait for an unrelated run weeks later, where the change it clears no longer resembles the
    /// one that was accepted.</summary>
    public static readonly TimeSpan AcceptanceLifetime = TimeSpan.FromDays(7);

    /// <summary>
    /// The couple of seconds a destination's clock can differ from the source's.
    /// A difference larger than this counts as a change.
    /// </summary>
    private static readonly TimeSpan TimeTolerance = TimeSpan.FromSeconds(2);

    /// <summary>How many skipped items and problems are written to the run's log as-is. The full statement is always held as problems.</summary>
    private const int LoggedProblems = 25;

    public static bool Supports(DestinationKind kind) =>
        kind is DestinationKind.LocalFolder or DestinationKind.NetworkShare;

    /// <summary>Where one destination's mirror of a file set is kept: its own folder under the target, named for the set.</summary>
    public static string RootFor(string target, FileSetDto set) =>
        Path.Combine(target, FolderNameFor(set.Name));

    /// <summary>
    /// The folder a file set's mirror is kept under on a destination. Named for the set
    /// alone — no drive letter, no source paths: files beside <c>C_Users_name_Photos</c>
    /// and <c>E_Photos</c> told the person restoring nothing about what was where.
    /// A set whose name holds nothing but spaces and dots falls back to <c>Files</c>.
    /// </summary>
    internal static string FolderNameFor(string name)
    {
        // A name of only spaces and dots, such as " . ", would trim to nothing, so it becomes
        // Files.
        if (name.All(c => c is ' ' or '.')) return "Files";
        var safe = Paths.SafeFileName(name.Trim()).TrimEnd('.', ' ');
        return safe.Length > 0 ? safe : "Files";
    }

    public sealed class Result
    {
        public int Files { get; set; }

        public int Copied { get; set; }

        public long CopiedBytes { get; set; }

        public int Unchanged { get; set; }

        public int Removed { get; set; }

        public int Recycled { get; set; }

        public int HeldBack { get; set; }

        public bool Held { get; set; }

        /// <summary>Files and folders that did not make it across, with the reason.</summary>
        public List<string> Problems { get; } = [];

        public List<ShapeChange> Changes { get; } = [];
    }

    /// <summary>One file set mirrored to its destinations, through <paramref name="log"/> and
    /// <paramref name="percent"/>. A run whose sources hold no files at all is refused rather
    /// than mirrored as nothing, since the mirror would otherwise be emptied of whatever the
    /// sources no longer hold.</summary>
    /// <param name="runId">Identifies this run, so an accepted held change applies to it and
    /// not to a later one. Null makes a fresh random id, which no acceptance can match.</param>
    public static async Task<Result> RunAsync(JobDto job, string? sharePassword,
        IReadOnlyList<(string Label, string Target)> targets,
        IReadOnlyList<string> excludedRoots, long byteLimit, bool checkChanges,
        Action<LogLevel, string> log, Action<int> percent, CancellationToken ct,
        string? runId = null)
    {
        // An empty or null id gets a fresh random one, which no stored acceptance can name, so
        // such a run is always checked as usual.
        runId = string.IsNullOrEmpty(runId) ? Guid.NewGuid().ToString("N") : runId;
        var set = job.Files;
        if (set.Sources.Count == 0)
            throw new InvalidOperationException("This file set has no folders or files to back up. Add at least one under Source.");

        var result = new Result();
        using var shares = FileSetScanner.ConnectShares(set, sharePassword, log);

        log(LogLevel.Info, $"Scanning {set.Sources.Count} source{(set.Sources.Count == 1 ? "" : "s")}");
        var scan = FileSetScanner.Scan(set, new FileSelection(set.Excludes, excludedRoots), ct);
        result.Files = scan.Files.Count;
        log(LogLevel.Info,
            $"Found {scan.Files.Count:N0} files in {scan.Folders:N0} folders — {ByteSize.Format(scan.Bytes)}"
            + (scan.Skipped.Count > 0 ? $"; {scan.Skipped.Count:N0} items skipped" : ""));

        if (scan.Files.Count == 0)
            throw new InvalidOperationException(
                "Nothing to mirror: the sources hold no files once the exclusions are applied. "
                + "Nothing on the mirror was changed.");
        // Both refusals come before any destination is touched, so a run that stops here changes
        // nothing on the mirror.
        if (scan.Bytes > byteLimit)
            throw new InvalidOperationException(
                $"This file set is {ByteSize.Format(scan.Bytes)}, and the Solo edition backs up "
                + $"file sets of up to {ByteSize.Format(byteLimit)}. Exclude what does not need "
                + $"protecting, or move to Server for no size limit. Nothing on the mirror was changed.");

        // The shape check reads the *source*, so it runs ahead of touching any destination.
        foreach (var skip in scan.Skipped.Take(LoggedProblems))
            log(LogLevel.Warning, $"Skipped {skip.Path}: {skip.Reason}");
        result.Problems.AddRange(scan.Skipped.Select(s => $"{s.Path}: {s.Reason}"));

        var current = new FileManifest
        {
            Job = job.Name,
            Set = set.Name,
            Machine = Environment.MachineName,
            Kind = "mirror",
            CreatedUtc = DateTime.UtcNow,
            Sources = scan.Sources,
            Files = scan.Files.Select(f => new FileManifest.FileEntry
            {
                Entry = f.Entry,
                Size = f.Size,
                ModifiedUtc = f.ModifiedUtc,
                Attributes = (int)f.Attributes,
            }).ToList(),
        };

        // The acceptance is judged before its marker is deleted below. The marker is removed
        // whether or not it was used, so one acceptance is spent on one run and never carries over
        // to the next.
        var accepted = ValidAcceptance(job.Id) is not null;
        if (File.Exists(RecordPath(job.Id, AcceptMarker)))
        {
            DeleteRecord(job.Id, AcceptMarker);
            if (!accepted)
                log(LogLevel.Warning,
                    "An earlier acceptance of a held change was not used: it was for a different held "
                    + $"run, or more than {AcceptanceLifetime.TotalDays:0} days old. This run is checked as usual.");
        }
        // An accepted run skips the check entirely, so all changes are mirrored, including
        // removals and overwrites.
        var shaped = checkChanges && !accepted;
        FileManifest? baseline = null;
        if (shaped)
        {
            // The baseline rather than the last run: it is only replaced by a run that was
            // not held, so a reported change cannot become the thing it is judged against.
            baseline = await FileIndexCache.LoadAsync(job.Id, BaselineRun, ct).ConfigureAwait(false);
            // With no saved baseline, as on a file set's first run, nothing is compared and the
            // run is never held.
            shaped = baseline is not null;
        }
        if (shaped)
        {
            result.Changes.AddRange(FileSetChanges.Compare(baseline!, current));
            // Only alarm-level changes hold a run; lesser changes are reported in Changes and
            // mirrored as usual.
            result.Held = result.Changes.Any(c => c.Level == ChangeLevel.Critical);
        }
        if (accepted)
            log(LogLevel.Info, "The change found by the last run was accepted, so this run mirrors it.");
        if (result.Held)
            log(LogLevel.Error,
                "This run is held: new files are copied, but nothing on the mirror is overwritten or "
                + "removed. If the change was intended, open Restore files on the job and accept it, "
                + "and the next run brings the mirror into line.");

        using (var snapshots = set.UseShadowCopy && OperatingSystem.IsWindows()
            ? ShadowCopySet.Create(set.Sources, log)
            : ShadowCopySet.None(log))
        {
            var stamp = DateTime.Now.ToString("yyyy-MM-dd HHmmss");
            for (var i = 0; i < targets.Count; i++)
            {
                ct.ThrowIfCancellationRequested();
                var (label, target) = targets[i];
                // Each target gets an equal share of 5 to 95 percent. With two targets the first
                // reports 5 to 50 and the second 50 to 95.
                var from = 5 + 90 * i / targets.Count;
                var to = 5 + 90 * (i + 1) / targets.Count;
                log(LogLevel.Info, "Mirroring to " + label + " — "
                    + RootFor(target, set));
                // MirrorOneAsync reports 0 to 90, which this scales into the target's share. With
                // from 50, to 95 and p 40, the result is 50 + 45 * 40 / 100 = 68.
                await MirrorOneAsync(set, scan, snapshots, RootFor(target, set), stamp, result, log,
                    p => percent(from + (to - from) * p / 100), ct).ConfigureAwait(false);
            }
        }

        if (result.Held)
            // Remembered against this run, so the accept control only appears when there is
            // actually something held, and the marker ties it to the run that was refused,
            // so it cannot go on applying past that one. It is only the marker — the record
            // a later run compares against has to stay what the destination already holds,
            // and is what tells that run what it is deciding between.
            WriteRecord(job.Id, HeldMarker, new HoldRecord(runId!, DateTime.UtcNow));
        else
        {
            // The baseline only moves forward on a run that was not held, and the held marker goes
            // with it, so the accept control disappears once the mirror is in line.
            await FileIndexCache.SaveAsync(job.Id, BaselineRun, current, ct).ConfigureAwait(false);
            DeleteRecord(job.Id, HeldMarker);
        }
        return result;
    }

    private static async Task MirrorOneAsync(FileSetDto set, FileScan scan,
        ShadowCopySet snapshots, string root, string stamp, Result result,
        Action<LogLevel, string> log, Action<int> percent, CancellationToken ct)
    {
        var recycleRoot = Path.Combine(root, RecycleFolder);
        var recycle = Path.Combine(recycleRoot, stamp);
        var keep = set.MirrorKeepDays > 0;

        // The root is checked before the recycle folder. Only the first link found is reported,
        // and the target is skipped with nothing written.
        var redirected = ReparsePoints.IsLink(root) ? root
            : ReparsePoints.IsLink(recycleRoot) ? recycleRoot : null;
        if (redirected is not null)
        {
            // Neither may be entered: copying or deleting under one would write and remove
            // where the run was not pointed. The run refuses rather than skipping quietly.
            var held = redirected + " is a link to another location, so nothing was mirrored there. " +
                "Replace it with an ordinary folder.";
            result.Problems.Add(held);
            log(LogLevel.Error, held);
            return;
        }

        Directory.CreateDirectory(root);
        // A folder kept under the old naming would otherwise sit beside the new one and
        // be re-copied in full. Done per target, because a destination can hold a mirror
        // the earlier ones did not.
        MoveToCurrentLayout(root, scan, result, log);
        var listing = ListMirror(root, recycleRoot);
        var present = listing.Files; // keyed by relative entry path, without regard to case
        // A leftover from a run that died mid-file is never the file on the mirror.
        foreach (var leftover in listing.Partials) TryDelete(leftover);
        var problemsBefore = result.Problems.Count;
        foreach (var link in listing.Links)
            result.Problems.Add(link + ": a link to another location inside the mirror; not followed, and nothing is written or removed through it");

        // At least 1, so a set of only empty files does not divide by zero.
        var total = Math.Max(1L, scan.Bytes);
        long done = 0;
        int copied = 0, unchanged = 0, removed = 0;

        foreach (var file in scan.Files)
        {
            ct.ThrowIfCancellationRequested();
            done += file.Size;
            // With 50 of 200 bytes done, this reports 90 * 50 / 200 = 22.
            percent((int)(90 * done / total));

            var destination = Path.Combine(root, file.Entry.Replace('/', Path.DirectorySeparatorChar));
            // A file counts as unchanged when its length matches and its time is within
            // TimeTolerance either way. A 1-second difference is unchanged; a 3-second one is
            // copied again.
            if (present.TryGetValue(file.Entry, out var existing)
                && existing.Length == file.Size
                && (existing.LastWriteTimeUtc - file.ModifiedUtc).Duration() <= TimeTolerance)
            {
                unchanged++;
                continue;
            }

            // In a held run a file already on the mirror is left as it is. A file not yet present
            // still falls through and is copied.
            if (existing is not null && result.Held)
            {
                result.HeldBack++;
                continue;
            }

            try
            {
                // The recycle path is null for a new file, or when nothing is kept, and then the
                // old copy is overwritten rather than moved aside.
                var written = await CopyOneAsync(file, snapshots, root, destination,
                    existing is null ? null : Recycled(recycle, root, existing.FullName, keep), ct).ConfigureAwait(false);
                copied++;
                result.CopiedBytes += written;
                // Counted only when kept, since otherwise the replaced copy is simply gone.
                if (existing is not null && keep) result.Recycled++;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException)
            {
                // A failed file stays as it was on the mirror and the loop carries on with the
                // next one.
                result.Problems.Add(file.LivePath + ": " + ex.Message.Trim());
            }
        }

        // What was removed on the source comes out of the mirror as well — but only what
        // lies under a source, and never in a held run.
        var keepEntries = new HashSet<string>(scan.Files.Select(f => f.Entry), StringComparer.OrdinalIgnoreCase);
        // Nothing under a path the scan could not read is removed, since its absence from the scan
        // does not mean it was deleted.
        var unreadable = scan.Skipped.Select(s => s.Path).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // A manifest holding only the sources, used so OriginalPathOf can map an entry back to a
        // live path.
        var previousSources = new FileManifest { Sources = scan.Sources };
        foreach (var (entry, on) in present)
        {
            ct.ThrowIfCancellationRequested();
            if (keepEntries.Contains(entry)) continue;
            var original = previousSources.OriginalPathOf(entry);
            if (original is null || unreadable.Any(u => original.StartsWith(u, StringComparison.OrdinalIgnoreCase))) continue;
            // A file still on the source but not scanned, for example now excluded, stays on the
            // mirror.
            if (File.Exists(original)) continue;

            // Only what lies under one of the sources is this mirror's to remove, and
            // nothing under a folder source that is missing altogether.
            if (!scan.Sources.Any(s => s.Entry.Length > 0
                && (entry.StartsWith(s.Entry + "/", StringComparison.OrdinalIgnoreCase)
                    || entry.Equals(s.Entry, StringComparison.OrdinalIgnoreCase))))
                continue;
            // A folder source that is missing altogether, such as an unplugged drive, removes
            // nothing under it.
            if (scan.Sources.Any(s => !s.IsFile && !Directory.Exists(s.Path)
                && entry.StartsWith(s.Entry + "/", StringComparison.OrdinalIgnoreCase)))
                continue;

            // A held run counts what it would have removed, but removes nothing.
            if (result.Held) { result.HeldBack++; continue; }

            try
            {
                RefuseLinks(root, on.FullName);
                if (keep)
                {
                    // Never null here, because keep is true.
                    var to = Recycled(recycle, root, on.FullName, keep)!;
                    RefuseLinks(root, to);
                    MoveToRecycle(on.FullName, to);
                    result.Recycled++;
                }
                else
                {
                    // Read-only is cleared first, because File.Delete refuses a read-only file.
                    ClearReadOnly(on.FullName);
                    File.Delete(on.FullName);
                }
                removed++;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                result.Problems.Add(on.FullName + ": not removed — " + ex.Message.Trim());
            }
        }

        // Folders that exist on the sources but hold no file are copied too, so an
        // empty folder survives a restore.
        foreach (var folder in scan.EmptyFolders)
        {
            var dest = Path.Combine(root, folder.Replace('/', Path.DirectorySeparatorChar));
            try
            {
                RefuseLinks(root, dest);
                Directory.CreateDirectory(dest);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                result.Problems.Add(dest + ": not created — " + ex.Message.Trim());
            }
        }

        // A held run leaves empty folders where they are, as part of removing nothing.
        if (!result.Held)
            RemoveEmptyFolders(root, listing.Folders, scan);

        // Old recycle folders are purged even in a held run, since they lie outside the mirror
        // itself.
        PurgeRecycle(recycleRoot, set.MirrorKeepDays, log);

        // Added rather than set, so Result sums the counts over every target.
        result.Copied += copied;
        result.Unchanged += unchanged;
        result.Removed += removed;
        // The first of this pass's problems are written to the log as well. They are kept in full, but the log is what
        // a person comes back to, and "resource_fork.bin: not removed — Insufficient
        // system resources" is the kind of line worth seeing without opening the job.
        foreach (var problem in result.Problems.Skip(problemsBefore).Take(LoggedProblems))
            log(LogLevel.Warning, problem);
        log(LogLevel.Info,
            $"{copied:N0} copied, {unchanged:N0} unchanged, {removed:N0} removed"
            + (keep && (removed > 0 || result.Recycled > 0)
                ? $" (replaced and removed files kept in {Path.Combine(RecycleFolder, stamp)} for {set.MirrorKeepDays} days)"
                : ""));
    }

    /// <summary>
    /// Moves each source's mirror from the folder an earlier version named it to the folder
    /// it is named by now. The old name is worked out from the source's path the way earlier
    /// versions did it; the new one is the source's own entry.
    /// Moved rather than copied again, so a run after this only brings across what a
    /// previous run stopped short of. A run the shape check holds still moves the files:
    /// that changes where they sit, not what is on the destination, and leaving them
    /// behind would have the next run copy them a second time under their proper name.
    /// </summary>
    internal static void MoveToCurrentLayout(string root, FileScan scan, Result result, Action<LogLevel, string> log)
    {
        foreach (var source in scan.Sources)
        {
            string from;
            try
            {
                from = source.IsFile
                    ? FileSelection.LegacyEntryRootFor(Path.GetDirectoryName(source.Path)!) + "/" +
                      FileSelection.SafeSegment(Path.GetFileName(source.Path))
                    : FileSelection.LegacyEntryRootFor(source.Path);
            }
            catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
            {
                continue; // the source path could not be read (see the scan's skipped list); nothing to move
            }
            // A source already under its current name has nothing to move.
            if (from.Equals(source.Entry, StringComparison.OrdinalIgnoreCase)) continue;
            // Either name could climb out of the root, so neither is used unless both pass the
            // entry check.
            if (!FileManifest.IsSafeEntry(from) || !FileManifest.IsSafeEntry(source.Entry)) continue;

            var old = Path.Combine(root, from.Replace('/', Path.DirectorySeparatorChar));
            if (source.IsFile ? !File.Exists(old) : !Directory.Exists(old)) continue;
            var @new = Path.Combine(root, source.Entry.Replace('/', Path.DirectorySeparatorChar));
            try
            {
                // Refused before the parent is made: making it is a write through the
                // mirror, and would create the folder a run was refused for reaching.
                RefuseLinks(root, old);
                RefuseLinks(root, @new);

                // An older or newer build may have laid out a second, coexisting copy,
                // and a directory cannot move onto another one. Moved over it instead,
                // the older copy would replace the newer across the whole set.
                if (File.Exists(@new) || Directory.Exists(@new))
                {
                    var skip = old + ": the mirror is now kept in " + @new + ", which already exists, so this " +
                        "older copy was left where it is. Nothing in it is changed or removed; delete it when it is no longer wanted.";
                    result.Problems.Add(skip);
                    log(LogLevel.Warning, skip);
                    continue;
                }

                // The new parent is made only after both link checks have passed.
                Directory.CreateDirectory(Path.GetDirectoryName(@new)!);
                if (source.IsFile) File.Move(old, @new);
                else Directory.Move(old, @new);
                log(LogLevel.Info,
                    $"Moved {old} to {@new}: from 4.12.2 a source's folder is named after the source alone, "
                    + $"without the drive and the folders above it.");
                // The folders above the old name are tidied only as far as the mirror root.
                RemoveEmptyParents(root, Path.GetDirectoryName(old)!);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                var warning = $"{old}: could not be moved to {@new} ({ex.Message.Trim()}); it was left where it is, and this run " +
                    "copies the files into the new place.";
                result.Problems.Add(warning);
                log(LogLevel.Warning, warning);
            }
        }
    }

    private static void RemoveEmptyParents(string root, string folder)
    {
        // The loop stops before reaching the root's own length, so the mirror root itself is never
        // removed.
        var floor = Path.GetFullPath(root).TrimEnd('\\');
        for (var p = folder; p is not null && Path.GetFullPath(p).TrimEnd('\\').Length > floor.Length; p = Path.GetDirectoryName(p))
        {
            try
            {
                // At the first link, the walk stops rather than deleting through it.
                if (ReparsePoints.FirstLinkBetween(root, p, false) is not null) break;
                if (Directory.EnumerateFileSystemEntries(p).Any()) break;
                Directory.Delete(p);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                break; // another process holds the rest open; tidy it on a later run
            }
        }
    }

    /// <summary>Where a replaced or removed file is kept, or null when nothing is kept.</summary>
    private static string? Recycled(string recycle, string root, string path, bool keep) =>
        !keep ? null : Path.Combine(recycle, Path.GetRelativePath(root, path));

    private sealed class Listing
    {
        /// <summary>Keyed by entry path, without regard to case.</summary>
        public Dictionary<string, FileInfo> Files { get; } = new(StringComparer.OrdinalIgnoreCase);

        public List<string> Folders { get; } = [];

        /// <summary>Reparse points met while walking the mirror; not descended into, nor cleaned.</summary>
        public List<string> Links { get; } = [];

        /// <summary>Copies a run left behind when it died mid-file.</summary>
        public List<string> Partials { get; } = [];
    }

    /// <summary>
    /// What the mirror holds, listed once and walked without descending into links: a
    /// junction inside the mirror points wherever the sources did, and enumerating
    /// through it can lead back to where the run is meant to write.
    /// </summary>
    private static Listing ListMirror(string root, string recycleRoot)
    {
        var listing = new Listing();
        // AttributesToSkip is None, because the default skips hidden and system entries, and those
        // would then look missing from the mirror and be copied again each run.
        var options = new EnumerationOptions { RecurseSubdirectories = false, IgnoreInaccessible = true, AttributesToSkip = FileAttributes.None };
        var pending = new Stack<DirectoryInfo>();
        pending.Push(new(root));
        while (pending.Count > 0)
        {
            var dir = pending.Pop();
            List<FileSystemInfo> entries;
            try { entries = dir.EnumerateFileSystemInfos("*", options).ToList(); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { continue; }
            foreach (var entry in entries)
            {
                if (ReparsePoints.IsLink(entry)) { listing.Links.Add(entry.FullName); continue; }
                if (entry is DirectoryInfo sub)
                {
                    // The recycle folder is neither listed nor walked, so kept copies are never
                    // taken for mirror files or removed as stale.
                    if (!sub.FullName.Equals(recycleRoot, StringComparison.OrdinalIgnoreCase))
                    {
                        listing.Folders.Add(sub.FullName);
                        pending.Push(sub);
                    }
                    continue;
                }
                if (entry.Name.EndsWith(PartialSuffix, StringComparison.OrdinalIgnoreCase)) { listing.Partials.Add(entry.FullName); continue; }
                // The key uses '/', so it matches the scan's entry form when looked up.
                listing.Files[Path.GetRelativePath(root, entry.FullName).Replace('\\', '/')] = (FileInfo)entry;
            }
        }
        return listing;
    }

    /// <summary>Throws when a link lies between the mirror's root and the path, so nothing is written or removed through it.</summary>
    private static void RefuseLinks(string root, string path)
    {
        if (ReparsePoints.FirstLinkBetween(root, path, true) is { } link)
            throw new IOException(link + " is a link to another location; nothing is written or removed through it");
    }

    /// <summary>
    /// Copies to a temporary file beside the destination, hashing what is read and then
    /// the copy itself. Only a copy that matches replaces the file on the mirror, which is
    /// first moved to the recycle folder when replaced files are kept, so a failed copy
    /// leaves the previous copy where it was.
    /// </summary>
    private static async Task<long> CopyOneAsync(ScannedFile file, ShadowCopySet snapshots,
        string root, string destination, string? recycleTo, CancellationToken ct)
    {
        RefuseLinks(root, destination);
        if (recycleTo is not null)
            RefuseLinks(root, recycleTo);
        Directory.CreateDirectory(Path.GetDirectoryName(destination)!);

        var partial = destination + PartialSuffix;
        try
        {
            long bytes;
            string sourceHash;
            // The shadow copy is tried first, then the live file; only when both fail is the file
            // reported as unopenable.
            await using (var source = OpenSource(snapshots.ReadPathFor(file.LivePath)) ?? OpenSource(file.LivePath)
                          ?? throw new IOException("could not be opened (in use, or access denied to the service's account)"))
            {
                await using (var output = new FileStream(partial, FileMode.Create, FileAccess.Write,
                                 FileShare.None, 64 * 1024, FileOptions.Asynchronous))
                {
                    using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
                    var buffer = new byte[64 * 1024];
                    bytes = 0;
                    int n;
                    while ((n = await source.ReadAsync(buffer, ct).ConfigureAwait(false)) > 0)
                    {
                        hash.AppendData(buffer, 0, n);
                        await output.WriteAsync(buffer.AsMemory(0, n), ct).ConfigureAwait(false);
                        bytes += n;
                    }
                    sourceHash = Convert.ToHexString(hash.GetHashAndReset());
                }
            }

            // The partial is read back from the destination and hashed again, so a bad write is
            // caught before it replaces anything.
            await using (var copied = new FileStream(partial, FileMode.Open, FileAccess.Read,
                             FileShare.Read, 64 * 1024, FileOptions.Asynchronous))
                if (Convert.ToHexString(await SHA256.HashDataAsync(copied, ct).ConfigureAwait(false)) != sourceHash)
                    throw new InvalidDataException("the copy on the destination does not match what was read; the previous copy was kept");

            // The old copy is moved aside or unlocked only after the hash matches, so a failed
            // copy leaves it untouched.
            if (File.Exists(destination))
            {
                if (recycleTo is not null) MoveToRecycle(destination, recycleTo);
                else ClearReadOnly(destination);
            }
            File.Move(partial, destination, overwrite: true);

            // Times and the read-only / hidden flags are set last.
            File.SetLastWriteTimeUtc(destination, file.ModifiedUtc);
            // Only the read-only and hidden flags are carried across, and they are added to the
            // flags the copy already has.
            var flags = file.Attributes & (FileAttributes.ReadOnly | FileAttributes.Hidden);
            if (flags != 0)
                File.SetAttributes(destination, File.GetAttributes(destination) | flags);
            return bytes;
        }
        finally { TryDelete(partial); }
    }

    private static Stream? OpenSource(string path)
    {
        try
        {
            // Other processes may keep writing to or deleting the source while it is read; the
            // hash check covers what was actually read.
            return new FileStream(path, FileMode.Open, FileAccess.Read,
                FileShare.Read | FileShare.Write | FileShare.Delete,
                64 * 1024, FileOptions.SequentialScan | FileOptions.Asynchronous);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return null; }
    }

    /// <summary>Moves a file aside, replacing whatever is already under that name.</summary>
    private static void MoveToRecycle(string path, string to)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(to)!);
        ClearReadOnly(path);
        // Overwrite, because two targets in one run share a stamp, and the same file replaced
        // twice lands on one name.
        File.Move(path, to, overwrite: true);
    }

    private static void ClearReadOnly(string path)
    {
        var attributes = File.GetAttributes(path);
        if (attributes.HasFlag(FileAttributes.ReadOnly))
            File.SetAttributes(path, attributes & ~FileAttributes.ReadOnly);
    }

    private static void TryDelete(string path)
    {
        try { if (File.Exists(path)) File.Delete(path); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    /// <summary>Walks a directory without entering a link.</summary>
    private static IEnumerable<string> RealFiles(DirectoryInfo folder)
    {
        var options = new EnumerationOptions { RecurseSubdirectories = false, IgnoreInaccessible = true,
            AttributesToSkip = FileAttributes.None };
        var pending = new Stack<DirectoryInfo>();
        pending.Push(folder);
        while (pending.Count > 0)
        {
            var dir = pending.Pop();
            // Unlike ListMirror, enumeration errors here are not caught; they reach PurgeRecycle's
            // handler for that folder.
            foreach (var entry in dir.EnumerateFileSystemInfos("*", options))
            {
                if (ReparsePoints.IsLink(entry)) continue;
                if (entry is DirectoryInfo sub) pending.Push(sub);
                else yield return entry.FullName;
            }
        }
    }

    private static void RemoveEmptyFolders(string root, IEnumerable<string> listed, FileScan scan)
    {
        var keep = new HashSet<string>(scan.EmptyFolders.Select(
            f => Path.Combine(root, f.Replace('/', Path.DirectorySeparatorChar))), StringComparer.OrdinalIgnoreCase);
        // Deepest first, so a folder emptied this run goes with the one above it.
        foreach (var dir in listed.OrderByDescending(d => d.Length))
        {
            if (keep.Contains(dir)) continue;
            try
            {
                RefuseLinks(root, dir);
                if (!Directory.EnumerateFileSystemEntries(dir).Any()) Directory.Delete(dir);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        }
    }

    /// <summary>Removes run folders older than <paramref name="keepDays"/>, and the recycle folder once it is empty.</summary>
    private static void PurgeRecycle(string recycleRoot, int keepDays, Action<LogLevel, string> log)
    {
        if (!Directory.Exists(recycleRoot)) return;
        // With keepDays 0 the cutoff is now and the day check below is skipped, so every recycle
        // run folder is removed.
        var cutoff = DateTime.Now.AddDays(-Math.Max(0, keepDays));
        foreach (var folder in new DirectoryInfo(recycleRoot).EnumerateDirectories())
        {
            // Age is judged by the folder's creation time on the local clock.
            if (keepDays > 0 && folder.CreationTime >= cutoff) continue;
            if (ReparsePoints.IsLink(folder)) // a link under the recycle folder is not a run, and Delete(true) acts on the target
            {
                log(LogLevel.Warning, folder.FullName + " is a link to another location, not a recycle folder; it was left alone.");
                continue;
            }
            try
            {
                // Read-only is cleared first, because a recursive delete stops at a read-only
                // file.
                foreach (var file in RealFiles(folder)) ClearReadOnly(file);
                folder.Delete(recursive: true);
                log(LogLevel.Trace, $"Recycle folder {folder.Name} removed (older than {keepDays} days).");
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                log(LogLevel.Warning, "Recycle folder " + folder.FullName + " could not be removed: " + ex.Message.Trim());
            }
        }
        try { if (!Directory.EnumerateFileSystemEntries(recycleRoot).Any()) Directory.Delete(recycleRoot); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    /// <summary>
    /// What both markers hold: the id of the run that was held, and when the marker was written.
    /// </summary>
    private sealed record HoldRecord(string RunId, DateTime Utc);

    private static string RecordPath(string jobId, string name) =>
        Path.Combine(FileIndexCache.FolderFor(jobId), name);

    private static HoldRecord? ReadRecord(string jobId, string name)
    {
        try
        {
            var path = RecordPath(jobId, name);
            if (!File.Exists(path)) return null;
            // A record with an empty run id counts as no record at all.
            return JsonSerializer.Deserialize<HoldRecord>(File.ReadAllText(path)) is { RunId.Length: > 0 } record
                ? record : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException or NotSupportedException)
        {
            return null; // a record that cannot be read is treated as not held
        }
    }

    private static void WriteRecord(string jobId, string name, HoldRecord record)
    {
        // A partial and a move: nothing ever reads half a record, and a run that dies in
        // the middle leaves the previous one intact rather than a file that no longer
        // parses and is quietly read as "not held".
        Directory.CreateDirectory(FileIndexCache.FolderFor(jobId));
        var path = RecordPath(jobId, name);
        File.WriteAllText(path + ".partial", JsonSerializer.Serialize(record));
        // The write and move keep a record whole: a reader sees the old one or the new one, never
        // half.
        File.Move(path + ".partial", path, overwrite: true);
    }

    private static void DeleteRecord(string jobId, string name)
    {
        try { File.Delete(RecordPath(jobId, name)); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    public static bool IsHeld(string jobId) => ReadRecord(jobId, HeldMarker) is not null;

    /// <summary>
    /// Accepts a held change, but only against the run it was taken from: the marker
    /// carries that run's id, so it cannot apply to any later one.
    /// </summary>
    public static bool AcceptNextRun(string jobId)
    {
        // Only a run that is actually held can be accepted, and the acceptance copies that run's
        // id.
        if (ReadRecord(jobId, HeldMarker) is not { } held) return false;
        WriteRecord(jobId, AcceptMarker, new HoldRecord(held.RunId, DateTime.UtcNow));
        return true;
    }

    public static bool IsAcceptPending(string jobId) => ValidAcceptance(jobId) is not null;

    /// <summary>
    /// The acceptance, but only while it names the run it was made for: the held record
    /// with the same id, and no older than <see cref="AcceptanceLifetime"/>. One written and
    /// then left behind would otherwise wait for an unrelated run much later, where the
    /// change it clears could be a different one and the acceptance would overwrite the
    /// mirror quietly. A few minutes ahead are allowed for the clock.
    /// </summary>
    private static HoldRecord? ValidAcceptance(string jobId)
    {
        if (ReadRecord(jobId, HeldMarker) is not { } held || ReadRecord(jobId, AcceptMarker) is not { } accept)
            return null;
        // The ids are compared exactly, so an acceptance for an earlier held run does not clear a
        // later one.
        if (!accept.RunId.Equals(held.RunId, StringComparison.Ordinal)) return null;
        var age = DateTime.UtcNow - accept.Utc.ToUniversalTime();
        // The window runs from 5 minutes ahead to AcceptanceLifetime old. With 7 days, an
        // acceptance of 8 days is ignored and one dated 3 minutes ahead is kept.
        return age >= -TimeSpan.FromMinutes(5) && age <= AcceptanceLifetime ? accept : null;
    }
}
