using MiriTo.Core.Diagnostics;
using Microsoft.Win32;

namespace MiriTo.Core.Util;

/// <summary>
/// "Start MiriTo when I sign in": one per-user Run entry that launches the console
/// with --tray.
///
/// Packaged builds leave sign-in launch to the package's StartupTask, so the toggle
/// stands down there.
///
/// A failed read or write is logged and reported, never thrown.
/// </summary>
public static class StartupEntry
{
    private const string RunKey = "Software\\Microsoft\\Windows\\CurrentVersion\\Run";
    private const string ValueName = "MiriTo Backup";

    /// <summary>True when a packaged StartupTask owns sign-in launch and this toggle stands down.</summary>
    public static bool ManagedByPackage => PackageContext.IsPackaged;

    /// <summary>Whether the Run entry currently exists. True when packaged, where the package governs start-up.</summary>
    public static bool IsEnabled()
    {
        // Packaged builds always report enabled, whatever the Run key holds.
        if (ManagedByPackage) return true;
        // The Run key is a Windows registry entry; elsewhere there is no such entry to read.
        if (!OperatingSystem.IsWindows()) return false;
        try
        {
            using RegistryKey? key = Registry.CurrentUser.OpenSubKey(RunKey);
            string? value = key?.GetValue(ValueName) as string;
            // An empty string value counts as no entry.
            return value is not null && value.Length > 0;
        }
        catch (Exception ex) { AppLog.Debug("Could not read the start-up entry: " + ex.Message); return false; }
    }

    /// <summary>Enables or disables this user's start-up entry. Returns false on any failure.</summary>
    public static bool Apply(bool enabled)
    {
        if (ManagedByPackage)
        {
            AppLog.Debug("Packaged build: start-up is governed by the MSIX StartupTask.");
            return true;
        }
        // Off Windows there is no Run key to write, which is not worth a warning on every save.
        if (!OperatingSystem.IsWindows()) return false;
        try
        {
            using RegistryKey? key = Registry.CurrentUser.CreateSubKey(RunKey, writable: true);
            if (key is null) return false;

            // Deleting a missing value is not an error, so disabling twice still returns true.
            if (!enabled) { key.DeleteValue(ValueName, throwOnMissingValue: false); return true; }

            // The path is quoted so an install folder containing spaces still launches.
            string command = "\"" + ConsolePath() + "\" --tray";
            // The key is written only when the command differs, which keeps the log free of
            // repeats.
            if (key.GetValue(ValueName) as string != command)
            {
                key.SetValue(ValueName, command, RegistryValueKind.String);
                AppLog.Info("Start-up entry set: " + command);
            }
            return true;
        }
        catch (Exception ex)
        {
            AppLog.Warn("Could not update the Windows start-up entry: " + ex.Message);
            return false;
        }
    }

    /// <summary>
    /// The console: this process when it is the console, otherwise the console beside
    /// this assembly.
    /// </summary>
    private static string ConsolePath()
    {
        // ProcessPath can be null or name another host, so the console beside this assembly is the
        // fallback.
        string? process = Environment.ProcessPath;
        if (!string.IsNullOrEmpty(process)
            && Path.GetFileName(process).Equals("MiriTo.App.exe", StringComparison.OrdinalIgnoreCase))
            return process;
        return Path.Combine(AppContext.BaseDirectory, "MiriTo.App.exe");
    }
}
