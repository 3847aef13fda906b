using System.Diagnostics.CodeAnalysis;
using MiriTo.Contracts;
using MiriTo.Engine.Destinations;

namespace MiriTo.Engine.Files;

/// <summary>
/// A file that will be copied.
/// </summary>
/// <param name="Folder">The containing folder as it stands now — the place to read the contents from.</param>
/// <param name="Name">The file's name on its own, used to read its contents from <paramref name="Folder"/>.</param>
/// <param name="Entry">Where the copy lands in the backup: the source's entry name, then the folders of its own tree, then <paramref name="Name"/>.</param>
public sealed record ScannedFile(
    string Folder, string Name, string Entry, long Size, DateTime ModifiedUtc, FileAttributes Attributes)
{
    /// <summary>Where the contents are read from.</summary>
    public string LivePath => Path.Join(Folder, Name);
}

/// <summary>What a scan of a file set found and what it left out.</summary>
public sealed class FileScan
{
    /// <summary>Every source given, as it turned out once connected, each with the entry name it is backed up under.</summary>
    public List<FileManifest.SourceEntry> Sources { get; } = new();

    public List<ScannedFile> Files { get; } = new();
    public long Bytes { get; set; }
    public long Folders { get; set; }

    /// <summary>
    /// Entry names (relative to the backup root) of folders below a source folder that came out empty after filtering.
    /// </summary>
    public List<string> EmptyFolders { get; } = new();

    /// <summary>Every folder visited, with the entry name it is backed up under — the caller decides which ones to look in for files.</summary>
    public List<(string Folder, string Entry)> AllFolders { get; } = new();

    public List<FileManifest.SkippedEntry> Skipped { get; } = new();
}

/// <summary>Finds what a file set would back up, without writing anything.</summary>
/// <remarks>
/// Walking is iterative with an explicit stack, so a tree of any depth — or a symlink cycle, which nothing here follows — cannot run out of stack.
/// Anything that cannot be read is recorded in <see cref="FileScan.Skipped"/> with a plain reason rather than silently dropped,
/// and nothing is opened for writing.
/// </remarks>
public static class FileSetScanner
{
    private const FileAttributes RecallOnDataAccess = (FileAttributes)0x400000;

    // RECALL_ON_OPEN, which is what online-only (cloud placeholder) files show.
    private const FileAttributes RecallOnOpen = (FileAttributes)0x40000;

    /// <summary>The reason a source skipped because it lies inside one of MiriTo's own roots — stated once, for the pre-flight schedule check.</summary>
    internal const string ExcludedRootReason =
        "inside MiriTo's own folders or one of this job's destinations, which are never backed up";

    /// <summary>Finds every file the set picks up, walking each source.</summary>
    /// <remarks>
    /// Sources are walked one at a time, in the order given, each under the entry name <see cref="FileSelection.EntryRootsFor"/> gives it.
    /// A single file is backed up by its entry name; a folder is walked, and a later folder resolving to an entry name already taken is left out.
    /// </remarks>
    public static FileScan Scan(FileSetDto set, FileSelection selection, CancellationToken ct, IReadOnlyList<FileManifest.SourceEntry>? layout = null)
    {
        var scan = new FileScan();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // Two files may never become one backup entry, even though Windows names cannot differ only in case: nothing else guarantees that on a
        // non-Windows machine, and a shared destination such as a NAS folder may live on a case-sensitive file system. Of a collision
        // the first stays and the rest are skipped.
        var entries = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Entry names are worked out for every source at once, before any is walked, so a source's
        // name can depend on the others given; sources with no key are left out of that reckoning
        // and are looked up here by key later.
        var roots = FileSelection.EntryRootsFor(
            set.Sources.Where(s => FileSelection.SourceKey(s) is not null).Select(s => (s, IsExistingFile(FileSelection.SourceKey(s)!))),
            layout);
        foreach (var raw in set.Sources)
        {
            ct.ThrowIfCancellationRequested();
            var src = raw.Trim().Trim('"');
            if (src.Length == 0) continue;

            string full;
            try { full = OperatingSystem.IsWindows() ? Path.GetFullPath(src).TrimEnd('\\') : Path.TrimEndingDirectorySeparator(Path.GetFullPath(src)); }
            catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
            { scan.Skipped.Add(new() { Path = src, Reason = $"not a valid path ({ex.Message})" }); continue; }

            // GetFullPath keeps the separator of a drive root, so once the trailing backslash is
            // trimmed "D:\" comes out as "D:"; putting it back makes the path mean the drive's
            // root again rather than that drive's current folder.
            if (full.EndsWith(':')) full += "\\";

            if (File.Exists(full))
            {
                var info = new FileInfo(full);
                var root = roots[FileSelection.SourceKey(full)!];
                scan.Sources.Add(new() { Path = full, Entry = root, IsFile = true });
                if (selection.IsInExcludedRoot(full)) { scan.Skipped.Add(new() { Path = full, Reason = ExcludedRootReason }); continue; }
                var problem = Problem(info);
                if (problem is not null) { scan.Skipped.Add(new() { Path = full, Reason = problem }); continue; }
                // The check comes after the skip tests, so a file named twice that is skipped gets
                // a reason recorded each time it is named.
                if (!seen.Add(full)) continue; // the same file named twice; back it up once
                AddFile(scan, entries, info, root, info.DirectoryName!);
                continue;
            }

            if (!Directory.Exists(full))
            { scan.Skipped.Add(new() { Path = full, Reason = "not found, or not reachable as the service's account" }); continue; }

            var entry = roots[FileSelection.SourceKey(full)!];

            // Two sources can resolve to one entry name — `x:\junk` and a shared folder literally called `junk`, for instance — and two folders
            // can never hold one relative path, so the second tree would either overwrite the first in the backup or put the same file into it
            // twice. The first one given keeps the name.
            if (scan.Sources.Any(s => s.Entry.Equals(entry, StringComparison.OrdinalIgnoreCase))) continue;

            scan.Sources.Add(new() { Path = full, Entry = entry });
            // sourceRoot is the trimmed full path, so relative paths handed to the selection are
            // measured from the source folder itself, not from the drive.
            Walk(scan, selection, seen, entries, new DirectoryInfo(full), full, entry, ct);
        }

        return scan;
    }

    private static bool IsExistingFile(string path)
    {
        try { return File.Exists(path); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return false; }
    }

    /// <summary>Why a file should not be put in the backup, or null when it should.</summary>
    private static string? Problem(FileInfo file)
    {
        // A link's target usually lies outside the walk — across a volume, or outside what the service's account can reach — which makes a
        // backup of it depend on where it ran.
        if (ReparsePoints.IsLink(file)) return "a link to another file; not followed";

        // A file carrying either recall bit is skipped, even one with the plain reparse bit clear.
        if ((file.Attributes & (RecallOnOpen | RecallOnDataAccess)) != 0)
            return "online-only (a cloud placeholder); reading it would download it";

        return null;
    }

    /// <summary>
    /// Walks a tree iteratively, collecting what a set would back up. Kept off the stack of the things it visits, so a tree nested thousands
    /// of folders deep — or a symlink cycle, which is never followed — cannot overflow it, and an unreadable folder is skipped rather than silently ending the walk.
    /// Each folder is paired with the entry name it is backed up under, and a file with its parent's entry name, so FileScan.AllFolders holds
    /// every folder visited, including ones matching no file.
    /// <see cref="EnumerationOptions.ReturnSpecialDirectories"/> is off so "." and ".." never come back as entries of their own.
    /// </summary>
    private static void Walk(FileScan scan, FileSelection selection, HashSet<string> seen,
        HashSet<string> entries, DirectoryInfo directory, string sourceRoot, string entry, CancellationToken ct)
    {
        var pending = new Stack<(DirectoryInfo Directory, string Entry)>();
        pending.Push((directory, entry));

        var options = new EnumerationOptions
        {
            RecurseSubdirectories = false,
            IgnoreInaccessible = false,
            ReturnSpecialDirectories = false,
            AttributesToSkip = FileAttributes.None,
        };

        while (pending.Count > 0)
        {
            ct.ThrowIfCancellationRequested();
            var (current, currentEntry) = pending.Pop();
            var folder = current.FullName;
            scan.Folders++;
            scan.AllFolders.Add((folder, currentEntry));

            var kept = 0;

            IEnumerable<FileSystemInfo> children;
            // ToList reads the whole folder inside the try, so an error raised partway through
            // enumerating is caught here as well and not later in the loop.
            try { children = current.EnumerateFileSystemInfos("*", options).ToList(); }
            catch (Exception ex) when (ex is UnauthorizedAccessException or IOException or System.Security.SecurityException)
            {
                // Files already listed from this folder's parents stay in the scan; only this
                // folder's own subtree is lost.
                scan.Skipped.Add(new() { Path = current.FullName, Reason = $"folder could not be read ({ex.Message.Trim()})" });
                continue;
            }

            foreach (var child in children)
            {
                var relative = Path.GetRelativePath(sourceRoot, child.FullName);
                var isDirectory = child is DirectoryInfo;
                if (selection.IsExcluded(child.FullName, relative, isDirectory)) continue;

                // A child counts as kept once it passes the filter, even if it is then skipped as
                // a link, a duplicate or a placeholder, so such a folder is not reported as empty.
                kept++;

                // Entry names always join with "/", whatever the platform's separator, so one
                // spelling is kept across the whole backup.
                var childEntry = currentEntry + "/" + FileSelection.SafeSegment(child.Name);

                if (isDirectory)
                {
                    // A junction or a directory symlink points within the volume or outside it, so following one makes the result
                    // depend on where the job ran, and a back-link can send one pass into the same tree more than once.
                    if (ReparsePoints.IsLink(child)) { scan.Skipped.Add(new() { Path = child.FullName, Reason = "a junction or link to another folder; not followed" }); continue; }

                    // Being a stack, the order of folders walked is depth-first and reversed from
                    // the enumeration order; which of two colliding entries stays first depends on
                    // that.
                    pending.Push(((DirectoryInfo)child, childEntry));
                    continue;
                }

                // The file is marked seen before its problem test, so a later route to the same
                // path is dropped without a second skip reason.
                if (!seen.Add(child.FullName)) continue; // reachable by more than one route; back it up once

                var file = (FileInfo)child;
                var problem = Problem(file);
                if (problem is not null) { scan.Skipped.Add(new() { Path = file.FullName, Reason = problem }); continue; }

                AddFile(scan, entries, file, childEntry, folder);
            }

            // The source root itself is never listed as empty, even when nothing under it was
            // kept.
            if (kept == 0 && currentEntry != entry) scan.EmptyFolders.Add(currentEntry);
        }
    }

    /// <summary>Admits a file as a backup entry, or records why it cannot be one — the shared tail of the single-file and walk paths.</summary>
    private static void AddFile(FileScan scan, HashSet<string> entries, FileInfo file, string entry, string folder)
    {
        // A name spelled differently from an admitted one only in case would be restored to the same place,
        // so two backup entries would end up at one place and the last restored would silently replace the first.
        if (!entries.Add(entry))
        {
            // The reason states the entry name, since the two colliding source paths differ and
            // only the shared entry shows why.
            scan.Skipped.Add(new() { Path = file.FullName, Reason =
                $"has the same name in the backup ({entry}) as another file — names that differ only in case, or in characters Windows does not allow, cannot both be kept; this one was not backed up" });
            return;
        }

        long size; DateTime modified;
        // Length and the write time are read after the entry is claimed; if they cannot be read
        // the claim is given back, so another file can still take that name.
        try { size = file.Length; modified = file.LastWriteTimeUtc; }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        { entries.Remove(entry); scan.Skipped.Add(new() { Path = file.FullName, Reason = ex.Message.Trim() }); return; }

        scan.Files.Add(new(folder, file.Name, entry, size, modified, file.Attributes));
        scan.Bytes += size;
    }

    /// <summary>
    /// Connects the network shares the file set's own Sources name — with its share user and the given password — which is what lets a file set back up a
    /// share no drive letter is mapped to.
    /// When the set has no share user, nothing is connected and an empty handle is returned.
    /// </summary>
    /// <remarks>
    /// The connections last until the returned object is disposed.
    /// If connecting fails, any connection already made is released before the exception is allowed out, since once this has thrown the
    /// caller has nothing to dispose.
    /// </remarks>
    public static IDisposable? ConnectShares(FileSetDto set, string? password, Action<LogLevel, string> log)
    {
        var connections = new List<NetworkConnection>();
        // A handle is returned even when nothing connects, so callers can always dispose what they
        // get.
        if (string.IsNullOrWhiteSpace(set.ShareUser)) return new Handles(connections);

        try
        {
            // Each share is connected once, however many sources lie on it; comparing without case
            // means \\Host\Share and \\host\share count as one.
            foreach (var root in set.Sources.Select(ShareRoot).OfType<string>()
                .Distinct(StringComparer.OrdinalIgnoreCase))
            {
                var connection = NetworkConnection.Connect(root, set.ShareUser, password ?? "");
                connections.Add(connection);
                if (connection.Warning is { } warning) log(LogLevel.Warning, warning);
            }
        }
        catch
        {
            // Releases the connections made before the failure; the caller never receives them.
            new Handles(connections).Dispose();
            throw;
        }

        return new Handles(connections);
    }

    /// <summary>The share a source path is on — <c>\\host\share</c> — or null when it is not a UNC path.</summary>
    public static string? ShareRoot(string path)
    {
        var p = path.Trim().Trim('"');
        if (!p.StartsWith(@"\\", StringComparison.Ordinal)) return null;
        var parts = p.TrimStart('\\').Split('\\', StringSplitOptions.RemoveEmptyEntries);
        // "\\host" alone, with no share part, yields null, so a source naming only a server is
        // never connected.
        return parts.Length >= 2 ? @"\\" + parts[0] + "\\" + parts[1] : null;
    }

    /// <summary>The connections a scan holds, released together.</summary>
    private sealed class Handles(List<NetworkConnection> connections) : IDisposable
    {
        public void Dispose() { foreach (var c in connections) c.Dispose(); }
    }
}
