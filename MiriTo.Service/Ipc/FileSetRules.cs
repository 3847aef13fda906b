using MiriTo.Contracts;
using MiriTo.Core.Util;
using MiriTo.Engine.Files;

namespace MiriTo.Service.Ipc;

/// <summary>
/// What may be saved on a file set's behalf.
///
/// The file agent runs as the service (SYSTEM), so a set's sources are read with its rights.
/// These checks keep a saved set to a shape the engine can run.
/// </summary>
public static class FileSetRules
{
    /// <summary>
    /// The most sources a set may have. A larger set should name the folders that hold them
    /// instead.
    /// </summary>
    public const int MaxSources = 64;

    /// <summary>
    /// Bring a file set's own shape to what it means. A job that is not a file set is left
    /// untouched, and the server is this machine rather than what the caller sent: file sets are
    /// one machine's by construction. The SQL-only switches are turned off.
    /// </summary>
    public static void Normalise(JobDto job)
    {
        // Normalise is a no-op for anything but a file set, so SQL jobs keep their own server,
        // databases and switches.
        if (!job.IsFileJob) return;

        FileSetDto files = job.Files;
        // A blank or whitespace-only name becomes "Files", so Problem's dot-only test only meets
        // names a caller actually typed.
        files.Name = string.IsNullOrWhiteSpace(files.Name) ? "Files" : files.Name.Trim();

        // Trimmed rather than kept as typed: a stray quote or trailing space would otherwise
        // name a folder the set never meant.
        files.Sources = files.Sources.Select(s => s.Trim().Trim('"')).Where(s => s.Length > 0)
            .Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        // Excludes are trimmed but not unquoted, unlike sources; duplicates differing only in case
        // collapse to the first one seen.
        files.Excludes = files.Excludes.Select(s => s.Trim()).Where(s => s.Length > 0)
            .Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        // The account name is trimmed; a typed password is left as given, spaces and all.
        files.ShareUser = files.ShareUser.Trim();
        // Keep days outside 0..3650 are pulled to the nearer end, so -5 becomes 0 and 9999 becomes
        // 3650 rather than refusing the save.
        files.MirrorKeepDays = Math.Clamp(files.MirrorKeepDays, 0, 3650);

        // The one name a set always holds: the group the engine reports progress under.
        job.Databases = [files.Name];
        job.AvailableDatabases = [];
        // Whatever server the caller sent is overwritten with this machine's name.
        job.Connection.Server = Environment.MachineName;
        job.ProtectNewDatabases = false;          // A set has no store to notice arriving
        job.BackupServerObjects = false;          // Server-level SQL scripting is SQL-only
        job.Schedule.LogEnabled = false;          // A log backup is SQL-only schedule
    }

    /// <summary>
    /// What stops a set from being one the engine will run, or "" when it may be saved.
    /// A job that is not a file set is never held against any of this.
    ///
    /// A set that reads MiriTo's own data folder would bury the catalogue among its archives,
    /// and a source that is not a full path is resolved against whatever directory the service
    /// happens to hold, so neither is allowed.
    /// </summary>
    public static string Problem(JobDto job)
    {
        // A non-file job always passes here; its rules are checked elsewhere.
        if (!job.IsFileJob) return "";
        FileSetDto files = job.Files;

        // The length is tested after Normalise has trimmed, so surrounding spaces do not count
        // toward the 100.
        if (files.Name.Length > 100)
            return "Give the file set a shorter name (100 characters at most).";

        // A name made only of dots and spaces ("..") is not a folder of its own.
        if (files.Name.Length > 0 && files.Name.All(c => c == ' ' || c == '.'))
            return "Give the file set a name with at least one letter or digit in it: a name made " +
                "only of dots is not a folder of its own.";

        if (files.Sources.Count > MaxSources)
            return $"A file set can hold {MaxSources} sources at most. Add the folders that " +
                "contain them instead.";

        // Both sides are made full and stripped of a trailing backslash, so "C:\Data\" and
        // "C:\Data" compare equal and the "\\" suffix stops "C:\DataX" matching "C:\Data".
        string data = Path.GetFullPath(Paths.Root).TrimEnd('\\', Path.DirectorySeparatorChar);
        foreach (string s in files.Sources)
        {
            // Checked before GetFullPath: a relative path such as "Data" would otherwise resolve
            // against the current directory and pass.
            if (!Path.IsPathFullyQualified(s))
                return $"\"{s}\" is not a full path. Use a path such as D:\\Data or " +
                    @"\\server\share\folder.";

            string source = Path.GetFullPath(s).TrimEnd('\\', Path.DirectorySeparatorChar);
            if (source.Equals(data, StringComparison.OrdinalIgnoreCase) ||
                source.StartsWith(data + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                return "MiriTo's own data folder cannot be a source.";
        }

        // The service runs as SYSTEM, which most shares refuse, so a share needs an account.
        if (files.Sources.Any(s => s.StartsWith("\\\\", StringComparison.Ordinal)) &&
            files.ShareUser.Length == 0)
            return "Sources on a share need an account to read them as: the service runs as " +
                "SYSTEM, which most shares refuse.";

        // Only mirrors are held to the destination rules below; zip-archive sets may use any
        // enabled destination.
        if (files.IsMirror)
        {
            // A mirror is kept in a folder: a local path or a network share. Only an enabled
            // destination is asked.
            DestinationDto? unkept = job.Destinations.FirstOrDefault(d => d.Enabled &&
                !FileMirror.Supports(d.Kind));
            if (unkept != null)
                return $"A mirror is kept in a local folder or on a network share, and " +
                    $"{unkept.DisplayName} is neither. Remove it, or keep this job as zip archives.";

            // A mirror removes what its source does not have, so no source may lie inside the
            // destination or the folder the mirror is kept in (FileMirror.RootFor).
            foreach (DestinationDto destination in job.Destinations
                .Where(d => d.Enabled && !string.IsNullOrWhiteSpace(d.Target)))
            {
                // Both the destination itself and the folder the mirror is written to are tested,
                // since either being an ancestor of a source lets the mirror delete source files.
                string kept = Path.GetFullPath(destination.Target).TrimEnd('\\', Path.DirectorySeparatorChar);
                string keep = Path.GetFullPath(FileMirror.RootFor(destination.Target, files))
                    .TrimEnd('\\', Path.DirectorySeparatorChar);
                foreach (string s in files.Sources)
                {
                    string source = Path.GetFullPath(s).TrimEnd('\\', Path.DirectorySeparatorChar);
                    // Inside counts equality too, so a source that is exactly the destination
                    // folder is refused.
                    if (Inside(source, kept) || Inside(source, keep))
                        return $"{s} is inside the mirror's destination {destination.Target}. " +
                            "A mirror removes what the source does not have, so a source inside " +
                            "it could be emptied. Choose another destination folder.";
                }
            }
        }

        // An empty string is the only "may be saved" answer; callers test for it rather than null.
        return "";
    }

    /// <summary>Whether a path is the folder itself or lies anywhere beneath it.</summary>
    private static bool Inside(string path, string folder) =>
        path.Equals(folder, StringComparison.OrdinalIgnoreCase) ||
        path.StartsWith(folder + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Whether an edited set may keep its stored share password without the password being typed
    /// again. When the shares a set reads or the account it reads them as have changed, the
    /// stored password is not sent to them and the save is refused until it is entered again.
    /// Returns the refusal to show, or "" when the save may go ahead.
    /// </summary>
    public static string ShareCredentialProblem(JobDto job, JobDto? previous, bool hasStoredPassword)
    {
        // Nothing to protect unless both versions are file sets and a password is already stored;
        // a new set or a first password always passes.
        if (!job.IsFileJob || previous == null || !previous.IsFileJob || !hasStoredPassword)
            return "";

        // A password was typed, so it is what the row's shares will run under.
        if (job.Files.SharePassword != null) return "";

        // The account and the shares it reads, in no particular order.
        static string Key(FileSetDto set) =>
            set.ShareUser.ToLowerInvariant() + "|" +
            string.Join("|", set.Sources.Select(s => FileSetScanner.ShareRoot(s))
                .OfType<string>().Select(s => s.ToLowerInvariant()).Distinct().Order());

        // Sources that are not on a share drop out via OfType, so adding or removing a local
        // folder never forces the password to be retyped; reordering shares or changing their case
        // does not either.
        return Key(job.Files) == Key(previous.Files) ? ""
            : "The shares or the account changed, so the saved share password is not sent to " +
              "them. Enter the password again.";
    }
}
