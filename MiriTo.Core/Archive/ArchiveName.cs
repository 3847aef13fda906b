using System.Globalization;
using System.Text.RegularExpressions;

namespace MiriTo.Core.Archive;

/// <summary>
/// Parses the file name out of a stored archive path.
///
/// The name is the one thing every backend has. Anything that needs to reason about what
/// was backed up, and when, should read it from here rather than assuming it knows the
/// layout.
/// </summary>
public sealed partial class ArchiveName
{
    public required string Path { get; init; }
    public required string Database { get; init; }

    /// <summary>UTC, taken from the name rather than the file's modified time — a copied
    /// or restored archive keeps its name but not its original timestamp.</summary>
    public required DateTime TakenAt { get; init; }

    /// <summary>"full", "diff" or "log", lower-cased.</summary>
    public required string Kind { get; init; }

    /// <summary>
    /// Returns null, rather than throwing, for any name that does not follow the pattern. Callers
    /// can skip foreign files in a folder.
    /// </summary>
    public static ArchiveName? Parse(string path)
    {
        // Only the final file name is matched, so the directory part of the path can contain
        // underscores or digits without affecting the result.
        var match = Pattern().Match(System.IO.Path.GetFileName(path));
        if (!match.Success) return null;

        // The regex guarantees only digit counts. TryParseExact also rejects impossible calendar
        // values such as month 13 or hour 25, and those names return null.
        if (!DateTime.TryParseExact(match.Groups["date"].Value + match.Groups["time"].Value,
                "yyyyMMddHHmmss", CultureInfo.InvariantCulture, DateTimeStyles.None, out var takenAt))
            return null;

        return new ArchiveName
        {
            Path = path,
            Database = match.Groups["db"].Value,
            TakenAt = takenAt,
            Kind = match.Groups["kind"].Value.ToLowerInvariant(),
        };
    }

    // The optional (_\d+) trailer is a numeric counter that keeps several copies of the
    // same kind and time distinct. Names without it still match.
    [GeneratedRegex(@"^(?<db>.+)_(?<date>\d{8})_(?<time>\d{6})_(?<kind>full|diff|log)(_\d+)?\.zip$",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex Pattern();
}
