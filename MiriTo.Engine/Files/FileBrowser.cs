using MiriTo.Contracts;

namespace MiriTo.Engine.Files;

/// <summary>
/// Browses a file backup's list the way a file manager does — one folder at a time, with its
/// folders and files next to each other. A search answers at most <see cref="MaxResults"/>
/// files and says when there were more.
/// </summary>
public static class FileBrowser
{
    public const int MaxResults = 500;

    public static FileListDto List(FileManifest manifest, string? folder, string search)
    {
        var result = new FileListDto
        {
            Folder = string.IsNullOrWhiteSpace(folder) ? "" : manifest.ToEntryPath(folder),
            TotalFiles = manifest.Files.Count,
            TotalBytes = manifest.Files.Sum(f => f.Size)
        };

        if (!string.IsNullOrWhiteSpace(search))
        {
            // Backslashes become forward slashes so a Windows-style search still matches entry
            // paths, which always use '/'.
            var needle = search.Trim().Replace('\\', '/');
            var matches = manifest.Files.Where(f =>
                f.Entry.Contains(needle, StringComparison.OrdinalIgnoreCase)).ToList();
            // Truncated is set only when more than MaxResults matched; exactly 500 matches count
            // as complete.
            result.Truncated = matches.Count > MaxResults;
            result.Items = matches.Take(MaxResults).Select(f => FileItem(f)).ToList();
            return result;
        }

        if (result.Folder.Length == 0)
        {
            // The top of the list is the chosen sources — a whole drive comes up as one
            // folder, not a mass of loose roots.
            foreach (var source in manifest.Sources)
            {
                // A source's own entry is matched too, so a file source whose entry is the file
                // itself is counted as inside.
                var inside = manifest.Files.Where(f => Under(f.Entry, source.Entry) || f.Entry.Equals(
                    source.Entry, StringComparison.OrdinalIgnoreCase)).ToList();
                // A file source shows as the single file under the path the user chose; if it
                // holds no files, or more than one, it shows as a folder instead.
                result.Items.Add(source.IsFile && inside.Count == 1
                    ? FileItem(inside[0], source.Path)
                    : new FileListItemDto
                    {
                        Name = source.Path,
                        Path = source.Entry,
                        IsFolder = true,
                        OriginalPath = source.Path,
                        Files = inside.Count,
                        Size = inside.Sum(f => f.Size)
                    });
            }
            return result;
        }

        var folders = new Dictionary<string, FileListItemDto>(StringComparer.OrdinalIgnoreCase);
        foreach (var file in manifest.Files.Where(f => Under(f.Entry, result.Folder)))
        {
            // Under guarantees the entry is longer than the folder plus its slash, so skipping
            // Length + 1 characters always leaves a non-empty rest; for folder "C/Docs" and entry
            // "C/Docs/a/b.txt", rest is "a/b.txt".
            var rest = file.Entry[(result.Folder.Length + 1)..];
            var split = rest.IndexOf('/');
            // A rest with no slash is a file directly in this folder; anything deeper only adds to
            // the count and size of its first-level folder.
            if (split < 0) { result.Items.Add(FileItem(file)); continue; }
            var name = rest[..split];
            if (!folders.TryGetValue(name, out var sub))
                folders[name] = sub = new FileListItemDto { Name = name, Path = result.Folder + "/" + name, IsFolder = true };
            sub.Files++;
            sub.Size += file.Size;
        }
        // A folder that holds nothing but folders has no files directly under it, but it is
        // still a folder to open.
        foreach (var path in manifest.Folders.Where(f => Under(f, result.Folder)))
        {
            // Folders are listed for their first segment only, so "C/Docs/a/b" under "C/Docs"
            // gives folder "a"; TryAdd keeps the counts already gathered from files.
            var rest = path[(result.Folder.Length + 1)..];
            var name = rest.Split('/')[0];
            folders.TryAdd(name, new FileListItemDto { Name = name, Path = result.Folder + "/" + name, IsFolder = true });
        }

        // Folders come before files, and each group is sorted by name ignoring case.
        result.Items = folders.Values.OrderBy(f => f.Name, StringComparer.OrdinalIgnoreCase)
            .Concat(result.Items.OrderBy(f => f.Name, StringComparer.OrdinalIgnoreCase)).ToList();
        return result;
    }

    /// <summary>
    /// The length check rejects an entry equal to the folder plus a trailing slash, so only real
    /// children count as under it.
    /// </summary>
    private static bool Under(string entry, string folder) =>
        entry.Length > folder.Length + 1 &&
        entry.StartsWith(folder + "/", StringComparison.OrdinalIgnoreCase);

    private static FileListItemDto FileItem(FileManifest.FileEntry file, string? original = null) => new()
    {
        Name = original ?? file.Entry[(file.Entry.LastIndexOf('/') + 1)..],
        Path = file.Entry,
        Size = file.Size,
        ModifiedUtc = file.ModifiedUtc,
        Files = 1,
        OriginalPath = original ?? ""
    };
}
