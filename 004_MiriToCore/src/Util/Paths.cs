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
        // Packaged installs go per-user because they may not write machine-wide state.
        return Path.Combine(Environment.GetFolderPath(PackageContext.IsPackaged
            ? Environment.SpecialFolder.LocalApplicationData
            : Environment.SpecialFolder.CommonApplicationData), "MiriTo");
    }

    public static string DatabaseFile => Path.Combine(Root, "mirito.db");

    public static string LogFolder => Path.Combine(Root, "Logs");

    public static string TempFolder => Path.Combine(Root, "Temp");

    public static string RunLogFolder => Path.Combine(Root, "RunLogs");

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
