using System;
using System.IO;

namespace MiriTo.Core.Util;

/// <summary>
/// Where the app keeps its database, logs and scratch files: <c>MIRITO_HOME</c> when set, otherwise the
/// per-user folder for a packaged install and the machine-wide folder for a regular one.
/// </summary>
public static class Paths
{
    /// <summary>
    /// Resolved once at first use. Changing MIRITO_HOME afterwards has no effect in this process.
    /// </summary>
    public static string Root { get; } = ResolveRoot();

    private static string ResolveRoot()
    {
        var home = Environment.GetEnvironmentVariable("MIRITO_HOME");
        // An unset, empty or whitespace-only value falls through to the default folder.
        if (!string.IsNullOrWhiteSpace(home))
            return home;
        // Packaged installs go per-user because they may not write machine-wide state; so does
        // any install off Windows, where the machine-wide folder (/usr/share) is not for app data.
        return Path.Combine(Environment.GetFolderPath(PackageContext.IsPackaged || !OperatingSystem.IsWindows()
            ? Environment.SpecialFolder.LocalApplicationData
            : Environment.SpecialFolder.CommonApplicationData), "MiriTo");
    }

    public static string DatabaseFile => Path.Combine(Root, "mirito.db");

    public static string LogFolder => Path.Combine(Root, "Logs");

    public static string TempFolder => Path.Combine(Root, "Temp");

    public static string RunLogFolder => Path.Combine(Root, "RunLogs");

    // The characters Windows refuses in a file name, used on every OS so that a name made here is
    // the same name on any machine (Linux itself refuses only '/' and NUL).
    private static readonly char[] Invalid =
        Enumerable.Range(0, 32).Select(c => (char)c).Concat("<>:\"/\\|?*").ToArray();

    /// <summary>
    /// A name safe to use as one file or folder name on any OS: every character Windows refuses
    /// becomes '_', so a value holding a slash cannot add a path segment. A name that would be
    /// empty, "." or ".." (which would walk out of the folder) becomes "_".
    /// </summary>
    public static string SafeFileName(string name)
    {
        var chars = (name ?? "").ToCharArray();
        for (int i = 0; i < chars.Length; i++)
            if (Array.IndexOf(Invalid, chars[i]) >= 0) chars[i] = '_';
        var safe = new string(chars);
        return safe.All(c => c == '.') ? "_" : safe;
    }

    /// <summary>
    /// CreateDirectory does nothing for existing folders, so this can be called repeatedly.
    /// </summary>
    public static void EnsureCreated()
    {
        Directory.CreateDirectory(Root);
        Directory.CreateDirectory(LogFolder);
        Directory.CreateDirectory(TempFolder);
        Directory.CreateDirectory(RunLogFolder);
    }
}
