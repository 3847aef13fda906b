using System.Collections.Concurrent;
using System.Security.Cryptography;
using MiriTo.Contracts;

namespace MiriTo.Engine.Destinations;

/// <summary>
/// Shared by every destination: keeps the rescue copy and the small text files in one reserved
/// folder that IsSidecar keeps apart from the backups.
/// </summary>
public static class DestinationSidecar
{
    public const string Folder = "_mirito";

    /// <summary>
    /// Where MiriTo Rescue is copied, inside the folder above, so that a destination holding
    /// only archives can still be restored with no MiriTo installation.
    /// </summary>
    public const string RescuePath = Folder + "/mirito-rescue.exe";

    /// <summary>
    /// How long a successful check of the remote rescue copy holds before it is checked again.
    /// A copy that is missing, or that does not hash identical to the shipped one, is uploaded.
    /// A destination that refuses the copy is logged and the backup goes on.
    /// </summary>
    internal static readonly TimeSpan RescueRecheckInterval = TimeSpan.FromHours(24);
    /// <summary>
    /// Process-wide and keyed per destination and shipped hash; it lives in memory, so each new
    /// process checks every destination again once.
    /// </summary>
    private static readonly ConcurrentDictionary<string, DateTime> RescueVerifiedUtc = new(StringComparer.Ordinal);

    /// <summary>
    /// Compares the remote copy against the shipped copy by SHA-256, not only by size or presence,
    /// so a same-length replacement is caught too. Anything that does not hash identical — an
    /// older release left behind, or an unrelated file somebody else put there — gets the shipped
    /// copy in its place.
    /// </summary>
    public static async Task<bool> CopyRescueAsync(IBackupDestination destination, string localExecutable,
        Action<LogLevel, string> log, CancellationToken ct)
    {
        try
        {
            if (!File.Exists(localExecutable))
                return false; // nothing to copy.

            // Hashed before the cache lookup because the hash is part of the key; this costs a
            // full local read on every call, even when the cache answers.
            var shippedSha = await Sha256Async(localExecutable, ct).ConfigureAwait(false);
            // A successful verification holds for RescueRecheckInterval, and the key includes this
            // executable's own hash, so a newly shipped version is verified immediately anyway.
            var verifyKey = $"{destination.Kind}|{destination.Describe()}|{shippedSha}";
            // Only a successful check or upload sets the entry, so a failed attempt is tried again
            // on the next call rather than waiting out the interval.
            if (RescueVerifiedUtc.TryGetValue(verifyKey, out var verifiedUtc)
                && DateTime.UtcNow - verifiedUtc < RescueRecheckInterval)
                return false;

            bool replacing = false;
            if (await destination.ExistsAsync(RescuePath, ct).ConfigureAwait(false))
            {
                // Downloads the whole remote copy to compare it; this is the costly step that the
                // daily cache exists to skip.
                if (await RemoteMatchesAsync(destination, localExecutable, shippedSha, ct).ConfigureAwait(false))
                {
                    RescueVerifiedUtc[verifyKey] = DateTime.UtcNow;
                    return false; // genuinely the shipped copy
                }
                replacing = true;
            }

            // Not immutable: a later version must be able to replace this copy.
            await destination.UploadAsync(localExecutable, RescuePath, new UploadOptions { Immutability = ImmutabilityMode.None, Log = log }, ct).ConfigureAwait(false);
            // An upload counts as verified too, so the copy just written is not downloaded again
            // within the interval.
            RescueVerifiedUtc[verifyKey] = DateTime.UtcNow;
            log(LogLevel.Info, replacing
                ? $"MiriTo Rescue on {destination.Describe()} ({RescuePath}) did not match the copy shipped " +
                  "with this version — an older release, or a file somebody else put there — and was replaced."
                : $"MiriTo Rescue copied to {destination.Describe()} as {RescuePath}. Anyone holding " +
                  "this storage can now open these archives with no MiriTo installation and no download.");
            return true;
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch (Exception ex)
        {
            // Every failure except caller cancellation ends here and returns false, so a broken or
            // refusing destination never fails the backup.
            log(LogLevel.Warning, $"MiriTo Rescue could not be copied to {destination.Describe()} ({ex.Message}). " +
                                  "The backup itself is unaffected.");
            return false;
        }
    }

    private static async Task<bool> RemoteMatchesAsync(IBackupDestination destination, string localExecutable,
        string shippedSha, CancellationToken ct)
    {
        // A fresh GUID name means two checks running at once never share or delete each other's
        // temp file.
        var temp = Path.Combine(Path.GetTempPath(), $"mirito-rescue-check-{Guid.NewGuid():N}.tmp");
        try
        {
            await destination.DownloadAsync(RescuePath, temp, null, ct).ConfigureAwait(false);
            // The length check is cheap and rules out most mismatches before the remote file is
            // hashed.
            if (new FileInfo(temp).Length != new FileInfo(localExecutable).Length)
                return false;
            // Both sides come from Convert.ToHexString, which always gives upper case, so an
            // ordinal compare is enough.
            return string.Equals(await Sha256Async(temp, ct).ConfigureAwait(false), shippedSha, StringComparison.Ordinal);
        }
        finally
        {
            try { if (File.Exists(temp)) File.Delete(temp); }
            catch (IOException) { /* leftover temp space is cosmetic */ }
        }
    }

    private static async Task<string> Sha256Async(string path, CancellationToken ct)
    {
        // Opened with FileShare.Read so the shipped executable can be hashed while other readers
        // have it open.
        await using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 64 * 1024, FileOptions.SequentialScan);
        var hash = await SHA256.HashDataAsync(stream, ct).ConfigureAwait(false);
        return Convert.ToHexString(hash);
    }

    /// <summary>
    /// True for anything under <see cref="Folder"/>: housekeeping files stored at the destination
    /// are not backups and must not count as one.
    /// </summary>
    public static bool IsSidecar(string remotePath)
    {
        // Backslashes and leading slashes are normalised so that "\_mirito\x" and "/_mirito/x"
        // both count; a null path counts as not a sidecar.
        var normalised = (remotePath ?? "").Replace('\\', '/').TrimStart('/');
        // The trailing slash stops a name that only begins with the folder name, such as
        // "_mirito-old.zip", from being taken as a sidecar.
        return normalised.StartsWith(Folder + "/", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Writes a small text file (logbook, manifest copy) next to the backups.</summary>
    public static async Task<bool> WriteAsync(IBackupDestination destination, string remoteRelativePath,
        string content, Action<LogLevel, string> log, CancellationToken ct)
    {
        // The content is staged on local disk because UploadAsync only takes a local file.
        var temp = Path.Combine(Path.GetTempPath(), $"mirito-sidecar-{Guid.NewGuid():N}.tmp");
        try
        {
            await File.WriteAllTextAsync(temp, content, ct).ConfigureAwait(false);
            await destination.UploadAsync(temp, remoteRelativePath, new UploadOptions { Immutability = ImmutabilityMode.None, Log = log }, ct).ConfigureAwait(false);
            log(LogLevel.Trace, $"Wrote {remoteRelativePath} to {destination.Describe()}.");
            return true;
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch (Exception ex)
        {
            log(LogLevel.Warning, $"{remoteRelativePath} could not be written to {destination.Describe()} ({ex.Message}). " +
                                  "The backup itself is unaffected.");
            return false;
        }
        finally
        {
            try { if (File.Exists(temp)) File.Delete(temp); }
            catch (IOException) { /* leftover temp space is cosmetic */ }
        }
    }
}
