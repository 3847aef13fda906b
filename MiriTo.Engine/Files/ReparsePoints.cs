using System.Runtime.InteropServices;

namespace MiriTo.Engine.Files;

/// <summary>
/// Recognition of NTFS reparse points — symbolic links, directory junctions, mounted volumes and cloud placeholders — and of which of them
/// stand for another named entity rather than being handled by a file-system filter.
/// </summary>
public static class ReparsePoints
{
    /// <summary>The name-surrogate bit of a reparse tag.</summary>
    /// <remarks>If this bit is set, the reparse point represents another named entity in the system, as links, junctions and mount points do.</remarks>
    public const uint NameSurrogateBit = 0x20000000;

    /// <summary>INVALID_HANDLE_VALUE, what FindFirstFileW returns when it finds nothing.</summary>
    private static readonly nint InvalidHandle = new(-1);

    /// <summary>
    /// Links, junctions and mount points carry this bit; placeholders and other filter-handled tags
    /// do not, so they are not taken for links.
    /// </summary>
    public static bool IsNameSurrogate(uint tag) => (tag & NameSurrogateBit) != 0;

    /// <summary>
    /// Whether an entry is a link, taken from the attributes an enumeration of its folder has already read. Unreadable attributes
    /// count as no link; a reparse point whose tag cannot be read counts as one.
    /// </summary>
    public static bool IsLink(FileSystemInfo item)
    {
        // The attributes come from the enumeration's cached data, so no further read of the file
        // system is made for entries that are no reparse point.
        try { if (!item.Attributes.HasFlag(FileAttributes.ReparsePoint)) return false; }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return false; }
        return IsNameSurrogateOrUnknown(item.FullName);
    }

    /// <summary>
    /// Whether a path itself is a reparse point — and a <see cref="IsNameSurrogate"/> one at that — asked with its own attributes, which is one extra read, so reach for this only with a single path in hand.
    /// </summary>
    /// <remarks>
    /// A path that is already gone is not a link. Anything else that cannot be asked about counts as a link, so that not knowing whether
    /// something is a link never green-lights acting on it.
    /// </remarks>
    public static bool IsLink(string path)
    {
        FileAttributes attributes;
        try { attributes = File.GetAttributes(path); }
        catch (Exception ex) when (ex is FileNotFoundException or DirectoryNotFoundException) { return false; }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException) { return true; }
        return attributes.HasFlag(FileAttributes.ReparsePoint) && IsNameSurrogateOrUnknown(path);
    }

    /// <summary>
    /// The first symbolic link, directory junction or mounted volume among the folders from <paramref name="path"/> up to
    /// <paramref name="root"/> — the root included only when <paramref name="includeRoot"/> is set — or null when there is none.
    /// When <paramref name="path"/> is not inside <paramref name="root"/> at all, <paramref name="path"/> itself is returned.
    /// </summary>
    /// <remarks>
    /// A root given as a drive (<c>D:</c>) is checked as <c>D:\</c>.
    /// </remarks>
    public static string? FirstLinkBetween(string root, string path, bool includeRoot = false)
    {
        var rootFull = Path.GetFullPath(root).TrimEnd('\\', Path.DirectorySeparatorChar);
        var pathFull = Path.GetFullPath(path).TrimEnd('\\', Path.DirectorySeparatorChar);

        // The trailing separator on the prefix keeps D:\data from counting as inside D:\da.
        if (!pathFull.Equals(rootFull, StringComparison.OrdinalIgnoreCase) &&
            !pathFull.StartsWith(rootFull + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
            return pathFull;

        // The stop test is the folder's length, not a spelling comparison, because the comparison is case-insensitive while folders on a
        // case-sensitive system are not: \\Host\Share and \\host\share compare equal yet are two folders, so equal spellings cannot be what
        // establishes that the walk has reached the root.
        for (var current = pathFull; current != null && current.Length > rootFull.Length; current = Path.GetDirectoryName(current))
            if (IsLink(current)) return current;

        // A drive root trimmed to "D:" is checked as "D:\", since "D:" alone names that drive's
        // current folder.
        return includeRoot && IsLink(rootFull.EndsWith(':') ? rootFull + "\\" : rootFull) ? rootFull : null;
    }

    /// <summary>The reparse tag of a path — 0 when Windows does not report it as a reparse point — or null when it cannot be found, is a drive root, is a file name pattern, or this is not Windows.</summary>
    public static uint? TagOf(string path)
    {
        if (!OperatingSystem.IsWindows()) return null;
        var trimmed = Path.GetFullPath(path).TrimEnd('\\');
        // FindFirstFileW treats * and ? as wildcards and gives no entry for a drive root, so
        // neither can be asked about by name here.
        if (trimmed.EndsWith(':') || Path.GetFileName(trimmed).IndexOfAny(['*', '?']) >= 0) return null;

        var handle = FindFirstFileW(trimmed, out var data);
        if (handle == InvalidHandle) return null;

        // Only the data of the first match is needed, so the search handle is closed at once.
        FindClose(handle);
        // For a reparse point FindFirstFileW puts the reparse tag in dwReserved0; for anything
        // else that field has no meaning, so 0 is returned.
        return (data.dwFileAttributes & (uint)FileAttributes.ReparsePoint) != 0 ? data.dwReserved0 : 0;
    }

    /// <summary>
    /// Whether a path that Windows says is a reparse point is a name surrogate; when its tag cannot be read, it counts as one.
    /// </summary>
    private static bool IsNameSurrogateOrUnknown(string path) => TagOf(path) is { } tag ? IsNameSurrogate(tag) : true;

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern nint FindFirstFileW(string fileName, out Win32FindData data);

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct Win32FindData
    {
        public uint dwFileAttributes;
        public System.Runtime.InteropServices.ComTypes.FILETIME ftCreationTime;
        public System.Runtime.InteropServices.ComTypes.FILETIME ftLastAccessTime;
        public System.Runtime.InteropServices.ComTypes.FILETIME ftLastWriteTime;
        public uint nFileSizeHigh;
        public uint nFileSizeLow;
        /// <summary>
        /// Field order and sizes must match WIN32_FIND_DATAW exactly, or dwReserved0 would be read
        /// from the wrong offset.
        /// </summary>
        public uint dwReserved0;
        public uint dwReserved1;
        /// <summary>
        /// MAX_PATH characters, as the native structure fixes it.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
        public string cFileName;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 14)]
        public string cAlternateFileName;
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool FindClose(nint handle);
}
