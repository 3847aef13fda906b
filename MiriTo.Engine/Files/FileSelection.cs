using System.Text;
using System.Text.RegularExpressions;

namespace MiriTo.Engine.Files;

/// <summary>
/// What a file set leaves out, and the names its sources are kept under in a backup.
/// <para>
/// An exclude pattern without a slash is a file or folder name, matched wherever it occurs;
/// one with a slash is matched against the path below the source. <c>*</c> and <c>?</c> stay
/// within one name, <c>**</c> spans folders, and a pattern ending in a slash names folders only.
/// </para>
/// </summary>
public sealed class FileSelection
{
    /// <summary>What a new file set leaves out unless the user changes it: files no restore wants back.</summary>
    public static IReadOnlyList<string> SuggestedExcludes { get; } =
    [
        "Thumbs.db",
        "desktop.ini",
        "~$*",
        "*.tmp",
        "$RECYCLE.BIN",
        "System Volume Information",
        "pagefile.sys",
        "hiberfil.sys",
        "swapfile.sys",
    ];

    private readonly List<(Regex Pattern, bool HasSlash, bool FoldersOnly)> _excludes = new();
    private readonly List<string> _excludedRoots = new();

    public FileSelection(IEnumerable<string> excludes, IEnumerable<string> excludedRoots)
    {
        foreach (var raw in excludes)
        {
            var foldersOnly = raw.TrimEnd().EndsWith('/') || raw.TrimEnd().EndsWith('\\');
            var pattern = raw.Trim().Replace('\\', '/').Trim('/');
            if (pattern.Length == 0) continue;
            _excludes.Add((ToRegex(pattern), pattern.Contains('/'), foldersOnly));
        }

        foreach (var root in excludedRoots)
        {
            if (string.IsNullOrWhiteSpace(root)) continue;
            try { _excludedRoots.Add(Trimmed(Path.GetFullPath(root.Trim().Trim('"')))); }
            catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException) { }
        }
    }

    /// <summary>
    /// Whether a file or folder met on a walk is left out: it lies in one of MiriTo's own roots,
    /// or its name or its path below the source matches an exclude pattern.
    /// </summary>
    public bool IsExcluded(string fullPath, string relative, bool isDirectory)
    {
        if (IsInExcludedRoot(fullPath)) return true;

        var name = Path.GetFileName(fullPath.TrimEnd('\\', '/'));
        var path = relative.Replace('\\', '/').Trim('/');
        foreach (var (pattern, hasSlash, foldersOnly) in _excludes)
        {
            if (foldersOnly && !isDirectory) continue;
            if (pattern.IsMatch(hasSlash ? path : name)) return true;
        }
        return false;
    }

    /// <summary>Whether a path is one of the roots a file set never reads, or lies inside one.</summary>
    public bool IsInExcludedRoot(string fullPath)
    {
        if (_excludedRoots.Count == 0) return false;
        string full;
        try { full = Trimmed(Path.GetFullPath(fullPath)); }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException) { return false; }

        foreach (var root in _excludedRoots)
            if (full.Equals(root, StringComparison.OrdinalIgnoreCase)
                || full.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                return true;
        return false;
    }

    /// <summary>How a source path compares with another; the same rule file restores use.</summary>
    public static string? SourceKey(string path) => FileRestoreRunner.SourceKey(path);

    /// <summary>
    /// A name as it may stand as one part of an entry path: characters Windows does not allow in
    /// a name become <c>_</c>, trailing dots and spaces go, and a device name gets a leading <c>_</c>.
    /// </summary>
    public static string SafeSegment(string name)
    {
        var text = new StringBuilder(name.Length);
        foreach (var c in name)
            text.Append(c < 0x20 || "<>:\"/\\|?*".Contains(c) ? '_' : c);
        var safe = text.ToString().TrimEnd('.', ' ');
        if (safe.Length == 0) return "_";
        var stem = safe.Split('.')[0].TrimEnd(' ').ToUpperInvariant();
        var device = stem is "CON" or "PRN" or "AUX" or "NUL" or "CONIN$" or "CONOUT$"
                     || (stem.Length == 4 && (stem.StartsWith("COM", StringComparison.Ordinal) || stem.StartsWith("LPT", StringComparison.Ordinal))
                         && stem[3] is >= '1' and <= '9');
        return device ? "_" + safe : safe;
    }

    /// <summary>
    /// The entry a source folder was kept under by earlier versions: its whole path, so
    /// <c>D:\Data</c> is <c>D/Data</c> and <c>\\nas\docs</c> is <c>UNC/nas/docs</c>.
    /// </summary>
    public static string LegacyEntryRootFor(string path)
    {
        var full = Path.GetFullPath(path.Trim().Trim('"'));
        var unc = full.StartsWith(@"\\", StringComparison.Ordinal);
        var parts = full.Split(['\\', '/'], StringSplitOptions.RemoveEmptyEntries)
            .Select(p => p.Length == 2 && p[1] == ':' ? p[..1].ToUpperInvariant() : SafeSegment(p));
        var joined = string.Join("/", unc ? parts.Prepend("UNC") : parts);
        return joined.Length == 0 ? "_" : joined;
    }

    /// <summary>A live path in the legacy layout, or null when the text is not a full path on disk.</summary>
    public static string? LegacyFormOfLivePath(string path)
    {
        var p = path.Trim().Trim('"');
        if (p.Length == 0 || !Path.IsPathFullyQualified(p)) return null;
        try { return LegacyEntryRootFor(p); }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException) { return null; }
    }

    /// <summary>
    /// A pattern as a regular expression over a whole name or path: <c>*</c> and <c>?</c> within
    /// one name, <c>**</c> across folders (<c>root/**/*.xlsx</c> also finds <c>root/a.xlsx</c>).
    /// Case is ignored.
    /// </summary>
    public static Regex ToRegex(string pattern)
    {
        var text = new StringBuilder("^");
        for (var i = 0; i < pattern.Length; i++)
        {
            var c = pattern[i];
            if (c == '*' && i + 1 < pattern.Length && pattern[i + 1] == '*')
            {
                i++;
                if (i + 1 < pattern.Length && pattern[i + 1] == '/') { i++; text.Append("(?:.*/)?"); }
                else text.Append(".*");
            }
            else if (c == '*') text.Append("[^/]*");
            else if (c == '?') text.Append("[^/]");
            else text.Append(Regex.Escape(c.ToString()));
        }
        return new Regex(text.Append('$').ToString(), RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    }

    /// <summary>The entry each source is kept under, keyed by <see cref="SourceKey"/>; see the other form.</summary>
    public static Dictionary<string, string> EntryRootsFor(IEnumerable<string> sources, IReadOnlyList<FileManifest.SourceEntry>? layout = null) =>
        EntryRootsFor(sources.Where(s => SourceKey(s) is not null).Select(s => (s, IsExistingFile(SourceKey(s)!))), layout);

    /// <summary>
    /// The entry each source is kept under, keyed by <see cref="SourceKey"/>: the one an earlier
    /// backup's <paramref name="layout"/> gave it, so a source keeps its name from run to run,
    /// otherwise its own folder or file name, numbered when an earlier source took that name.
    /// </summary>
    public static Dictionary<string, string> EntryRootsFor(IEnumerable<(string Path, bool IsFile)> sources, IReadOnlyList<FileManifest.SourceEntry>? layout = null)
    {
        var roots = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var taken = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var given = sources.Select(s => (s.Path, s.IsFile, Key: SourceKey(s.Path))).Where(s => s.Key is not null).ToList();

        foreach (var (_, _, key) in given)
        {
            if (roots.ContainsKey(key!)) continue;
            var kept = layout?.FirstOrDefault(e => e.Entry.Length > 0 && FileManifest.IsSafeEntry(e.Entry)
                                                   && string.Equals(SourceKey(e.Path), key, StringComparison.OrdinalIgnoreCase));
            if (kept is not null && taken.Add(kept.Entry)) roots[key!] = kept.Entry;
        }

        foreach (var (path, isFile, key) in given)
        {
            if (roots.ContainsKey(key!)) continue;
            var name = NameOf(key!, isFile);
            var candidate = name;
            for (var n = 2; !taken.Add(candidate); n++)
                candidate = $"{name} ({n})";
            roots[key!] = candidate;
        }
        return roots;
    }

    /// <summary>The last part of a source's path; a drive root is its letter.</summary>
    private static string NameOf(string key, bool isFile)
    {
        var parts = key.Split(['\\', '/'], StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length == 0) return "_";
        var last = parts[^1];
        return !isFile && last.Length == 2 && last[1] == ':' ? last[..1].ToUpperInvariant() : SafeSegment(last);
    }

    private static bool IsExistingFile(string path)
    {
        try { return File.Exists(path); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return false; }
    }

    private static string Trimmed(string full)
    {
        var trimmed = full.TrimEnd('\\', '/');
        return trimmed.Length == 0 ? full : trimmed;
    }
}
