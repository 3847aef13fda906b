using System.Globalization;
using System.Text;
using MiriTo.Contracts;

namespace MiriTo.Core.Util;

/// <summary>
/// How a backup is laid out on the destination: a folder, built from a template of
/// MiriTo's variables, above the archive's own name.
///
/// Every expanded segment is passed through Paths.SafeFileName, and a segment made of
/// dots only is replaced, so no segment can escape its folder. _mirito is reserved
/// because MiriTo uses that folder on every destination.
/// </summary>
public static class RemoteLayout
{
    /// <summary>The layout used when none is given or the given one cannot be used.</summary>
    public const string Default = "{job}/{database}";

    /// <summary>Folder depth MiriTo offers at most.</summary>
    public const int MaxDepth = 6;

    private const string DestinationSidecarFolder = "_mirito";

    /// <summary>Why the layout cannot be used, or an empty string when it can. Written for the
    /// screen that asks, so it names the problem instead of describing a regex.</summary>
    public static string Problem(string? layout)
    {
        // An empty or blank layout is not a problem: Folder falls back to the default for it.
        if (string.IsNullOrWhiteSpace(layout)) return "";

        // Backslashes count as separators too, so every check below sees one kind of slash.
        string folder = layout.Replace('\\', '/');
        if (folder.StartsWith('/') || folder.Contains(':'))
            return "Write the layout relative to the destination — no drive letter and no leading slash.";

        // Index of the unclosed {, or -1. Tokens never nest, so a second { before a } is an error.
        int open = -1;
        for (int i = 0; i < folder.Length; i++)
        {
            if (folder[i] == '{') { if (open >= 0) return "A { is opened twice without being closed."; open = i; }
            else if (folder[i] == '}')
            {
                if (open < 0) return "A } has no matching {.";
                string token = folder[open..(i + 1)];
                // Tokens match case-insensitively, so {mm} passes here and Expand gives it the
                // same month as {MM}.
                if (!Variables.Any(v => v.Token.Equals(token, StringComparison.OrdinalIgnoreCase)))
                    return $"{token} is not a variable MiriTo knows. Use one of: {string.Join(" ", Variables.Select(v => v.Token))}";
                open = -1;
            }
        }
        if (open >= 0) return "A { is never closed.";

        // Empty and blank segments are dropped before counting, so "a//b/ " is two folders deep.
        string[] segments = folder.Split('/', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        if (segments.Length > MaxDepth) return $"At most {MaxDepth} folders deep, so the rescue tool can still find every archive.";
        // Only the first segment is reserved; _mirito deeper down is an ordinary folder.
        if (segments.Length > 0 && segments[0].Equals(DestinationSidecarFolder, StringComparison.OrdinalIgnoreCase))
            return "_mirito is MiriTo's own folder on every destination; choose another name.";
        return "";
    }

    /// <summary>The layout expanded into folder segments, each one path-safe. An unusable
    /// layout falls back to the default rather than producing gibberish (see Problem).</summary>
    public static string Folder(string? layout, LayoutValues values)
    {
        // Any layout Problem rejects is replaced whole by Default, never partly expanded.
        string folder = string.IsNullOrWhiteSpace(layout) || Problem(layout).Length > 0 ? Default : layout.Replace('\\', '/');
        var parts = new List<string>();
        foreach (string raw in folder.Split('/', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            // SafeFileName runs after expansion, so a value carrying a slash cannot add a segment.
            string segment = Paths.SafeFileName(Expand(raw, values));
            // A value of "." would walk out of the destination.
            if (segment.All(c => c == '.')) segment = "_";
            // A segment that expands to nothing still stays, becoming whatever SafeFileName makes
            // of an empty string.
            parts.Add(segment);
        }
        return string.Join('/', parts);
    }

    /// <summary>The destination-relative path for a named archive: layout folder, then
    /// archive name. When the layout expands to no folder, the bare name.</summary>
    public static string RemotePath(string? layout, LayoutValues values, string archiveName)
    {
        string folder = Folder(layout, values);
        // A layout whose segments all drop away leaves the archive at the destination root.
        return folder.Length == 0 ? archiveName : folder + "/" + archiveName;
    }

    public static readonly IReadOnlyList<(string Token, string Meaning)> Variables =
    [
        ("{job}", "the backup job's name"),
        ("{database}", "the database"),
        ("{machine}", "this computer's name"),
        ("{server}", "the database server, without the port"),
        ("{engine}", "SqlServer, MySql, PostgreSql…"),
        ("{type}", "full, diff or log"),
        ("{yyyy}", "year"), ("{MM}", "month, 01–12"), ("{dd}", "day of the month, 01–31"),
    ];

    /// <summary>DbEngine's own name as its folder name.</summary>
    public static string EngineFolderName(DbEngine engine) => engine.ToString();

    /// <summary>The server as its folder name: host only (the port already separates
    /// instances, and a colon is not path-legal), with any named instance's separator
    /// made legal too.</summary>
    public static string ServerFolderName(string server)
    {
        string host = server.Trim();
        int comma = host.IndexOf(',');
        if (comma >= 0) host = host[..comma];                 // host,port
        // Exactly one colon means host:port. More than one is left alone, since a bare IPv6
        // address has several.
        if (host.Count(c => c == ':') == 1) host = host[..host.IndexOf(':')]; // host:port
        // Only the first backslash pattern matters here; any colon kept above is left for
        // SafeFileName to handle.
        return host.Replace('\\', '_');                       // host\instance → host_instance
    }

    /// <summary>Expands one folder segment's variables. Expanded values may carry any
    /// character; SafeFileName runs over the whole segment on the way out.</summary>
    private static string Expand(string segment, LayoutValues v)
    {
        var sb = new StringBuilder();
        int i = 0;
        while (i < segment.Length)
        {
            // Text outside braces is copied as written; an unmatched { copies the rest of the
            // segment literally.
            int open = segment.IndexOf('{', i);
            if (open < 0) { sb.Append(segment, i, segment.Length - i); break; }
            int close = segment.IndexOf('}', open);
            if (close < 0) { sb.Append(segment, i, segment.Length - i); break; }

            sb.Append(segment, i, open - i);
            string token = segment[(open + 1)..close];
            // Lower-casing makes {MM} and {mm} both "mm", so both give the month, never minutes.
            string value = token.ToLowerInvariant() switch
            {
                "job" => v.Job,
                "database" => v.Database,
                "machine" => v.Machine,
                "server" => v.Server,
                "engine" => v.Engine,
                "type" => v.Kind switch { BackupKind.Differential => "diff", BackupKind.TransactionLog => "log", _ => "full" },
                "yyyy" => v.Local.ToString("yyyy", CultureInfo.InvariantCulture),
                "mm" => v.Local.ToString("MM", CultureInfo.InvariantCulture),
                "dd" => v.Local.ToString("dd", CultureInfo.InvariantCulture),
                _ => "",    // Problem() has already rejected unknown tokens
            };
            sb.Append(value);
            i = close + 1;
        }
        return sb.ToString();
    }
}
