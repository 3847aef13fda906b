/*
 * Stores backup files on Box by turning each remote path into folder and file ids and sending
 * content through the REST API. Upload, download, delete and exists all follow the same path:
 * RemotePath, then EnsureFolderAsync for the parent folder, then FindAsync for the name inside it.
 * Because EnsureFolderAsync creates missing folders, even a lookup can create folders. Folder ids
 * are kept in _folderCache for the life of the instance. Uploads below 20 MiB go as one multipart
 * POST; larger ones open a session, send parts each carrying its own SHA-1 Digest, then commit
 * with the whole file's SHA-1 and the list of parts.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text.Json;
using MiriTo.Contracts;

namespace MiriTo.Engine.Destinations;

/// <summary>
/// Box through its REST API. Box addresses items by id, so folders are looked up (and created) by
/// name from the root down and their ids kept, as for Google Drive. Files under 20 MiB go up in one
/// request; larger ones through a chunked upload session, whose parts Box checks by SHA-1.
/// </summary>
public sealed class BoxDestination : CloudRestDestination
{
    /// <summary>
    /// Metadata, listing, delete and download calls use this host; content uploads and upload
    /// sessions use the Upload host below.
    /// </summary>
    private const string Api = "https://api.box.com/2.0";
    private const string Upload = "https://upload.box.com/api/2.0";

    /// <summary>Box accepts upload sessions only for files of 20 MiB and more.</summary>
    private const long SessionThreshold = 20L * 1024 * 1024;

    // Path → folder id, memoised for the life of this destination.
    private readonly Dictionary<string, string> _folderCache = new(StringComparer.OrdinalIgnoreCase);

    public BoxDestination(DestinationDto config, string secret) : base(config, secret) { }

    public override DestinationKind Kind => DestinationKind.Box;

    public override async Task<UploadResult> UploadAsync(string localFile, string remoteRelativePath,
        UploadOptions options, CancellationToken ct)
    {
        // RemotePath prefixes the destination's folder, so a target "MiriTo" and "job/a.zip" give
        // "/MiriTo/job/a.zip" and name "a.zip". The folder part is resolved to an id, and any
        // folders missing on the way are created.
        var remote = RemotePath(remoteRelativePath);
        var name = Path.GetFileName(remote);
        var folderId = await EnsureFolderAsync(GoogleDriveDestination.ParentPath(remote), ct).ConfigureAwait(false);

        // Delete-first keeps re-runs idempotent, as on Google Drive.
        if (await FindAsync(folderId, name, "file", ct).ConfigureAwait(false) is { } existing)
            await DeleteByIdAsync(existing, ct).ConfigureAwait(false);

        // The size is read before the stream opens. It picks the upload path and gives the total
        // in each part's Content-Range.
        var size = new FileInfo(localFile).Length;
        await using var source = new FileStream(localFile, FileMode.Open, FileAccess.Read, FileShare.Read,
            64 * 1024, FileOptions.SequentialScan);
        // Every byte goes through the throttle. It is told to leave the source open, and the
        // source is disposed by its own using.
        await using var throttled = ThrottledStream.Wrap(source, options.ThrottleMbps, true);

        // Example: a 5 MiB file takes the single request; a file of exactly 20,971,520 bytes
        // already takes the session path.
        if (size < SessionThreshold)
        {
            using var request = await AuthorisedAsync(HttpMethod.Post, $"{Upload}/files/content", ct).ConfigureAwait(false);
            // The "attributes" part carries the file name and parent folder id as JSON. The file
            // part is added after it.
            var form = new MultipartFormDataContent
            {
                { new StringContent(JsonSerializer.Serialize(new { name, parent = new { id = folderId } })), "attributes" },
            };
            var file = new StreamContent(throttled);
            file.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
            form.Add(file, "file", name);
            request.Content = form;
            using var response = await Http.SendAsync(request, ct).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
                throw new IOException("Box upload failed: " + await ReadErrorAsync(response, ct).ConfigureAwait(false));
            // The single request gives no intermediate counts, so progress is reported once with
            // the full size.
            options.Progress?.Report(size);
            return new UploadResult(remoteRelativePath, size);
        }

        string sessionId;
        int partSize;
        // The session is opened with folder id, size and name. The reply supplies the session id
        // used in every part URL and the part size.
        using (var start = await AuthorisedAsync(HttpMethod.Post, $"{Upload}/files/upload_sessions", ct).ConfigureAwait(false))
        {
            start.Content = GoogleDriveDestination.JsonBody(new { folder_id = folderId, file_size = size, file_name = name });
            using var response = await Http.SendAsync(start, ct).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
                throw new IOException("Box refused the upload session: " + await ReadErrorAsync(response, ct).ConfigureAwait(false));
            using var document = JsonDocument.Parse(await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false));
            sessionId = document.RootElement.GetProperty("id").GetString()!;
            // Box decides the part size; every part but the last must be exactly that long.
            partSize = document.RootElement.GetProperty("part_size").GetInt32();
        }

        // Collects the part object Box returns for each accepted PUT, in upload order, for the
        // commit body.
        var parts = new List<JsonElement>();
        // Runs over every byte sent, in order, so the commit can carry the whole file's SHA-1.
        using var whole = IncrementalHash.CreateHash(HashAlgorithmName.SHA1);
        var buffer = new byte[partSize];
        long offset = 0;
        // The loop ends when offset reaches the declared size, or early if a read returns nothing.
        while (offset < size)
        {
            var read = await GoogleDriveDestination.ReadChunkAsync(throttled, buffer, ct).ConfigureAwait(false);
            if (read == 0) break;
            whole.AppendData(buffer, 0, read);
            using var part = await AuthorisedAsync(HttpMethod.Put, $"{Upload}/files/upload_sessions/{sessionId}", ct).ConfigureAwait(false);
            // This digest covers only this part's bytes.
            part.Headers.Add("Digest", "sha=" + Convert.ToBase64String(SHA1.HashData(buffer.AsSpan(0, read))));
            part.Content = new ByteArrayContent(buffer, 0, read);
            part.Content.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
            // Example: size 25,000,000 and part_size 8,388,608 give ranges 0-8388607,
            // 8388608-16777215 and a last part 16777216-24999999, all over 25000000.
            part.Content.Headers.ContentRange = new ContentRangeHeaderValue(offset, offset + read - 1, size);
            using var response = await Http.SendAsync(part, ct).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
                throw new IOException($"Box part at {offset:N0} failed: " + await ReadErrorAsync(response, ct).ConfigureAwait(false));
            using var document = JsonDocument.Parse(await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false));
            // Cloned because the document is disposed at the end of this iteration, and the
            // element must outlive it.
            parts.Add(document.RootElement.GetProperty("part").Clone());
            offset += read;
            // Reports the cumulative bytes accepted so far, after each successful part.
            options.Progress?.Report(offset);
        }

        using (var commit = await AuthorisedAsync(HttpMethod.Post, $"{Upload}/files/upload_sessions/{sessionId}/commit", ct).ConfigureAwait(false))
        {
            // GetHashAndReset finishes the SHA-1 accumulated over all parts.
            commit.Headers.Add("Digest", "sha=" + Convert.ToBase64String(whole.GetHashAndReset()));
            commit.Content = GoogleDriveDestination.JsonBody(new { parts });
            using var response = await Http.SendAsync(commit, ct).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
                throw new IOException("Box could not finish the upload: " + await ReadErrorAsync(response, ct).ConfigureAwait(false));
        }
        // Reports the size measured before upload, not the count of bytes read.
        return new UploadResult(remoteRelativePath, size);
    }

    public override async Task DownloadAsync(string remotePath, string localFile, IProgress<long>? progress, CancellationToken ct)
    {
        // The lookup resolves the parent through EnsureFolderAsync, so asking for a missing file
        // can still create its folders.
        var id = await FileIdAsync(remotePath, ct).ConfigureAwait(false)
            ?? throw new FileNotFoundException($"'{RemotePath(remotePath)}' was not found on Box.");
        // Box answers with a redirect to the file's download URL, which is followed.
        using var request = await AuthorisedAsync(HttpMethod.Get, $"{Api}/files/{id}/content", ct).ConfigureAwait(false);
        // ResponseHeadersRead lets the body be streamed into the file rather than buffered in
        // memory first.
        using var response = await Http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
            throw new IOException("Box download failed: " + await ReadErrorAsync(response, ct).ConfigureAwait(false));
        await DownloadToFileAsync(response, localFile, progress, ct).ConfigureAwait(false);
    }

    public override async Task DeleteAsync(string remotePath, CancellationToken ct)
    {
        // A file that is not found is left alone, so deleting an absent file is not an error.
        if (await FileIdAsync(remotePath, ct).ConfigureAwait(false) is { } id)
            await DeleteByIdAsync(id, ct).ConfigureAwait(false);
    }

    public override async Task<bool> ExistsAsync(string remotePath, CancellationToken ct) =>
        await FileIdAsync(remotePath, ct).ConfigureAwait(false) is not null;

    private async Task<string?> FileIdAsync(string remotePath, CancellationToken ct)
    {
        var remote = RemotePath(remotePath);
        var folderId = await EnsureFolderAsync(GoogleDriveDestination.ParentPath(remote), ct).ConfigureAwait(false);
        return await FindAsync(folderId, Path.GetFileName(remote), "file", ct).ConfigureAwait(false);
    }

    private async Task DeleteByIdAsync(string id, CancellationToken ct)
    {
        using var request = await AuthorisedAsync(HttpMethod.Delete, $"{Api}/files/{id}", ct).ConfigureAwait(false);
        using var response = await Http.SendAsync(request, ct).ConfigureAwait(false);
        // A 404 is tolerated, so an item already gone counts as deleted.
        if (!response.IsSuccessStatusCode && response.StatusCode != HttpStatusCode.NotFound)
            throw new IOException("Box delete failed: " + await ReadErrorAsync(response, ct).ConfigureAwait(false));
    }

    /// <summary>The id of the item of a type with a name inside a folder, or null.</summary>
    private async Task<string?> FindAsync(string folderId, string name, string type, CancellationToken ct)
    {
        // Listing is paged 1000 items per call.
        const int Page = 1000;
        for (var offset = 0; ; offset += Page)
        {
            using var request = await AuthorisedAsync(HttpMethod.Get,
                $"{Api}/folders/{folderId}/items?fields=id,name,type&limit={Page}&offset={offset}", ct).ConfigureAwait(false);
            using var response = await Http.SendAsync(request, ct).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
                throw new IOException("Box could not list a folder: " + await ReadErrorAsync(response, ct).ConfigureAwait(false));
            using var document = JsonDocument.Parse(await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false));
            var entries = document.RootElement.GetProperty("entries");
            foreach (var entry in entries.EnumerateArray())
            {
                // Matches type exactly and name case-insensitively; the first match in listing
                // order wins.
                if (entry.GetProperty("type").GetString() == type
                    && string.Equals(entry.GetProperty("name").GetString(), name, StringComparison.OrdinalIgnoreCase))
                    return entry.GetProperty("id").GetString();
            }
            var total = document.RootElement.TryGetProperty("total_count", out var t) ? t.GetInt32() : 0;
            // Stops on a short page or once the pages cover total_count. Example: 2500 items list
            // at offsets 0, 1000 and 2000, then 3000 ≥ 2500 ends the loop. A missing total_count
            // counts as 0 and ends after one page.
            if (entries.GetArrayLength() < Page || offset + Page >= total) return null;
        }
    }

    /// <summary>Walks (and creates as needed) a folder path from the root, whose id is "0".</summary>
    private async Task<string> EnsureFolderAsync(string path, CancellationToken ct)
    {
        // A whole path already resolved costs no calls.
        if (_folderCache.TryGetValue(path, out var cached)) return cached;
        // An empty path has no segments and resolves to the root id.
        var parentId = "0";
        var walked = "";
        foreach (var segment in path.Split('/', StringSplitOptions.RemoveEmptyEntries))
        {
            // Builds the prefixes "/a", "/a/b" and so on, used as cache keys so sibling paths
            // share resolved parents.
            walked += "/" + segment;
            if (_folderCache.TryGetValue(walked, out var known))
            {
                parentId = known;
                continue;
            }
            var id = await FindAsync(parentId, segment, "folder", ct).ConfigureAwait(false);
            if (id is null)
            {
                using var create = await AuthorisedAsync(HttpMethod.Post, $"{Api}/folders", ct).ConfigureAwait(false);
                create.Content = GoogleDriveDestination.JsonBody(new { name = segment, parent = new { id = parentId } });
                using var created = await Http.SendAsync(create, ct).ConfigureAwait(false);
                // The body is parsed before the status is checked, because both the conflict
                // details and the error message come from it.
                using var document = JsonDocument.Parse(await created.Content.ReadAsStringAsync(ct).ConfigureAwait(false));
                // A folder made in the meantime by someone else is reported as a conflict naming it.
                if (created.StatusCode == HttpStatusCode.Conflict
                    && document.RootElement.TryGetProperty("context_info", out var info)
                    && info.TryGetProperty("conflicts", out var conflicts) && conflicts.GetArrayLength() > 0)
                    id = conflicts[0].GetProperty("id").GetString();
                else if (!created.IsSuccessStatusCode)
                    throw new IOException($"Could not create the Box folder: {(int)created.StatusCode} {document.RootElement}");
                else
                    id = document.RootElement.GetProperty("id").GetString();
            }
            // Caches each prefix as it is resolved, so a later failure deeper down does not lose
            // the folders already found.
            _folderCache[walked] = id!;
            parentId = id!;
        }
        // The path is also cached in the form given, which may differ from the built prefixes,
        // such as without a leading slash.
        _folderCache[path] = parentId;
        return parentId;
    }
}
