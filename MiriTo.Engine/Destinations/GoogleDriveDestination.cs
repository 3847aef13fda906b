/*
 * Stores, fetches, deletes and checks files in Google Drive by resolving a slash-separated remote
 * path to Drive ids. Every operation first turns the parent path into a folder id through
 * EnsureFolderAsync, which walks the path one level at a time, creating any missing folder and
 * caching each level's id. It then finds the file by name inside that folder with FindIdAsync.
 * Upload deletes any match it finds, opens a resumable session, and PUTs the file in sequential
 * chunks read by ReadChunkAsync. The folder cache is the only state kept between calls.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using MiriTo.Contracts;

namespace MiriTo.Engine.Destinations;

/// <summary>
/// The destination backed by the Google Drive v3 REST API. Upload uses a
/// RESUMABLE session driven chunk by chunk through the existing
/// <see cref="ThrottledStream"/>; folders are created on demand and their ids
/// memoised.
/// </summary>
public sealed class GoogleDriveDestination : CloudRestDestination
{
    /// <summary>
    /// ApiRoot serves lookups, folder creation, downloads and deletes, while UploadRoot is used
    /// only to open the resumable session.
    /// </summary>
    private const string ApiRoot = "https://www.googleapis.com/drive/v3";
    private const string UploadRoot = "https://www.googleapis.com/upload/drive/v3";
    /// <summary>
    /// Used both to restrict folder lookups to folders and to mark new folders when they are
    /// created.
    /// </summary>
    private const string FolderMime = "application/vnd.google-apps.folder";

    // Path → folder id, memoised for the life of this destination.
    private readonly Dictionary<string, string> _folderCache = new(System.StringComparer.OrdinalIgnoreCase);

    /// <summary>Builds the destination.</summary>
    public GoogleDriveDestination(DestinationDto config, string secret) : base(config, secret) { }

    /// <inheritdoc />
    public override DestinationKind Kind => DestinationKind.GoogleDrive;

    /// <inheritdoc />
    public override async Task<UploadResult> UploadAsync(
        string localFile, string remoteRelativePath, UploadOptions options, CancellationToken ct)
    {
        // For example, a remote path of "/backups/job.zip" gives the parent "/backups" and the
        // file name "job.zip".
        string remote = RemotePath(remoteRelativePath);
        string parent = ParentPath(remote);
        string fileName = Path.GetFileName(remote);

        // The parent id must exist before the session opens, because the session metadata names it
        // in parents.
        string folderId = await EnsureFolderAsync(parent, ct).ConfigureAwait(false);

        // Delete-first keeps re-runs idempotent.
        string? existing = await FindIdAsync(fileName, folderId, ct).ConfigureAwait(false);
        // Only the first match that FindIdAsync returns is deleted before the new file is written.
        if (existing is not null)
        {
            await DeleteByIdAsync(existing, ct).ConfigureAwait(false);
        }

        // The length is taken once, so the session header and every Content-Range total agree, and
        // the loop stops at this many bytes.
        long size = new FileInfo(localFile).Length;

        // Start a resumable session: metadata goes first, the session URL
        // comes back in the Location header.
        string sessionUrl;
        using (var start = await AuthorisedAsync(
            HttpMethod.Post, $"{UploadRoot}/files?uploadType=resumable&supportsAllDrives=true", ct)
                .ConfigureAwait(false))
        {
            // The session metadata carries the file name and parent folder, so the chunk requests
            // that follow send bytes only.
            start.Content = JsonContent.Create(new { name = fileName, parents = new[] { folderId } });
            // These headers declare the type and total length of the bytes that will follow,
            // before any are sent.
            start.Headers.Add("X-Upload-Content-Type", "application/zip");
            start.Headers.Add("X-Upload-Content-Length", size.ToString());
            using var opened = await Http.SendAsync(start, ct).ConfigureAwait(false);
            if (!opened.IsSuccessStatusCode)
            {
                string body = await ReadErrorAsync(opened, ct).ConfigureAwait(false);
                throw new IOException($"Google Drive refused the upload session: {body}");
            }
            // Every chunk is sent to the URL in the Location header, and a success response
            // without one is treated as an error.
            sessionUrl = opened.Headers.Location?.ToString()
                ?? throw new IOException("Google Drive did not return a resumable upload URL.");
        }

        // FileShare.Read lets other readers open the file during the upload, and SequentialScan
        // suits the single front-to-back pass.
        await using var source = new FileStream(localFile, FileMode.Open, FileAccess.Read,
            FileShare.Read, 64 * 1024, FileOptions.SequentialScan);
        // With leaveOpen the wrapper leaves the file stream open, and the file stream is disposed
        // by its own await using after the wrapper.
        await using var throttled = ThrottledStream.Wrap(source, options.ThrottleMbps, leaveOpen: true);

        // One buffer is reused for every chunk, and each chunk's content wraps only its first read
        // bytes.
        var buffer = new byte[ChunkSize];
        long offset = 0;
        while (offset < size)
        {
            int read = await ReadChunkAsync(throttled, buffer, ct).ConfigureAwait(false);
            // A zero read means the file ended before the recorded size was reached, and the loop
            // then stops without sending a chunk.
            if (read == 0) break;

            using var content = new ByteArrayContent(buffer, 0, read);
            // With size 10 and 4-byte chunks, the ranges are bytes 0-3/10, then 4-7/10, then
            // 8-9/10.
            content.Headers.ContentRange = new ContentRangeHeaderValue(
                offset, offset + read - 1, size);
            content.Headers.ContentType = new MediaTypeHeaderValue("application/zip");

            using var request = new HttpRequestMessage(HttpMethod.Put, sessionUrl) { Content = content };
            using var response = await Http.SendAsync(request, ct).ConfigureAwait(false);

            // 308 means the intermediate chunk was accepted; 2xx completes.
            if (response.StatusCode != HttpStatusCode.PermanentRedirect && !response.IsSuccessStatusCode)
            {
                // Any status other than 308 or 2xx aborts the whole upload, and the message
                // includes the offset of the failed chunk.
                string detail = await ReadErrorAsync(response, ct).ConfigureAwait(false);
                throw new IOException($"Google Drive chunk at {offset:N0} failed: {detail}");
            }
            offset += read;
            // Progress receives the running byte total after each accepted chunk, not the size of
            // that chunk.
            options.Progress?.Report(offset);
        }

        // The result echoes the caller's relative path rather than the resolved remote path.
        return new UploadResult(remoteRelativePath, size, null);
    }

    /// <inheritdoc />
    public override async Task DownloadAsync(
        string remotePath, string localFile, IProgress<long>? progress, CancellationToken ct)
    {
        string remote = RemotePath(remotePath);
        // Resolving the parent goes through EnsureFolderAsync, so a missing folder chain is
        // created before the file lookup can fail with FileNotFoundException.
        string folderId = await EnsureFolderAsync(ParentPath(remote), ct).ConfigureAwait(false);
        string id = await FindIdAsync(Path.GetFileName(remote), folderId, ct).ConfigureAwait(false)
            ?? throw new FileNotFoundException($"'{remote}' was not found on Google Drive.");

        using var request = await AuthorisedAsync(
            HttpMethod.Get, $"{ApiRoot}/files/{id}?alt=media&supportsAllDrives=true", ct).ConfigureAwait(false);
        // ResponseHeadersRead returns once the headers arrive, so DownloadToFileAsync can read the
        // body as it streams in.
        using var response = await Http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct)
            .ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
        await DownloadToFileAsync(response, localFile, progress, ct).ConfigureAwait(false);
    }

    /// <inheritdoc />
    public override async Task DeleteAsync(string remotePath, CancellationToken ct)
    {
        string remote = RemotePath(remotePath);
        string folderId = await EnsureFolderAsync(ParentPath(remote), ct).ConfigureAwait(false);
        string? id = await FindIdAsync(Path.GetFileName(remote), folderId, ct).ConfigureAwait(false);
        // A file that is not found is not an error, so deleting a missing file does nothing.
        if (id is not null)
        {
            await DeleteByIdAsync(id, ct).ConfigureAwait(false);
        }
    }

    /// <inheritdoc />
    public override async Task<bool> ExistsAsync(string remotePath, CancellationToken ct)
    {
        string remote = RemotePath(remotePath);
        string folderId = await EnsureFolderAsync(ParentPath(remote), ct).ConfigureAwait(false);
        return await FindIdAsync(Path.GetFileName(remote), folderId, ct).ConfigureAwait(false) is not null;
    }

    private async Task DeleteByIdAsync(string id, CancellationToken ct)
    {
        using var request = await AuthorisedAsync(
            HttpMethod.Delete, $"{ApiRoot}/files/{id}?supportsAllDrives=true", ct).ConfigureAwait(false);
        using var response = await Http.SendAsync(request, ct).ConfigureAwait(false);
        // A 404 counts as done, so a file that is already gone does not fail the delete.
        if (!response.IsSuccessStatusCode && response.StatusCode != HttpStatusCode.NotFound)
        {
            string detail = await ReadErrorAsync(response, ct).ConfigureAwait(false);
            throw new IOException($"Google Drive delete failed: {detail}");
        }
    }

    /// <summary>Finds a file by name inside a parent folder, or null.</summary>
    private async Task<string?> FindIdAsync(string name, string parentId, CancellationToken ct)
    {
        // Backslashes are escaped before quotes so the quote escapes are not doubled: it's a\b.zip
        // becomes 'it\'s a\\b.zip'. The whole query is then URL-escaped.
        string query = Uri.EscapeDataString(
            $"name = '{name.Replace("\\", "\\\\").Replace("'", "\\'")}' and '{parentId}' in parents and trashed = false");
        // Both all-drives flags make the search include shared drives, and the fields filter
        // returns only id and name.
        using var request = await AuthorisedAsync(
            HttpMethod.Get, $"{ApiRoot}/files?q={query}&fields=files(id,name)&pageSize=10" +
                              "&supportsAllDrives=true&includeItemsFromAllDrives=true", ct).ConfigureAwait(false);
        using var response = await Http.SendAsync(request, ct).ConfigureAwait(false);
        // A failed lookup throws rather than reading as "not found".
        if (!response.IsSuccessStatusCode)
        {
            string detail = await ReadErrorAsync(response, ct).ConfigureAwait(false);
            throw new IOException($"Google Drive lookup failed: {detail}");
        }

        using var json = JsonDocument.Parse(await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false));
        var files = json.RootElement.GetProperty("files");
        // When several files share the name, only the first listed id is returned and the rest are
        // ignored.
        return files.GetArrayLength() > 0 ? files[0].GetProperty("id").GetString() : null;
    }

    /// <summary>
    /// Walks (and creates as needed) a nested folder path, caching every
    /// level's id. Returns the leaf folder id; the empty path resolves to the
    /// drive root.
    /// </summary>
    private async Task<string> EnsureFolderAsync(string path, CancellationToken ct)
    {
        // The cache key is the path string exactly as passed in, compared without regard to case.
        if (_folderCache.TryGetValue(path, out string? cached)) return cached;

        // "root" is the Drive alias for the top folder, so "/" and "" have no segments and return
        // it.
        string parentId = "root";
        string walked = "";
        // RemoveEmptyEntries skips doubled and trailing slashes, so "/a//b/" walks a, then b.
        foreach (string segment in path.Split('/', System.StringSplitOptions.RemoveEmptyEntries))
        {
            // Level keys always start with "/", so "a/b" and "/a/b" share the keys "/a" and
            // "/a/b".
            walked += "/" + segment;
            if (_folderCache.TryGetValue(walked, out string? known))
            {
                parentId = known;
                continue;
            }

            // Matching on the folder MIME type keeps a file with the same name from being taken as
            // the folder.
            string query = Uri.EscapeDataString(
                $"name = '{segment.Replace("\\", "\\\\").Replace("'", "\\'")}' and mimeType = '{FolderMime}' and '{parentId}' in parents and trashed = false");
            string? id;
            using (var find = await AuthorisedAsync(
                HttpMethod.Get, $"{ApiRoot}/files?q={query}&fields=files(id)&pageSize=1" +
                                "&supportsAllDrives=true&includeItemsFromAllDrives=true", ct)
                    .ConfigureAwait(false))
            using (var response = await Http.SendAsync(find, ct).ConfigureAwait(false))
            {
                // Like FindIdAsync, a failed folder lookup throws, because creating a folder
                // after a failed lookup could make a duplicate.
                response.EnsureSuccessStatusCode();
                using var json = JsonDocument.Parse(await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false));
                var files = json.RootElement.GetProperty("files");
                id = files.GetArrayLength() > 0
                    ? files[0].GetProperty("id").GetString() : null;
            }

            // Nothing was found under this parent, so the folder is created there, and its new id
            // becomes the parent for the next segment.
            if (id is null)
            {
                using var create = await AuthorisedAsync(HttpMethod.Post,
                    $"{ApiRoot}/files?supportsAllDrives=true", ct).ConfigureAwait(false);
                create.Content = JsonContent.Create(new { name = segment, mimeType = FolderMime, parents = new[] { parentId } });
                using var created = await Http.SendAsync(create, ct).ConfigureAwait(false);
                if (!created.IsSuccessStatusCode)
                {
                    string detail = await ReadErrorAsync(created, ct).ConfigureAwait(false);
                    throw new IOException($"Could not create the Google Drive folder: {detail}");
                }
                using var json = JsonDocument.Parse(await created.Content.ReadAsStringAsync(ct).ConfigureAwait(false));
                id = json.RootElement.GetProperty("id").GetString();
            }

            // Each level is cached as soon as its id is known, so later paths that share a prefix
            // skip those lookups.
            _folderCache[walked] = id!;
            parentId = id!;
        }
        // The caller's exact string is cached too, because it may differ from the walked key, as
        // "a/b" differs from "/a/b".
        _folderCache[path] = parentId;
        return parentId;
    }

    /// <summary>The parent folder of a remote path.</summary>
    internal static string ParentPath(string path)
    {
        int slash = path.LastIndexOf('/');
        // Examples: "/x/y.zip" gives "/x", while "/y.zip" (slash at index 0) and "y.zip" (no
        // slash) both give "/".
        return slash > 0 ? path[..slash] : "/";
    }

    /// <summary>
    /// Reads a stream until the buffer is full or the stream ends.
    /// </summary>
    internal static async Task<int> ReadChunkAsync(Stream source, byte[] buffer, CancellationToken ct)
    {
        int total = 0;
        // A single ReadAsync may return fewer bytes than asked for, so reads continue until the
        // buffer is full.
        while (total < buffer.Length)
        {
            int read = await source.ReadAsync(buffer.AsMemory(total, buffer.Length - total), ct).ConfigureAwait(false);
            // The result is less than the buffer length only at end of stream, and it is 0 when
            // the stream was already at its end.
            if (read == 0) break;
            total += read;
        }
        return total;
    }

    /// <summary>Serialises a value for a header, every non-ASCII character escaped as \uXXXX.</summary>
    internal static string JsonHeader(object value) => JsonSerializer.Serialize(value,
        new JsonSerializerOptions { Encoder = JavaScriptEncoder.Default });

    /// <summary>Builds a JSON request body.</summary>
    internal static StringContent JsonBody(object value) =>
        new(JsonSerializer.Serialize(value), Encoding.UTF8, "application/json");
}
