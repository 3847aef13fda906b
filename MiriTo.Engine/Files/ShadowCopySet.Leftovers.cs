using System.Management;
using System.Runtime.InteropServices;
using MiriTo.Contracts;

namespace MiriTo.Engine.Files;

public sealed partial class ShadowCopySet
{
    /// <summary>
    /// Deletes the snapshots the ledger records for processes that are no longer running, so a
    /// backup that was killed part way does not keep its shadow storage for good. A snapshot that
    /// cannot be deleted stays in the ledger for the next try; nothing here fails a backup.
    /// </summary>
    public static void CleanUpLeftovers(Action<LogLevel, string> log)
    {
        lock (LedgerLock)
        {
            if (!File.Exists(Ledger))
            {
                return;
            }

            var remaining = new List<string>();
            foreach (var line in File.ReadAllLines(Ledger))
            {
                if (line.Trim().Length == 0)
                {
                    continue;
                }
                if (!IsLeftover(line, Environment.ProcessId, ThisProcessStart.Value, OwnerIsAlive))
                {
                    remaining.Add(line);
                    continue;
                }

                var id = IdOf(line);
                try
                {
                    Delete(id);
                    log(LogLevel.Info, $"Removed the snapshot {id}, left behind by a backup that did not finish.");
                }
                catch (Exception e) when (e is ManagementException or UnauthorizedAccessException or COMException)
                {
                    remaining.Add(line);
                    log(LogLevel.Warning, $"The snapshot {id}, left behind by a backup that did not finish, could not be deleted ({e.Message.Trim()}); the next backup will try again.");
                }
            }

            // As in Forget, an empty ledger is removed rather than left as an empty file.
            if (remaining.Count == 0)
            {
                File.Delete(Ledger);
            }
            else
            {
                File.WriteAllLines(Ledger, remaining);
            }
        }
    }
}
