/*
 * Tests a destination end to end and returns a DestinationTestResultDto holding one entry per
 * stage: Connect, Write, Find, Read back, List (only for listable kinds) and Delete. The variable
 * step always names the current stage. A failure is therefore recorded under that stage, and
 * RemedyFor picks advice for it. Cancellation through the caller's token is rethrown; any other
 * exception becomes a failed result. Cleanup in finally removes a test file still on the
 * destination, disposes the client, deletes the local temp files and records the elapsed time.
 */
using System.Diagnostics;
using MiriTo.Contracts;
using MiriTo.Engine.Destinations.OAuth;
using MiriTo.Engine.Security;

namespace MiriTo.Engine.Destinations;

/// <summary>
/// Proves a destination the way a backup will use it: connect, write a small file into the
/// reserved folder, find it, read it back, list it where the kind can be listed, and remove it.
/// Every step is reported, and a failure says what to change.
/// </summary>
public static class DestinationProbe
{
    public static async Task<DestinationTestResultDto> RunAsync(DestinationDto destination, string? secret, CancellationToken ct)
    {
        // Started first, and read in finally, so the elapsed time includes setup and cleanup.
        var clock = Stopwatch.StartNew();
        var result = new DestinationTestResultDto { Identity = IdentityOf(destination) };
        // A fresh random name in the reserved folder keeps concurrent probes from colliding.
        var remote = $"{DestinationSidecar.Folder}/probe-{Guid.NewGuid():N}.txt";
        // The machine name and timestamp make the content unique, so the read-back comparison
        // cannot pass on a stale file.
        var content = $"MiriTo destination test from {Environment.MachineName} at {DateTime.UtcNow:O}";
        var local = Path.Combine(Path.GetTempPath(), $"mirito-probe-{Guid.NewGuid():N}.txt");
        // The download goes to its own path, so the comparison reads the downloaded bytes rather
        // than the original.
        var readBack = local + ".back";
        var step = "Connect";
        // True only between a successful upload and a successful delete. It tells the finally
        // block whether a test file is left on the destination.
        var written = false;
        IBackupDestination? client = null;
        try
        {
            client = DestinationFactory.Create(destination, secret);
            await client.ConnectAsync(ct).ConfigureAwait(false);
            result.Steps.Add(Ok(step, client.Describe()));
            // Only FTP and folder destinations carry a connection warning; every other kind gets
            // an empty string.
            result.Warning = client switch
            {
                FtpDestination ftp => ftp.ConnectionWarning ?? "",
                FolderDestination folder => folder.ConnectionWarning ?? "",
                _ => "",
            };

            step = "Write";
            await File.WriteAllTextAsync(local, content, ct).ConfigureAwait(false);
            await client.UploadAsync(local, remote, new UploadOptions(), ct).ConfigureAwait(false);
            written = true;
            result.Steps.Add(Ok(step, $"Wrote {remote}"));

            step = "Find";
            if (!await client.ExistsAsync(remote, ct).ConfigureAwait(false))
                throw new IOException($"{remote} was written but cannot be found.");
            result.Steps.Add(Ok(step, "The test file is there."));

            step = "Read back";
            await client.DownloadAsync(remote, readBack, null, ct).ConfigureAwait(false);
            // The whole text must match exactly.
            if (await File.ReadAllTextAsync(readBack, ct).ConfigureAwait(false) != content)
                throw new IOException("The file read back is not the one written.");
            result.Steps.Add(Ok(step, "Read back identical."));

            if (client is IListableDestination listable)
            {
                step = "List";
                var listed = await listable.ListAsync(DestinationSidecar.Folder, ct).ConfigureAwait(false);
                // Compared by file name alone, since a listing gives names within the listed
                // folder.
                if (!listed.Any(f => Path.GetFileName(f.Path) == Path.GetFileName(remote)))
                    throw new IOException($"Listing {DestinationSidecar.Folder} did not show the test file.");
                result.Steps.Add(Ok(step, $"{listed.Count} file(s) in {DestinationSidecar.Folder}."));
            }

            step = "Delete";
            await client.DeleteAsync(remote, ct).ConfigureAwait(false);
            written = false;
            result.Steps.Add(Ok(step, "Removed the test file."));

            // Free space is reported only for folder destinations, and only when it can be told.
            if (client is FolderDestination folderClient && folderClient.FreeBytes() is { } free)
                result.FreeBytes = free;
            result.Success = true;
            result.Message = $"{destination.DisplayName} works: MiriTo wrote, read back and removed a test file.";
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // Only the caller's own cancellation propagates. An OperationCanceledException from
            // anything else falls to the general catch and is reported as a failed step.
            throw;
        }
        catch (Exception ex)
        {
            result.Success = false;
            result.Message = ex.Message;
            result.Steps.Add(new ProbeStepDto { Name = step, Ok = false, Detail = ex.Message });
            // A changed server identity replaces the kind-specific remedy with advice about
            // trusting the new identity.
            result.IdentityChanged = IsIdentityChange(ex);
            result.Remedy = result.IdentityChanged
                ? "If you know why the server's identity changed, choose to trust the new one; if you do not, find out first."
                : RemedyFor(destination.Kind, step);
        }
        finally
        {
            // Uses CancellationToken.None so cleanup still runs after cancellation; if removal
            // fails, the path is recorded in LeftBehind.
            if (written && client is not null)
            {
                // A test file that could not be removed is named, so nobody wonders where it came from.
                try { await client.DeleteAsync(remote, CancellationToken.None).ConfigureAwait(false); }
                catch (Exception) { result.LeftBehind = remote; }
            }
            if (client is not null)
            {
                try { await client.DisposeAsync().ConfigureAwait(false); }
                catch (Exception) { /* closing a connection that already failed tells nothing more */ }
            }
            foreach (var file in new[] { local, readBack })
            {
                try { if (File.Exists(file)) File.Delete(file); }
                catch (IOException) { /* leftover temp space is cosmetic */ }
            }
            // Set in finally, so the time is recorded on success and failure alike.
            result.ElapsedMs = clock.ElapsedMilliseconds;
        }
        return result;
    }

    private static ProbeStepDto Ok(string name, string detail) => new() { Name = name, Ok = true, Detail = detail };

    /// <summary>
    /// Walks the InnerException chain, so an IOException wrapping a ServerIdentityChangedException
    /// still counts.
    /// </summary>
    private static bool IsIdentityChange(Exception ex)
    {
        for (Exception? current = ex; current is not null; current = current.InnerException)
            if (current is ServerIdentityChangedException) return true;
        return false;
    }

    /// <summary>Who the backups are written as, where the configuration tells.</summary>
    private static string IdentityOf(DestinationDto destination)
    {
        // Only the text before the first colon is used. "backup:secret" gives "backup", and an
        // empty or missing Secondary gives "".
        var secondary = (destination.Secondary ?? "").Trim();
        var login = secondary.Split(':', 2)[0];
        return destination.Kind switch
        {
            DestinationKind.LocalFolder => ServiceAccount(),
            DestinationKind.NetworkShare => login.Length > 0 ? login : ServiceAccount(),
            DestinationKind.Ftp => login,
            DestinationKind.AmazonS3 => login.Length > 0 ? "access key " + login : "this machine's role",
            DestinationKind.S3Compatible or DestinationKind.BackblazeB2 => login.Length > 0 ? "key " + login : "",
            DestinationKind.AzureBlob => secondary,
            _ => "",
        };
    }

    private static string ServiceAccount() => OperatingSystem.IsWindows()
        ? $"{Environment.UserDomainName}\\{Environment.UserName}"
        : Environment.UserName;

    /// <summary>
    /// OAuth kinds get sign-in advice when Connect fails and quota or permission advice for any
    /// later stage. Other kinds get advice by kind, and the default covers the S3 family.
    /// </summary>
    private static string RemedyFor(DestinationKind kind, string step)
    {
        if (CloudProviders.IsOAuth(kind))
            return step == "Connect"
                ? "Sign in again with the app registration you control; the stored sign-in may have been revoked or may have expired."
                : "Check that the signed-in account has room left and may write to the folder given.";
        return kind switch
        {
            DestinationKind.LocalFolder =>
                "Check that the folder exists (or its disk is attached) and that the account the MiriTo service runs as can write there.",
            DestinationKind.NetworkShare =>
                "Check the share path and the user and password for it. The MiriTo service runs as LocalSystem, which has no rights on other machines by itself.",
            DestinationKind.Ftp =>
                "Check the host, port and scheme (ftp://, ftps:// or sftp://), the user and password, and that a firewall lets the connection through.",
            DestinationKind.AzureBlob =>
                "Check the container and the credential: a connection string, a container SAS URL with read, write, delete and list rights, or the account name with its key.",
            _ =>
                "Check the bucket, the region and the access key. The key needs to put, get, delete and list objects in that bucket.",
        };
    }
}
