using System.Diagnostics;
using MiriTo.Contracts;
using MiriTo.Core.Diagnostics;
using MiriTo.Core.Security;
using MiriTo.Core.Util;
using Microsoft.Win32;

namespace MiriTo.Engine.Providers;

/// <summary>Where the database engines' own command-line tools (mysqldump, pg_dump) are installed on THIS
/// machine, and which of several installs to recommend.
///
/// What it reports is where a tool is INSTALLED, not which server a job talks to; it never rewrites a job's
/// settings. Across several installs the candidates are ranked by where they were found and then by version -
/// see <see cref="BestMatch"/>.</summary>
public static class ToolDiscovery
{
    /// <summary>The executable whose presence defines the engine's tool folder; empty for engines that have
    /// none.</summary>
    public static string RequiredTool(DbEngine engine) => engine switch
    {
        DbEngine.MySql => Exe("mysqldump"),
        DbEngine.PostgreSql or DbEngine.AmazonRds => Exe("pg_dump"),
        _ => "",
    };

    /// <summary>The tool's file name on this system: with ".exe" on Windows only.</summary>
    private static string Exe(string tool) => OperatingSystem.IsWindows() ? tool + ".exe" : tool;

    /// <summary>Whether the engine's jobs need a folder of the engine's command-line tools.</summary>
    public static bool NeedsBinFolder(DbEngine engine) =>
        engine is DbEngine.MySql or DbEngine.PostgreSql or DbEngine.AmazonRds;

    /// <summary>The server's install folder as Firebird's installer recorded it - HKLM Firebird Project
    /// Firebird Server\Instances\DefaultInstance. Null where it is not installed.</summary>
    public static string? LocateFirebirdServer()
    {
        foreach (var key in new[]
        {
            @"SOFTWARE\Firebird Project\Firebird Server\Instances",            // 64-bit Windows
            @"SOFTWARE\WOW6432Node\Firebird Project\Firebird Server\Instances", // reaches it from 32-bit
        })
        {
            try
            {
                using var k = Registry.LocalMachine.OpenSubKey(key);
                // The value must be a string naming an existing folder; any other type or a stale
                // path moves on to the next view.
                if (k?.GetValue("DefaultInstance") is string root && Directory.Exists(root))
                    return root;
            }
            catch { /* absence is the answer */ }
        }
        return null;
    }

    /// <summary>The full path to <paramref name="tool"/>: taken from the job's tools folder when it is there,
    /// otherwise from the install <see cref="Locate"/> finds for the engine. A folder that is present but
    /// flagged by the trusted-path check is refused; the problem is logged as a warning and an
    /// <see cref="InvalidOperationException"/> is thrown. Rethrows the
    /// <see cref="FileNotFoundException"/> when the tool is found in neither place.</summary>
    public static string ResolveTool(DbEngine engine, string? binFolder, string toolName)
    {
        if (!string.IsNullOrWhiteSpace(binFolder) && Directory.Exists(binFolder))
        {
            // A flagged folder is logged and refused; no tool is resolved from it.
            var problem = TrustedPath.FolderProblem(binFolder, "The job's tools folder");
            if (problem.Length > 0) { AppLog.Warn(problem); throw new InvalidOperationException(problem); }
        }
        // A FileNotFoundException from the job's folder is the only case that falls back to the
        // discovered install; any other exception propagates.
        try { return ProcessRunner.ResolveTool(binFolder, toolName); }
        catch (FileNotFoundException)
        {
            var found = Locate(engine);
            if (found is not null)
            {
                // On Windows adds ".exe" unless the name already ends with it in any case, so
                // "pg_dump" and "pg_dump.EXE" both resolve.
                var candidate = Path.Combine(found.BinFolder,
                    toolName.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) ? toolName : Exe(toolName));
                if (File.Exists(candidate)) return candidate;
            }
            // Rethrows the original exception from the job-folder lookup, not a new one about the
            // discovered install.
            throw;
        }
    }

    /// <summary>Where the tools <paramref name="engine"/> needs are installed on this machine, or null when
    /// nothing of the engine is here.</summary>
    public static ToolLocation? Locate(DbEngine engine) => engine switch
    {
        DbEngine.MySql => LocateMySql(),
        DbEngine.PostgreSql or DbEngine.AmazonRds => LocatePostgres(),
        _ => null,
    };

    /// <summary>The tools the chosen folder gives the job <paramref name="engine"/> - null when that folder
    /// does not hold the engine's tools, which is how an override that stopped pointing anywhere says so.</summary>
    public static ToolLocation? Verify(DbEngine engine, string? binFolder)
    {
        var tool = RequiredTool(engine);
        // Engines without a required tool, and a blank folder, always give null.
        if (tool.Length == 0 || string.IsNullOrWhiteSpace(binFolder)) return null;
        // The trimmed folder is used both for the path and for the reported location, so
        // surrounding spaces never reach either.
        var exe = Path.Combine(binFolder.Trim(), tool);
        return File.Exists(exe) ? new ToolLocation(binFolder.Trim(), exe, ReadVersion(exe), "chosen folder") : null;
    }

    // ------------------------------------------------------------------------------------------ MySQL/MariaDB

    private static ToolLocation? LocateMySql()
    {
        var roots = new List<(string Folder, string Source)>();

        // Each vendor key is read in both views; a folder reported by both is tried once, because
        // BestMatch skips repeats.
        foreach (var key in new[] { @"SOFTWARE\MySQL AB", @"SOFTWARE\Monty Program AB", @"SOFTWARE\MariaDB" })
            foreach (var view in new[] { RegistryView.Registry64, RegistryView.Registry32 })
                foreach (var loc in ReadSubKeyValues(key, view, "Location", "INSTALLDIR"))
                    roots.Add((Path.Combine(loc, "bin"), "registry"));

        // The installed service's own binary folder
        foreach (var exe in ServiceExecutables("mysql", "mariadb"))
        {
            var folder = Path.GetDirectoryName(exe);
            if (folder is not null)
                roots.Add((folder, "running service"));
        }

        foreach (var pf in ProgramFilesRoots())
        {
            foreach (var hit in SubFolders(pf, "MySQL", "MySQL Server *", "bin"))
                roots.Add((hit, "Program Files"));
            foreach (var hit in SubFolders(pf, "MariaDB *", "bin"))
                roots.Add((hit, "Program Files"));
        }
        // These roots are fixed to drive C:. Both the stack folder itself and any bin under a
        // mysql* child, such as wamp64\bin\mysql\mysql8.0.31\bin, are offered.
        foreach (var stack in new[] { @"C:\xampp\mysql\bin", @"C:\wamp64\bin\mysql", @"C:\wamp\bin\mysql", @"C:\laragon\bin\mysql", @"C:\MAMP\bin\mysql\bin" })
        {
            if (Directory.Exists(stack)) roots.Add((stack, "bundled stack"));
            foreach (var hit in SubFolders(stack, "mysql*", "bin"))
                roots.Add((hit, "bundled stack"));
        }
        foreach (var hit in PathFolders())
            roots.Add((hit, "PATH"));

        return BestMatch(roots, Exe("mysqldump"));
    }

    // ---------------------------------------------------------------------------------------------- Postgres

    private static ToolLocation? LocatePostgres()
    {
        var roots = new List<(string Folder, string Source)>();

        foreach (var view in new[] { RegistryView.Registry64, RegistryView.Registry32 })
            foreach (var dir in ReadSubKeyValues(@"SOFTWARE\PostgreSQL\Installations", view, "Base Directory"))
                roots.Add((Path.Combine(dir, "bin"), "registry"));

        foreach (var exe in ServiceExecutables("postgres"))
        {
            var folder = Path.GetDirectoryName(exe);
            if (folder is not null)
                roots.Add((folder, "running service"));
        }

        foreach (var pf in ProgramFilesRoots())
        {
            foreach (var hit in SubFolders(pf, "PostgreSQL", "*", "bin"))
                roots.Add((hit, "Program Files"));
            foreach (var hit in SubFolders(pf, "EnterpriseDB", "*", "bin"))
                roots.Add((hit, "Program Files"));
        }
        foreach (var stack in new[] { @"C:\laragon\bin\postgresql", @"C:\Program Files\pgAdmin 4\runtime" })
        {
            if (Directory.Exists(stack)) roots.Add((stack, "bundled stack"));
            foreach (var hit in SubFolders(stack, "*", "bin"))
                roots.Add((hit, "bundled stack"));
        }
        foreach (var hit in PathFolders())
            roots.Add((hit, "PATH"));

        return BestMatch(roots, Exe("pg_dump"));
    }

    // ------------------------------------------------------------------------------------------- SQL Server

    /// <summary>The local SQL Server instances as SQL Server's setup recorded them in the registry, with the
    /// edition and version of each.</summary>
    public static List<SqlInstance> LocalSqlInstances()
    {
        var results = new List<SqlInstance>();
        // The registry is Windows only; elsewhere no instance is recorded.
        if (!OperatingSystem.IsWindows()) return results;
        foreach (var view in new[] { RegistryView.Registry64, RegistryView.Registry32 })
        {
            try
            {
                using var lm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view);
                using var names = lm.OpenSubKey(@"SOFTWARE\Microsoft\Microsoft SQL Server\Instance Names\SQL");
                // A view without the instance list adds nothing; the other view is still read.
                if (names is null) continue;
                foreach (var instance in names.GetValueNames())
                {
                    var sub = names.GetValue(instance)?.ToString();
                    // The 64-bit view is read first, so an instance listed in both views keeps its
                    // 64-bit setup data. Names are matched ignoring case.
                    if (sub is null || results.Any(r => r.Name.Equals(instance, StringComparison.OrdinalIgnoreCase))) continue;
                    using var setup = lm.OpenSubKey($@"SOFTWARE\Microsoft\Microsoft SQL Server\{sub}\Setup");
                    var edition = setup?.GetValue("Edition")?.ToString() ?? "";
                    var version = setup?.GetValue("Version")?.ToString() ?? "";
                    // MSSQLSERVER is the registry name SQL Server gives its default instance.
                    var display = instance.Equals("MSSQLSERVER", StringComparison.OrdinalIgnoreCase)
                        ? "Default instance" : instance;
                    results.Add(new SqlInstance(instance, display, edition, version));
                }
            }
            catch (Exception ex) when (ex is System.Security.SecurityException or UnauthorizedAccessException)
            {
                // Can't see the registry this way - no instances is the honest answer, not a guess.
            }
        }
        return results;
    }

    // ------------------------------------------------------------------------------------------------ shared

    /// <summary>0 running service, 1 registry, 2 Program Files, 3 a bundled stack, 4 PATH - a lower rank
    /// wins; later entries only win when nothing else matched.</summary>
    private static int Rank(string source) => source switch
    {
        "running service" => 0,
        "registry" => 1,
        "Program Files" => 2,
        "bundled stack" => 3,
        _ => 4,
    };

    /// <summary>The install to recommend from a set of candidate folders: each distinct folder that holds
    /// <paramref name="tool"/> takes part, the best-ranked source wins, and among equal ranks the higher
    /// version does.</summary>
    internal static ToolLocation? BestMatch(List<(string Folder, string Source)> candidates, string tool)
    {
        ToolLocation? best = null;
        Version? bestScore = null;
        // Starts above every rank, so the first existing tool is always accepted.
        var bestRank = int.MaxValue;
        var tried = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var (folder, source) in candidates)
        {
            // Folders are compared ignoring case, and a folder counts only under the source it was
            // first added with. So the order in which the roots are gathered decides its rank: a
            // bin folder found through the registry before the service scan ranks 1, not 0.
            if (string.IsNullOrWhiteSpace(folder) || !tried.Add(folder)) continue;
            var exe = Path.Combine(folder, tool);
            if (!File.Exists(exe)) continue;   // absence is the answer
            var version = ReadVersion(exe);
            // Version.TryParse needs two to four numeric parts. "16" or an empty string leaves
            // score null, and such a candidate can win only by rank or by being first.
            _ = Version.TryParse(TrimToVersion(version), out var score);
            var rank = Rank(source);
            // A lower rank always wins. At equal rank a candidate replaces the current best only
            // when its version parsed and is higher, or when the best's version did not parse.
            // Ties and unparsed versions keep the folder seen first.
            if (best is null || rank < bestRank || (rank == bestRank && score is not null && (bestScore is null || score > bestScore)))
            {
                best = new ToolLocation(folder, exe, version, source);
                bestScore = score;
                bestRank = rank;
            }
        }
        return best;
    }

    private static string ReadVersion(string exe)
    {
        try
        {
            var fvi = FileVersionInfo.GetVersionInfo(exe);
            // ProductVersion is preferred over FileVersion. With neither, only the file name is
            // returned and no version can be parsed from it.
            var product = fvi.ProductVersion ?? fvi.FileVersion ?? "";
            return string.IsNullOrWhiteSpace(product)
                ? Path.GetFileNameWithoutExtension(exe)
                : Path.GetFileNameWithoutExtension(exe) + " " + product.Trim();
        }
        catch (FileNotFoundException) { return Path.GetFileNameWithoutExtension(exe); }
    }

    /// <summary>"mysqldump Ver 8.0.36 for Win64" -> "8.0.36"; "PostgreSQL 16.2f" -> "16.2".</summary>
    private static string TrimToVersion(string text)
    {
        // Skips to the first digit, then keeps digits and dots: "pg_dump 16.2.1" -> "16.2.1",
        // "mysqldump 8.0." -> "8.0." -> "8.0" after the trim.
        var digits = new string(text.SkipWhile(c => !char.IsDigit(c)).TakeWhile(c => char.IsDigit(c) || c == '.').ToArray());
        return digits.Trim('.');
    }

    /// <summary>The direct sub-keys of one registry root, reading the named values off each.</summary>
    private static IEnumerable<string> ReadSubKeyValues(string root, RegistryView view, params string[] valueNames)
    {
        var found = new List<string>();
        // The registry is Windows only; elsewhere it holds nothing to find.
        if (!OperatingSystem.IsWindows()) return found;
        try
        {
            using var lm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view);
            using var key = lm.OpenSubKey(root);
            if (key is null) return found;
            foreach (var sub in key.GetSubKeyNames())
            {
                using var entry = key.OpenSubKey(sub);
                if (entry is null) continue;
                foreach (var name in valueNames)
                {
                    var value = entry.GetValue(name)?.ToString();
                    // Installers sometimes store paths in quotes; stripping them lets Path.Combine
                    // build a usable path.
                    if (!string.IsNullOrEmpty(value)) found.Add(value.Trim('"'));
                }
            }
        }
        catch (Exception ex) when (ex is System.Security.SecurityException or UnauthorizedAccessException) { }
        return found;
    }

    /// The image paths of the services whose names contain one of <paramref name="nameFragments"/>: the EXE
    /// each service runs.
    private static IEnumerable<string> ServiceExecutables(params string[] nameFragments)
    {
        var found = new List<string>();
        // The registry is Windows only; elsewhere it holds nothing to find.
        if (!OperatingSystem.IsWindows()) return found;
        try
        {
            // Only the 64-bit registry view is read for services.
            using var lm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
            using var services = lm.OpenSubKey(@"SYSTEM\CurrentControlSet\Services");
            if (services is null) return found;
            foreach (var serviceName in services.GetSubKeyNames())
            {
                if (!nameFragments.Any(f => serviceName.Contains(f, StringComparison.OrdinalIgnoreCase))) continue;
                using var svc = services.OpenSubKey(serviceName);
                var image = svc?.GetValue("ImagePath")?.ToString();
                if (string.IsNullOrEmpty(image)) continue;
                // A quoted path may be followed by arguments; an unquoted one ends at the first space.
                var exe = image.StartsWith('"') ? image[1..(image.IndexOf('"', 1) is > 0 and var close ? close : image.Length)] : image.Split(' ')[0];
                // Image paths often hold variables such as %SystemRoot%. The result may still name
                // a missing file; BestMatch checks existence.
                if (exe.Length > 0) found.Add(Environment.ExpandEnvironmentVariables(exe));
            }
        }
        catch (Exception ex) when (ex is System.Security.SecurityException or UnauthorizedAccessException) { }
        return found;
    }

    /// Program Files from every environment variable it appears under - native and 32-bit each name a
    /// different one, and an install can live under either.
    private static IEnumerable<string> ProgramFilesRoots()
    {
        // On a 64-bit process ProgramFiles and ProgramW6432 usually name the same folder; the
        // duplicate hits are dropped in BestMatch.
        foreach (var v in new[] { "ProgramW6432", "ProgramFiles", "ProgramFiles(x86)" })
        {
            var root = Environment.GetEnvironmentVariable(v);
            if (!string.IsNullOrWhiteSpace(root) && Directory.Exists(root))
                yield return root;
        }
    }

    /// Every folder the segments lead to beneath the root - a segment without a wildcard ("bin") matches
    /// literally, one with a wildcard ("mysql*") enumerates.
    private static IEnumerable<string> SubFolders(string root, params string[] segments)
    {
        // A missing root, or a segment that matches nothing, leaves the list empty for every later
        // segment.
        IEnumerable<string> current = !Directory.Exists(root) ? [] : [root];
        foreach (var segment in segments)
        {
            var next = new List<string>();
            foreach (var dir in current)
            {
                try
                {
                    // AddRange drains the lazy enumeration here, so access errors raised while
                    // listing are caught by this try and only that folder is skipped.
                    next.AddRange(segment.Contains('*')
                        ? Directory.EnumerateDirectories(dir, segment)
                        : Directory.Exists(Path.Combine(dir, segment)) ? [Path.Combine(dir, segment)] : []);
                }
                catch (Exception ex) when (ex is UnauthorizedAccessException or IOException) { }
            }
            current = next;
        }
        return current;
    }

    /// The PATH environment split into folders, skipping entries with unexpanded variables.
    private static IEnumerable<string> PathFolders()
    {
        var path = Environment.GetEnvironmentVariable("PATH") ?? "";
        // Splits on ';' on Windows; empty entries from ";;" or a trailing separator are dropped.
        foreach (var raw in path.Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries))
        {
            var folder = raw.Trim().Trim('"');
            // Entries still holding a '%' could not be resolved to a real folder, so they are
            // skipped rather than probed.
            if (folder.Length > 0 && !folder.Contains('%'))
                yield return folder;
        }
    }
}
