using System.Management;
using System.Runtime.Versioning;
using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Principal;
using MiriTo.Contracts;
using MiriTo.Core.Util;

namespace MiriTo.Engine.Files;

/// <summary>
/// Volume shadow copies taken once per backup, so that every job reads the same moment in
/// time. Without them, a job whose files are renamed or deleted while it is still running gets
/// "file not found", fails, and is auto-disabled — the failure limit counts all failures the
/// same, so enough of them switches the job off entirely.
///
/// Snapshot creation needs administrator rights, which the service has and a GUI does not, so
/// they are taken here rather than in the runner. When one cannot be taken — an unsupported
/// volume, no free shadow storage, rights missing — the job carries on reading the volume
/// directly and behaves as it did before. A backup must never stop because a snapshot could
/// not be made.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed partial class ShadowCopySet : IDisposable
{
    private readonly Dictionary<string, string> _deviceByVolume =
        new(StringComparer.OrdinalIgnoreCase);
    private readonly List<string> _ids = [];
    private readonly Action<LogLevel, string> _log;

    private ShadowCopySet(Action<LogLevel, string> log) => _log = log;

    /// <summary>
    /// One snapshot per fixed volume the sources live on, taken before the first source is
    /// read. Network shares, removable media and volumes that cannot take snapshots are left
    /// out and read directly.
    /// </summary>
    public static ShadowCopySet Create(IEnumerable<string> sources, Action<LogLevel, string> log)
    {
        // Snapshots recorded by a process that is no longer running are removed before new ones
        // are taken, so an aborted backup does not keep its shadow storage for good.
        try
        {
            CleanUpLeftovers(log);
        }
        catch (IOException)
        {
            // The ledger is held by another process for now; a later backup cleans up instead.
        }
        var set = new ShadowCopySet(log);

        // UNC paths are dropped first because they have no local volume to snapshot. Each source
        // is reduced to its root, and "c:\" and "C:\" count as one volume, so two sources on the
        // same disk share one snapshot.
        var volumes = sources
            .Where(s => !s.StartsWith(@"\\", StringComparison.Ordinal))
            .Select(s => Path.GetPathRoot(Path.GetFullPath(s)) ?? "")
            .Where(r => r.Length > 0)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

        foreach (var volume in volumes)
        {
            try
            {
                // Only fixed disks are snapshotted; removable and network drives are logged and
                // read directly.
                if (new DriveInfo(volume).DriveType != DriveType.Fixed)
                {
                    log(LogLevel.Info, $"{volume} is not a fixed disk, so it is read directly (no snapshot).");
                    continue;
                }

                // The ID and device are recorded only after both calls succeed, so a volume that
                // failed is never mapped and ReadPathFor leaves its paths live.
                var (id, device) = CreateOne(volume);
                set._ids.Add(id);
                set._deviceByVolume[volume] = device;
                log(LogLevel.Info, $"Snapshot of {volume} taken — open files are copied as they stood at this moment.");
            }
            catch (Exception e) when (e is ManagementException or UnauthorizedAccessException
                                           or InvalidOperationException or COMException)
            {
                // Without the snapshot this job behaves exactly as it did before, except that a
                // file held open by another program is now reported instead of silently missing
                // from the archive. Saying nothing would look like a complete backup.
                log(LogLevel.Warning,
                    $"No snapshot of {volume} could be taken ({e.Message.Trim()}). Its files are read directly, and " +
                    "any held open by another program are skipped and listed below.");
            }
        }

        return set;
    }

    /// <summary>For jobs that read no snapshottable source (a database job, or live-mode).</summary>
    public static ShadowCopySet None(Action<LogLevel, string> log) => new(log);

    public int Count => _ids.Count;

    /// <summary>The path to read for a live path: inside the snapshot when its volume has one.</summary>
    public string ReadPathFor(string livePath)
    {
        // The lookup is case-insensitive, but the root must have the same shape as the one stored
        // in Create. "C:\" matches, while a relative path or a UNC root never does and stays live.
        var root = Path.GetPathRoot(livePath);
        if (root is null || !_deviceByVolume.TryGetValue(root, out var device))
        {
            return livePath;
        }

        // The device path is joined to the rest of the path after its root. For example, device
        // "\\?\GLOBALROOT\Device\HarddiskVolumeShadowCopy3" with "C:\data\a.txt" gives
        // "\\?\GLOBALROOT\Device\HarddiskVolumeShadowCopy3\data\a.txt".
        return device.TrimEnd('\\') + @"\" + livePath[root.Length..];
    }

    // ---------------------------------------------------------------- creation

    private static (string id, string device) CreateOne(string volume)
    {
        // WMI rather than vssadmin: the shipped service runs as LocalSystem, which has all the
        // rights a snapshot needs and no console in which to run a program and read its output.
        using var shadow = new ManagementClass(@"\\.\root\cimv2", "Win32_ShadowCopy", null);
        using var input = shadow.GetMethodParameters("Create");
        // The Create method is given the volume with its trailing backslash, so "D:" becomes
        // "D:\".
        input["Volume"] = volume.EndsWith('\\') ? volume : volume + @"\";
        input["Context"] = "ClientAccessible"; // readable without touching the running applications

        using var output = shadow.InvokeMethod("Create", input, null);
        // A nonzero return value means no snapshot exists, and Describe turns the code into the
        // message that the caller logs.
        uint code = Convert.ToUInt32(output["ReturnValue"]);
        if (code != 0)
        {
            throw new InvalidOperationException(Describe(code));
        }

        string id = (string)output["ShadowID"];
        try
        {
            Remember(id); // before anything else can go wrong: Dispose cannot delete what it does not know about
        }
        catch (IOException)
        {
            // The ledger is held by another process for now; this set still deletes the snapshot on Dispose.
        }

        using var searcher = new ManagementObjectSearcher(
            @"\\.\root\cimv2", "SELECT DeviceObject FROM Win32_ShadowCopy WHERE ID='" + WqlQuoted(id) + "'");
        foreach (ManagementObject copy in searcher.Get())
        {
            using (copy)
            {
                return (id, (string)copy["DeviceObject"]);
            }
        }

        // If the lookup returns nothing, the snapshot already sits in the ledger and will be
        // removed by a later cleanup, even though it is not in this set.
        throw new InvalidOperationException("the snapshot was created but Windows did not report where it is");
    }

    /// <summary>
    /// Backslashes are doubled before quotes are escaped. Doing it the other way round would double
    /// the backslash added in front of each quote.
    /// </summary>
    private static string WqlQuoted(string value) => value.Replace(@"\", @"\\").Replace("'", @"\'");

    private static string Describe(uint code) => code switch
    {
        1 => "access denied — only the service, running as an administrator, can take snapshots",
        2 => "invalid argument",
        3 => "the volume was not found",
        4 => "this volume does not support snapshots",
        5 => "the context is not supported",
        6 => "there is not enough shadow storage space on the volume",
        7 => "the volume is in use by another snapshot",
        8 => "the maximum number of snapshots has been reached",
        9 => "another snapshot is being created right now",
        10 => "the Volume Shadow Copy service could not reach a writer",
        11 => "the Volume Shadow Copy service is not running",
        12 => "a writer did not respond in time",
        _ => $"Windows returned code {code}",
    };

    public void Dispose()
    {
        foreach (var id in _ids)
        {
            try
            {
                // Forget runs only after Delete succeeds, so an ID that could not be deleted stays
                // in the ledger for the next backup's cleanup.
                Delete(id);
                Forget(id);
            }
            catch (Exception e) when (e is ManagementException or UnauthorizedAccessException or COMException
                                           or IOException)
            {
                // Left behind for the next backup's cleanup; never allowed to fail the job.
                _log(LogLevel.Warning, $"The snapshot {id} could not be deleted ({e.Message.Trim()}); the next backup will try again.");
            }
        }
        // Both collections are cleared even when some deletions failed, so a second Dispose does
        // not try again and ReadPathFor returns live paths from then on.
        _ids.Clear();
        _deviceByVolume.Clear();
    }

    private static void Delete(string id)
    {
        using var searcher = new ManagementObjectSearcher(
            @"\\.\root\cimv2", "SELECT * FROM Win32_ShadowCopy WHERE ID='" + WqlQuoted(id) + "'");
        // Deleting every match means that an ID with no matching snapshot, for instance one
        // already removed, is not an error.
        foreach (ManagementObject copy in searcher.Get())
        {
            using (copy)
            {
                copy.Delete();
            }
        }
    }

    // ------------------------------------------------------------- leftover cleanup

    private static readonly object LedgerLock = new();

    // Fixed at first use; never holds a process handle, so the ledger cannot keep this
    // process from exiting.
    private static readonly Lazy<long> ThisProcessStart = new(() =>
    {
        using var process = System.Diagnostics.Process.GetCurrentProcess();
        // Start time is taken in UTC ticks so that a ledger line compares equal whatever the local
        // time zone.
        return StartTicks(process);
    });

    /// <summary>The snapshot ID a ledger line records.</summary>
    internal static string IdOf(string line) => line.Split('|')[0].Trim();

    /// <summary>The record for one of our snapshots: its ID, our process, and when that process began.</summary>
    internal static string LedgerLine(string id, int processId, long startTicks)
        => $"{id}|{processId}|{startTicks}";

    /// <summary>
    /// True when a recorded snapshot may be deleted: its owner is neither this process nor any
    /// process that is running. Process IDs are reused, so the owner must also have started at
    /// the time the snapshot was taken; otherwise a recycled ID delivers another process's
    /// snapshot into the hands of this one's cleanup.
    /// </summary>
    internal static bool IsLeftover(string line, int thisProcess, long thisStart, Func<int, long, bool> isAlive)
    {
        var parts = line.Split('|');
        // The format is "id|pid|startTicks", for example "{ID}|4312|638400000000000000". Any line
        // that does not parse counts as a leftover.
        if (parts.Length < 3 || !int.TryParse(parts[1], out var pid) || !long.TryParse(parts[2], out var start))
        {
            return true; // safer to drop a line than to guess its owner
        }
        // The current process's own snapshots are never leftovers, even though it is still
        // running.
        if (pid == thisProcess && start == thisStart)
        {
            return false;
        }
        // A process with the same ID but a different start time counts as gone, so the snapshot is
        // deleted.
        return !isAlive(pid, start);
    }

    private static bool OwnerIsAlive(int processId, long startTicks)
    {
        try
        {
            using var process = System.Diagnostics.Process.GetProcessById(processId);
            // A recycled process ID shows up here as a different start time, which makes the owner
            // count as not alive.
            return StartTicks(process) == startTicks;
        }
        catch (ArgumentException)
        {
            return false; // gone: process ids are only reused after the original has exited
        }
        catch (InvalidOperationException)
        {
            // This is thrown when the process has exited between the lookup and the StartTime
            // read.
            return false;
        }
        catch (Win32Exception)
        {
            // When the start time cannot be read, the snapshot is kept, because deleting a running
            // owner's snapshot would be worse than leaving one behind.
            return true; // exists, but we are not allowed to ask its identity
        }
    }

    private static long StartTicks(System.Diagnostics.Process process)
        => process.StartTime.ToUniversalTime().Ticks;

    private static void Remember(string id)
    {
        // The lock only serializes writes within this process. Together with the ownership check,
        // it stops concurrent sets from rewriting each other's lines.
        lock (LedgerLock)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Ledger)!);
            File.AppendAllLines(Ledger, [LedgerLine(id, Environment.ProcessId, ThisProcessStart.Value)]);
        }
    }

    private static void Forget(string id)
    {
        lock (LedgerLock)
        {
            if (!File.Exists(Ledger))
            {
                return;
            }
            var remaining = File.ReadAllLines(Ledger)
                .Where(l => !IdOf(l).Equals(id, StringComparison.OrdinalIgnoreCase))
                .ToArray();
            // Removing the file when it is empty means that the existence check alone shows that
            // nothing is recorded.
            if (remaining.Length == 0)
            {
                File.Delete(Ledger);
            }
            else
            {
                File.WriteAllLines(Ledger, remaining);
            }
        }
    }

    private static string Ledger => Path.Combine(Paths.TempFolder, "shadow-copies.txt");
}
