using System.Diagnostics;
using System.IO;
using System.Text;
using MiriTo.Core.Util;

namespace MiriTo.Core.Diagnostics;

/// <summary>
/// Where the suite says what it is doing. Two sinks: a dated file in the log folder
/// for the detail an administrator reads, and the Windows Event Log for the
/// Warning / Error severities an administrator already has a tool to watch.
///
/// Nothing here touches the store. Logging that depends on the database it might have
/// to report on corruption is not logging; it is a failure mode.
/// </summary>
public static class AppLog
{
    private const string EventSource = "MiriTo Backup";
    private static readonly object Gate = new();
    private static string _file = "";
    private static bool _eventLogAvailable;

    /// <summary>Create the log folder and event source up front, while the process is
    /// still running elevated. Creating an event source means writing under HKLM,
    /// which cannot be left to the first Error logged by a process without those
    /// rights. Packaged installs do without the Event Log. Old log files are purged
    /// here too.</summary>
    public static void Initialise()
    {
        Paths.EnsureCreated();
        _file = Path.Combine(Paths.LogFolder, $"mirito-{DateTime.Now:yyyyMMdd}.log");
        try
        {
            if (PackageContext.IsPackaged) { _eventLogAvailable = false; }
            else
            {
                if (!EventLog.SourceExists(EventSource)) { EventLog.CreateEventSource(EventSource, "Application"); }
                _eventLogAvailable = true;
            }
        }
        catch { _eventLogAvailable = false; }
        // Purge runs only here, so a process that never restarts purges nothing further.
        Purge();
    }

    /// <summary>
    /// Consulted before anything is written to the Windows Event Log. Leaving this
    /// null means "yes", and so does a policy that throws. Whether the entry is
    /// allowed is the host's decision, not the library's.
    /// </summary>
    public static Func<bool>? EventLogPolicy { get; set; }

    private static bool EventLogAllowed()
    {
        try { return EventLogPolicy?.Invoke() ?? true; }
        catch { return true; }      // a policy that throws is not a policy to act on
    }

    public static void Info(string message) => Write("INFO ", message);
    public static void Warn(string message) => Write("WARN ", message, EventLogEntryType.Warning);
    public static void Error(string message, Exception? ex = null)
        => Write("ERROR", ex is null ? message : $"{message}{Environment.NewLine}{ex}", EventLogEntryType.Error);
    public static void Debug(string message) => Write("DEBUG", message, toEventLog: false);

    private static void Write(string level, string message, EventLogEntryType? type = null, bool toEventLog = true)
    {
        // The timestamp is taken before the lock, so two threads can append their lines in the
        // opposite order to their times.
        var line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [{level}] {message}";
        lock (Gate)
        {
            try
            {
                // The name is fixed at its first setting, so a process running past midnight keeps
                // writing to the file of the day it started; this also covers Write being called
                // before Initialise.
                if (_file.Length == 0) { _file = Path.Combine(Paths.LogFolder, $"mirito-{DateTime.Now:yyyyMMdd}.log"); }
                // A no-op when the folder exists; it recreates a folder deleted after Initialise.
                Directory.CreateDirectory(Paths.LogFolder);
                File.AppendAllText(_file, line + Environment.NewLine, Encoding.UTF8);
            }
            catch { /* logging must never be the thing that breaks the run */ }
        }
        // The Event Log is only written once Initialise() has found or created the
        // event source.
        if (toEventLog && _eventLogAvailable && type is not null && EventLogAllowed())
            try { EventLog.WriteEntry(EventSource, Truncate(message, 30000), type.Value); }
            catch { _eventLogAvailable = false; }
    }

    /// <summary>
    /// 30000 characters keeps an entry under the Event Log's size limit per entry.
    /// </summary>
    private static string Truncate(string s, int max) => s.Length <= max ? s : s[..max];

    /// <summary>Keeps two months of file logs, so a box that runs for years does not fill its own disk with them.</summary>
    private static void Purge()
    {
        try
        {
            // Goes by last write time: a file last written 61 days ago is deleted.
            var cutoff = DateTime.Now.AddDays(-60);
            foreach (var f in Directory.EnumerateFiles(Paths.LogFolder, "mirito-*.log"))
                if (File.GetLastWriteTime(f) < cutoff) File.Delete(f);
        }
        catch { }
    }
}
