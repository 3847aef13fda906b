/*
 * Moves files to and from Dropbox over HTTP, relying on members inherited from
 * CloudRestDestination for authorised requests, the client, chunk size and reading replies. Each
 * remote path passes through RemotePath, and call arguments travel as JSON in the Dropbox-API-Arg
 * header, or in a JSON body for the Api host. Uploads of up to 8 MiB go in one request; larger
 * ones open a session, append chunks at a running offset, and finish with the commit. A
 * non-success reply becomes an IOException, except a delete of a path already gone.
 */
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using MiriTo.Contracts;

namespace MiriTo.Engine.Destinations;

/// <summary>
/// Dropbox through its REST API: small files in one request, larger ones in an upload session.
/// </summary>
public sealed class DropboxDestination : CloudRestDestination
{
    /// <summary>
    /// File bytes go through this host (upload, session and download calls); metadata and delete
    /// calls use Api below.
    /// </summary>
    private const string Content = "https://content.dropboxapi.com/2";
    private const string Api = "https://api.dropboxapi.com/2";

    public DropboxDestination(DestinationDto config, string secret) : base(config, secret) { }

    public override DestinationKind Kind => DestinationKind.Dropbox;

    public override async Task<UploadResult> UploadAsync(string localFile, string remoteRelativePath,
        UploadOptions options, CancellationToken ct)
    {
        var path = RemotePath(remoteRelativePath);
        var size = new FileInfo(localFile).Length;
        // The same commit is sent by the single upload and by the session finish, so both paths
        // replace an existing file in place rather than writing a renamed copy.
        var commit = new { path, mode = "overwrite", autorename = false, mute = true, strict_conflict = false };

        await using var source = new FileStream(localFile, FileMode.Open, FileAccess.Read, FileShare.Read,
            64 * 1024, FileOptions.SequentialScan);
        // Both upload paths read through this wrapper, so ThrottleMbps limits small and large
        // files alike.
        await using var throttled = ThrottledStream.Wrap(source, options.ThrottleMbps, true);

        // Example: a file of exactly 8,388,608 bytes goes in one request; one byte more takes the
        // session path.
        if (size <= 8L * 1024 * 1024)
        {
            using var request = await AuthorisedAsync(HttpMethod.Post, $"{Content}/files/upload", ct).ConfigureAwait(false);
            request.Headers.Add("Dropbox-API-Arg", GoogleDriveDestination.JsonHeader(commit));
            var content = new StreamContent(throttled);
            content.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
            request.Content = content;
            using var response = await Http.SendAsync(request, ct).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
            {
                var error = await ReadErrorAsync(response, ct).ConfigureAwait(false);
                throw new IOException("Dropbox upload failed: " + error);
            }
            // Progress is reported once, with the full size, and only after the upload succeeded.
            options.Progress?.Report(size);
            return new UploadResult(remoteRelativePath, size);
        }

        // One buffer serves every chunk; each send is awaited before the next read overwrites it.
        var buffer = new byte[ChunkSize];
        var uploaded = 0L;

        // The first chunk rides on the start request, so the session never opens empty.
        var first = await GoogleDriveDestination.ReadChunkAsync(throttled, buffer, ct).ConfigureAwait(false);
        string sessionId;
        using (var start = await AuthorisedAsync(HttpMethod.Post, $"{Content}/files/upload_session/start", ct).ConfigureAwait(false))
        {
            start.Headers.Add("Dropbox-API-Arg", GoogleDriveDestination.JsonHeader(new { close = false }));
            start.Content = Octet(buffer, first);
            using var response = await Http.SendAsync(start, ct).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
            {
                var error = await ReadErrorAsync(response, ct).ConfigureAwait(false);
                throw new IOException("Dropbox refused the upload session: " + error);
            }
            using var document = JsonDocument.Parse(await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false));
            sessionId = document.RootElement.GetProperty("session_id").GetString()!;
        }
        // The cursor offset sent with each later request must equal the bytes already accepted.
        uploaded = first;
        options.Progress?.Report(uploaded);

        while (true)
        {
            var read = await GoogleDriveDestination.ReadChunkAsync(throttled, buffer, ct).ConfigureAwait(false);
            // Example with 8 MiB chunks and a 20 MiB file: the start takes 8, the next read
            // reaches 16 and is appended, the last 4 reach 20 and go with the finish. A read of 0,
            // from a file shorter than its earlier length, finishes with an empty body.
            if (read == 0 || uploaded + read >= size)
            {
                using var finish = await AuthorisedAsync(HttpMethod.Post, $"{Content}/files/upload_session/finish", ct).ConfigureAwait(false);
                finish.Headers.Add("Dropbox-API-Arg", GoogleDriveDestination.JsonHeader(new
                {
                    cursor = new { session_id = sessionId, offset = uploaded },
                    commit,
                }));
                finish.Content = Octet(buffer, read);
                using var response = await Http.SendAsync(finish, ct).ConfigureAwait(false);
                if (!response.IsSuccessStatusCode)
                {
                    var error = await ReadErrorAsync(response, ct).ConfigureAwait(false);
                    throw new IOException("Dropbox could not finish the upload: " + error);
                }
                // Counted only after the finish succeeded, for the last progress report.
                uploaded += read;
                options.Progress?.Report(uploaded);
                break;
            }

            using var append = await AuthorisedAsync(HttpMethod.Post, $"{Content}/files/upload_session/append_v2", ct).ConfigureAwait(false);
            append.Headers.Add("Dropbox-API-Arg", GoogleDriveDestination.JsonHeader(new { cursor = new { session_id = sessionId, offset = uploaded }, close = false }));
            append.Content = Octet(buffer, read);
            using var appendResponse = await Http.SendAsync(append, ct).ConfigureAwait(false);
            if (!appendResponse.IsSuccessStatusCode)
            {
                var error = await ReadErrorAsync(appendResponse, ct).ConfigureAwait(false);
                throw new IOException($"Dropbox chunk at {uploaded:N0} failed: " + error);
            }
            uploaded += read;
            options.Progress?.Report(uploaded);
        }

        // Returns the size taken before reading, not the count of bytes sent.
        return new UploadResult(remoteRelativePath, size);
    }

    public override async Task DownloadAsync(string remotePath, string localFile, IProgress<long>? progress, CancellationToken ct)
    {
        using var request = await AuthorisedAsync(HttpMethod.Post, $"{Content}/files/download", ct).ConfigureAwait(false);
        request.Headers.Add("Dropbox-API-Arg", GoogleDriveDestination.JsonHeader(new { path = RemotePath(remotePath) }));
        // ResponseHeadersRead lets the body stream into the file instead of being buffered whole
        // in memory.
        using var response = await Http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
        {
            var error = await ReadErrorAsync(response, ct).ConfigureAwait(false);
            throw new IOException("Dropbox download failed: " + error);
        }
        await DownloadToFileAsync(response, localFile, progress, ct).ConfigureAwait(false);
    }

    public override async Task DeleteAsync(string remotePath, CancellationToken ct)
    {
        using var request = await AuthorisedAsync(HttpMethod.Post, $"{Api}/files/delete_v2", ct).ConfigureAwait(false);
        request.Content = GoogleDriveDestination.JsonBody(new { path = RemotePath(remotePath) });
        using var response = await Http.SendAsync(request, ct).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
        {
            // The raw body is read here, not through ReadErrorAsync, so it can be searched for the
            // not-found tag.
            var error = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            // Already gone is success for a call whose whole job is removing one file.
            if (error.Contains("path_lookup/not_found", StringComparison.OrdinalIgnoreCase)) return;
            throw new IOException("Dropbox delete failed: " + error);
        }
    }

    public override async Task<bool> ExistsAsync(string remotePath, CancellationToken ct)
    {
        using var request = await AuthorisedAsync(HttpMethod.Post, $"{Api}/files/get_metadata", ct).ConfigureAwait(false);
        request.Content = GoogleDriveDestination.JsonBody(new { path = RemotePath(remotePath) });
        using var response = await Http.SendAsync(request, ct).ConfigureAwait(false);
        // Any non-success status, not only a missing path, reads as absent; exceptions from the
        // send itself still reach the caller.
        return response.IsSuccessStatusCode;
    }

    /// <summary>
    /// Only the first count bytes are sent, so a short final chunk carries no stale bytes from an
    /// earlier read.
    /// </summary>
    private static ByteArrayContent Octet(byte[] buffer, int count) =>
        new(buffer, 0, count) { Headers = { ContentType = new MediaTypeHeaderValue("application/octet-stream") } };
}
