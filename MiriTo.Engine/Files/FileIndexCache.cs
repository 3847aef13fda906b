using System.Text.Json;
using MiriTo.Core.Util;
using MiriTo.Contracts;

namespace MiriTo.Engine.Files;

/// <summary>
/// The file lists of the backups a job takes, remembered on that machine. That is what lets a
/// file backup be restored and its contents browsed — a file backup's list is far too long to
/// keep anywhere else.
/// </summary>
public static class FileIndexCache
{
    public static string FolderFor(string jobId) =>
        Path.Combine(Paths.Root, "FileIndex", Paths.SafeFileName(jobId));

    /// <summary>
    /// The name a backup is kept under — its run where it has one, otherwise its own id.
    /// </summary>
    public static string KeyFor(ArtifactDto artifact)
    {
        // A backup with a run is keyed by its run id, so all artifacts of one run share a single
        // cached list.
        if (!string.IsNullOrEmpty(artifact.RunId))
            return artifact.RunId!;
        // The prefix keeps an artifact id from landing on the same file name as a run id.
        return "artifact-" + artifact.Id;
    }

    /// <summary>The names the catalogued backups are kept under.</summary>
    public static IEnumerable<string> KeysFor(IEnumerable<ArtifactDto> catalogued) =>
        catalogued.Select(KeyFor);

    private static string FileFor(string jobId, string runId) =>
        Path.Combine(FolderFor(jobId), Paths.SafeFileName(runId) + ".json.gz");

    /// <summary>
    /// Saved under a name of its own and moved into place, so a list that is cut short by a
    /// full disk or a killed service is never one the restore goes looking for.
    /// </summary>
    public static async Task SaveAsync(string jobId, string runId, FileManifest manifest, CancellationToken ct)
    {
        Directory.CreateDirectory(FolderFor(jobId));
        var path = FileFor(jobId, runId);
        // Writing to a separate name and then moving it means a half-written list never sits under
        // the name LoadAsync opens.
        var partial = path + ".partial";
        // The FileStream is declared first, so it is disposed after the GZipStream; the gzip
        // trailer is flushed before the file closes and before the move.
        await using (var file = new FileStream(partial, FileMode.Create, FileAccess.Write, FileShare.None, 64 * 1024, FileOptions.Asynchronous))
        await using (var gzip = new System.IO.Compression.GZipStream(file, System.IO.Compression.CompressionLevel.Fastest))
            await manifest.WriteAsync(gzip, ct).ConfigureAwait(false);
        // overwrite lets a later save for the same run replace the earlier copy.
        File.Move(partial, path, overwrite: true);
    }

    public static async Task<FileManifest?> LoadAsync(string jobId, string runId, CancellationToken ct)
    {
        var path = FileFor(jobId, runId);
        // A missing list returns null, the same as a damaged one, so callers handle one case.
        if (!File.Exists(path))
            return null;
        try
        {
            await using var file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 64 * 1024, FileOptions.Asynchronous);
            await using var gzip = new System.IO.Compression.GZipStream(file, System.IO.Compression.CompressionMode.Decompress);
            return await FileManifest.ReadAsync(gzip, ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is IOException or InvalidDataException or JsonException)
        {
            // A copy that has gone bad is treated the same as one that is not there.
            return null;
        }
    }

    /// <summary>Drop the copies of backups the job no longer keeps.</summary>
    public static void Prune(string jobId, IEnumerable<string> liveRunIds)
    {
        var folder = FolderFor(jobId);
        if (!Directory.Exists(folder))
            return;
        // Keys pass through the same SafeFileName as FileFor, so they compare equal to the names
        // on disk; the comparison ignores case.
        var keep = new HashSet<string>(liveRunIds.Select(Paths.SafeFileName), StringComparer.OrdinalIgnoreCase);
        foreach (var file in Directory.EnumerateFiles(folder, "*.json.gz"))
        {
            // The ".json.gz" suffix is stripped to get back the key; ".partial" files don't match
            // the pattern and are left alone.
            var name = Path.GetFileName(file)[..^".json.gz".Length];
            if (keep.Contains(name))
                continue;
            // A file that can't be deleted is skipped and left for a later prune.
            try { File.Delete(file); } catch (IOException) { } catch (UnauthorizedAccessException) { }
        }
    }

    /// <summary>Drop a job's copies of its backups, when the job is deleted.</summary>
    public static void DeleteJob(string jobId)
    {
        // A folder that is locked or denied is left in place rather than failing the job's
        // deletion.
        try { if (Directory.Exists(FolderFor(jobId))) Directory.Delete(FolderFor(jobId), recursive: true); }
        catch (IOException) { } catch (UnauthorizedAccessException) { }
    }
}
