using System.IO;
using System.IO.Compression;
using System.Text.Json;
using System.Text.Json.Serialization;
using MiriTo.Core.Util;

namespace MiriTo.Engine.Files;

/// <summary>
/// The list of every file a file backup holds — what it is, where it came from, when it
/// changed and how long it is — kept as <c>mirito-manifest.json</c>.
/// <para>
/// That is what lets the files be browsed and found by name without unpacking any of it.
/// </para>
/// </summary>
public sealed class FileManifest
{
    public const string EntryName = "mirito-manifest.json";
    public const string FormatId = "mirito-files/1";
    public const string DifferentialFormatId = "mirito-files/2";

    /// <summary>On a <see cref="FileEntry.In"/>: the file is part of the backup's base.</summary>
    public const string InBaseMarker = "base";

    private static readonly JsonSerializerOptions Options = new()
    {
        WriteIndented = false,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
    };

    [JsonPropertyName("format")] public string Format { get; set; } = FormatId;
    /// <summary>The job the backup belongs to.</summary>
    [JsonPropertyName("job")] public string Job { get; set; } = "";
    /// <summary>One run of the job. A differential belongs to the same set as the base.</summary>
    [JsonPropertyName("set")] public string Set { get; set; } = "";
    [JsonPropertyName("machine")] public string Machine { get; set; } = "";
    /// <summary>full, differential or incremental.</summary>
    [JsonPropertyName("kind")] public string Kind { get; set; } = "full";
    [JsonPropertyName("createdUtc")] public DateTime CreatedUtc { get; set; }
    [JsonPropertyName("token")] public string Token { get; set; } = "";

    [JsonPropertyName("base")] public BaseEntry? Base { get; set; }

    /// <summary>
    /// The distinct access lists of the backup — what a <see cref="FileEntry.Permissions"/>
    /// index is looked up in. Kept once instead of being written against every one of many
    /// files that have the same access.
    /// </summary>
    [JsonPropertyName("acl")] public List<string>? Permissions { get; set; }

    /// <summary>
    /// The folders that hold access of their own, each with an index into
    /// <see cref="Permissions"/>.
    /// </summary>
    [JsonPropertyName("folderAcl")] public Dictionary<string, int>? FolderPermissions { get; set; }

    /// <summary>The access an entry holds, resolved through <see cref="Permissions"/>.</summary>
    public string? PermissionAt(int? index) =>
        index is { } i && Permissions is { } all && i >= 0 && i < all.Count ? all[i] : null;

    [JsonPropertyName("sources")] public List<SourceEntry> Sources { get; set; } = new();
    [JsonPropertyName("files")] public List<FileEntry> Files { get; set; } = new();
    /// <summary>Folders, so that empty ones are kept too.</summary>
    [JsonPropertyName("folders")] public List<string> Folders { get; set; } = new();
    [JsonPropertyName("skipped")] public List<SkippedEntry> Skipped { get; set; } = new();
    public long TotalBytes => Files.Sum(f => f.Size);

    public async Task WriteAsync(Stream target, CancellationToken ct) =>
        await JsonSerializer.SerializeAsync(target, this, Options, ct).ConfigureAwait(false);

    public static async Task<FileManifest> ReadAsync(Stream source, CancellationToken ct)
    {
        // JSON null deserializes to null, which is turned into the same InvalidDataException that
        // LoadAsync treats as an absent copy.
        var manifest = await JsonSerializer.DeserializeAsync<FileManifest>(source, Options, ct)
                       .ConfigureAwait(false)
                       ?? throw new InvalidDataException("The backup's file list is empty.");
        // Both the full and differential formats are accepted; any other id is refused rather than
        // read as a possibly different shape.
        if (manifest.Format != FormatId && manifest.Format != DifferentialFormatId)
            throw new InvalidDataException("The backup's file list is in a format this version does not read (" + manifest.Format + ").");
        return manifest;
    }

    /// <summary>
    /// The source an entry came from — longest path first, so a folder loses to a file chosen
    /// inside it. Null for the loose roots the engine groups files under itself.
    /// </summary>
    public SourceEntry? SourceOf(string entry)
    {
        // Sources are tried longest entry first, so a file chosen inside a chosen folder wins over
        // the folder.
        foreach (var source in Sources.OrderByDescending(s => s.Entry.Length))
        {
            // An empty-entry source can't be a prefix of anything meaningful and is skipped.
            if (source.Entry.Length == 0) continue;
            if (entry.Equals(source.Entry, StringComparison.OrdinalIgnoreCase)) return source;
            // Only folder sources claim descendants; a file source matches just its exact entry.
            if (!source.IsFile && entry.StartsWith(source.Entry + "/", StringComparison.OrdinalIgnoreCase))
                return source;
        }
        return null;
    }

    /// <summary>
    /// The entry path a path points at in this backup's layout, whatever spelling it was
    /// given in.
    ///
    /// A path in the legacy layout, or a live path on disk, is converted to the layout this
    /// manifest keeps. This is for matching against an entry — never for working out where to
    /// read the backup from, which needs the path exactly as it was chosen.
    /// </summary>
    public string ToEntryPath(string raw)
    {
        // Surrounding quotes are dropped, so a pasted "C:\Docs" works. The untidied path goes to
        // LegacyFormOfLivePath, which gets the spelling as given.
        var path = raw.Trim().Trim('"');
        var tidy = path.Replace('\\', '/');
        while (tidy.Contains("//", StringComparison.Ordinal))
            tidy = tidy.Replace("//", "/", StringComparison.Ordinal);
        tidy = tidy.Trim('/');

        var legacy = FileSelection.LegacyFormOfLivePath(path);
        if (legacy is null)
        {
            // A path already under a source's entry is in this layout, and is returned unchanged.
            if (Sources.Any(s => s.Entry.Length > 0 && Under(tidy, s.Entry)))
                return tidy;
            legacy = tidy;
        }

        // Each source is answered with that source's own place and whether it is a file or a
        // folder, the way the backup recorded it.
        foreach (var source in Sources.Where(s => s.Entry.Length > 0)
                     .OrderByDescending(s => s.Path.Length)) // the longest first, so a folder claims before one inside it
        {
            string legacyEntry;
            // A source path that can't be resolved on this machine is skipped instead of failing
            // the whole lookup.
            try { legacyEntry = source.IsFile ? LegacyFileEntry(source.Path) : FileSelection.LegacyEntryRootFor(source.Path); }
            catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException) { continue; }
            if (Under(legacy, legacyEntry))
                return source.Entry + legacy[legacyEntry.Length..];
        }
        // As a last resort, the roots the current layout rules would give each source are matched,
        // for paths written in that layout by another backup.
        var entryRoots = FileSelection.EntryRootsFor(Sources.Select(s => (s.Path, s.IsFile)));
        foreach (var source in Sources.Where(s => s.Entry.Length > 0))
        {
            var key = FileSelection.SourceKey(source.Path);
            if (key is not null && entryRoots.TryGetValue(key, out var sourceEntry) && Under(tidy, sourceEntry))
                return source.Entry + tidy[sourceEntry.Length..];
        }
        // A path no source claims is returned tidied but otherwise unchanged.
        return tidy;
    }

    /// <summary>The place of the file a file source names — its folder, holding the old entry's name for it.</summary>
    private static string LegacyFileEntry(string path) =>
        FileSelection.LegacyEntryRootFor(Path.GetDirectoryName(Path.GetFullPath(path))!)
        + "/" + FileSelection.SafeSegment(Path.GetFileName(path));

    private static bool Under(string path, string root) =>
        path.Equals(root, StringComparison.OrdinalIgnoreCase) ||
        path.StartsWith(root + "/", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// A translator from an entry's place in one backup to its place in another — the entry
    /// as it is when both lay out their sources the same way. Sources are matched by their
    /// key, the longest first.
    /// </summary>
    public static Func<string, string> Translator(FileManifest from, FileManifest to)
    {
        var map = new List<(string From, string To)>();
        foreach (var source in from.Sources)
        {
            if (source.Entry.Length == 0) continue;
            var key = FileSelection.SourceKey(source.Path);
            if (key is null) continue;
            var to_ = to.Sources.FirstOrDefault(s => s.Entry.Length > 0 &&
                string.Equals(FileSelection.SourceKey(s.Path), key, StringComparison.OrdinalIgnoreCase));
            // Sources whose entries already match need no mapping; if none differ, the translator
            // returns entries unchanged.
            if (to_ is not null && !to_.Entry.Equals(source.Entry, StringComparison.OrdinalIgnoreCase))
                map.Add((source.Entry, to_.Entry));
        }
        if (map.Count == 0)
            return entry => entry;
        // Longest prefixes are tried first so a nested source maps before the folder that contains
        // it.
        map = map.OrderByDescending(m => m.From.Length).ToList();
        return entry =>
        {
            foreach (var (from_, to_) in map)
                if (Under(entry, from_))
                    return to_ + entry[from_.Length..];
            return entry;
        };
    }

    /// <summary>
    /// The path a file was backed up from — joined onto the source it came under. Null for an
    /// entry that is not safe, has no source, or would land outside its source.
    /// </summary>
    public string? OriginalPathOf(string entry)
    {
        // Unsafe entries and entries with no source, or a source with an empty path, never produce
        // a disk path.
        if (!IsSafeEntry(entry) || SourceOf(entry) is not { Path.Length: > 0 } s)
            return null;
        // A file source, or the source's own entry, maps straight to the path as chosen.
        if (s.IsFile || entry.Equals(s.Entry, StringComparison.OrdinalIgnoreCase))
            return s.Path;

        string b;
        try
        {
            b = Path.GetFullPath(s.Path).TrimEnd('\\', Path.DirectorySeparatorChar);
        }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
        {
            return null;
        }
        // Skipping the entry plus its slash leaves the part below the source, with its separators
        // turned to this system's ones.
        var rest = entry[(s.Entry.Length + 1)..].Replace('/', Path.DirectorySeparatorChar);

        string combined;
        try { combined = Path.GetFullPath(b + Path.DirectorySeparatorChar + rest); }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
        { return null; }

        // After resolving, the result must still start with the source folder plus a separator;
        // anything that resolved outside it gives null.
        return combined.StartsWith(b + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) ? combined : null;
    }

    /// <summary>
    /// Whether an entry path can be answered for: relative, with no segment that could name
    /// another drive, climb out of the folder, or be a legacy device name.
    /// </summary>
    public static bool IsSafeEntry(string entry)
    {
        if (string.IsNullOrEmpty(entry)) return false;
        foreach (var segment in entry.Split('/'))
        {
            // Empty segments reject leading, trailing and doubled slashes; "." and ".." could
            // climb out of the source.
            if (segment.Length == 0 || segment == "." || segment == "..") return false;
            // A colon could name a drive or stream, a backslash is a second separator, and control
            // characters are refused.
            if (segment.Contains(':') || segment.Contains('\\') || segment.Any(c => c < 0x20)) return false;
            if (IsDevice(segment)) return false;
        }
        return true;
    }

    private static bool IsDevice(string segment)
    {
        // Only the part before the first dot counts, with trailing spaces trimmed, so "con.txt"
        // and "NUL " are both caught.
        var name = segment.Split('.')[0].TrimEnd(' ').ToUpperInvariant();
        return name is "CON" or "PRN" or "AUX" or "NUL" or "CONIN$" or "CONOUT$"
               || (name.Length == 4 && (name.StartsWith("COM", StringComparison.Ordinal)
                                        || name.StartsWith("LPT", StringComparison.Ordinal))
                   && name[3] is >= '1' and <= '9');
    }

    public sealed class BaseEntry
    {
        /// <summary>The snapshot the differential chains on.</summary>
        [JsonPropertyName("token")] public string Token { get; set; } = "";
        /// <summary>The archive the base's own files are in.</summary>
        [JsonPropertyName("archive")] public string Archive { get; set; } = "";
        [JsonPropertyName("createdUtc")] public DateTime CreatedUtc { get; set; }
    }

    public sealed class SourceEntry
    {
        /// <summary>The path the user chose, as typed.</summary>
        [JsonPropertyName("path")] public string Path { get; set; } = "";
        /// <summary>Where its files sit in the backup's layout.</summary>
        [JsonPropertyName("entry")] public string Entry { get; set; } = "";
        [JsonPropertyName("file")] public bool IsFile { get; set; }
    }

    public sealed class FileEntry
    {
        private byte[]? _hash;
        private string? _hashText;

        /// <summary>Where the file sits in the backup's layout — root/source/....</summary>
        [JsonPropertyName("e")] public string Entry { get; set; } = "";
        [JsonPropertyName("s")] public long Size { get; set; }
        [JsonPropertyName("m")] public DateTime ModifiedUtc { get; set; }
        [JsonPropertyName("a")] public int Attributes { get; set; }

        [JsonPropertyName("h")]
        public string Sha256
        {
            // Digests kept as bytes are written out as lowercase hex, so an uppercase digest read
            // in comes back out lowercase.
            get => _hash is { } bytes ? Convert.ToHexString(bytes).ToLowerInvariant()
                   : _hashText ?? "";
            // A 64-character hex digest is kept as its bytes, anything else as the text it was
            // read as, and each is written back out the way it was read.
            set
            {
                // Only a full 64-character hex digest is packed into bytes; an empty or odd value
                // stays text and round-trips as it was.
                if (value.Length == 64 && IsHex(value))
                {
                    _hash = Convert.FromHexString(value);
                    _hashText = null;
                }
                else
                {
                    _hash = null;
                    _hashText = value;
                }
            }
        }

        /// <summary>
        /// Take another entry's digest without going through its hex text.
        /// </summary>
        internal void ShareHashOf(FileEntry other)
        {
            // Both fields are copied, so the entry keeps the other's form, bytes or text.
            _hash = other._hash;
            _hashText = other._hashText;
        }

        private static bool IsHex(string text)
        {
            foreach (var c in text)
                if (!char.IsAsciiHexDigit(c)) return false;
            return true;
        }

        /// <summary>
        /// Present only where this backup does not hold the file — <c>base</c> for a
        /// differential's copy of the base's. Absent means this backup holds the file itself.
        /// </summary>
        [JsonPropertyName("in"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public string? In { get; set; }
        [JsonIgnore] public bool InBase => In == FileManifest.InBaseMarker;

        /// <summary>
        /// Its access — an index into <see cref="FileManifest.Permissions"/>, so a folder full
        /// of files with one set of access is written once instead of against each of them.
        /// Absent means none.
        /// </summary>
        [JsonPropertyName("p"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public int? Permissions { get; set; }
    }

    public sealed class SkippedEntry
    {
        [JsonPropertyName("p")] public string Path { get; set; } = "";
        [JsonPropertyName("why")] public string Reason { get; set; } = "";
    }
}
