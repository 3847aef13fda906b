using System.Net;
using System.Net.Http.Headers;
using System.Text.Json;
using MiriTo.Contracts;

namespace MiriTo.Engine.Destinations;

/// <summary>
/// OneDrive and OneDrive for Business through Microsoft Graph. Items are addressed by path, and
/// Graph creates any missing folder on the way, so no folder walk is needed. Small files go up in
/// one request; larger ones through an upload session.
/// </summary>
public sealed class OneDriveDestination : CloudRestDestination
{
    private const string Drive = "https://graph.microsoft.com/v1.0/me/drive";

    /// <summary>Graph's simple upload takes up to 4 MiB.</summary>
    private const long SimpleUploadLimit = 4L * 1024 * 1024;

    /// <summary>Upload session chunks must be a multiple of 320 KiB: 32 of them.</summary>
    private const int SessionChunk = 32 * 320 * 1024;

    public OneDriveDestination(DestinationDto config, string secret) : base(config, secret) { }

    /// <summary>OneDrive or OneDrive Business, as configured; both speak the same API.</summary>
    public override DestinationKind Kind => Config.Kind == DestinationKind.OneDriveBusiness
        ? DestinationKind.OneDriveBusiness
        : DestinationKind.OneDrive;

    /// <summary>"/a b/c.zip" gives ".../root:/a%20b/c.zip:", the path form of an item.</summary>
    private string Item(string relative) =>
        $"{Drive}/root:{string.Join('/', RemotePath(relative).Split('/').Select(Uri.EscapeDataString))}:";

    public override async Task<UploadResult> UploadAsync(string localFile, string remoteRelativePath,
        UploadOptions options, CancellationToken ct)
    {
        var size = new FileInfo(localFile).Length;
        await using var source = new FileStream(localFile, FileMode.Open, FileAccess.Read, FileShare.Read,
            64 * 1024, FileOptions.SequentialScan);
        await using var throttled = ThrottledStream.Wrap(source, options.ThrottleMbps, true);

        if (size <= SimpleUploadLimit)
        {
            using var request = await AuthorisedAsync(HttpMethod.Put,
                $"{Item(remoteRelativePath)}/content?@microsoft.graph.conflictBehavior=replace", ct).ConfigureAwait(false);
            request.Content = new StreamContent(throttled) { Headers = { ContentType = new MediaTypeHeaderValue("application/octet-stream") } };
            using var response = await Http.SendAsync(request, ct).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
                throw new IOException($"{Config.DisplayName} upload failed: " + await ReadErrorAsync(response, ct).ConfigureAwait(false));
            options.Progress?.Report(size);
            return new UploadResult(remoteRelativePath, size);
        }

        string uploadUrl;
        using (var start = await AuthorisedAsync(HttpMethod.Post, $"{Item(remoteRelativePath)}/createUploadSession", ct).ConfigureAwait(false))
        {
            start.Content = GoogleDriveDestination.JsonBody(new Dictionary<string, object>
            {
                ["item"] = new Dictionary<string, string> { ["@microsoft.graph.conflictBehavior"] = "replace" },
            });
            using var response = await Http.SendAsync(start, ct).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
                throw new IOException($"{Config.DisplayName} refused the upload session: " + await ReadErrorAsync(response, ct).ConfigureAwait(false));
            using var document = JsonDocument.Parse(await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false));
            uploadUrl = document.RootElement.GetProperty("uploadUrl").GetString()
                ?? throw new IOException($"{Config.DisplayName} did not return an upload URL.");
        }

        // The session URL carries its own authorisation, so the chunks go without the token.
        var buffer = new byte[SessionChunk];
        long offset = 0;
        while (offset < size)
        {
            var read = await GoogleDriveDestination.ReadChunkAsync(throttled, buffer, ct).ConfigureAwait(false);
            if (read == 0) break;
            using var content = new ByteArrayContent(buffer, 0, read);
            content.Headers.ContentRange = new ContentRangeHeaderValue(offset, offset + read - 1, size);
            using var chunk = new HttpRequestMessage(HttpMethod.Put, uploadUrl) { Content = content };
            using var response = await Http.SendAsync(chunk, ct).ConfigureAwait(false);
            // 202 takes an intermediate chunk; 200 or 201 completes the file.
            if (!response.IsSuccessStatusCode)
                throw new IOException($"{Config.DisplayName} chunk at {offset:N0} failed: " + await ReadErrorAsync(response, ct).ConfigureAwait(false));
            offset += read;
            options.Progress?.Report(offset);
        }
        return new UploadResult(remoteRelativePath, size);
    }

    public override async Task DownloadAsync(string remotePath, string localFile, IProgress<long>? progress, CancellationToken ct)
    {
        // Graph answers with a redirect to a pre-authorised download URL, which is followed.
        using var request = await AuthorisedAsync(HttpMethod.Get, $"{Item(remotePath)}/content", ct).ConfigureAwait(false);
        using var response = await Http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
            throw new IOException($"{Config.DisplayName} download failed: " + await ReadErrorAsync(response, ct).ConfigureAwait(false));
        await DownloadToFileAsync(response, localFile, progress, ct).ConfigureAwait(false);
    }

    public override async Task DeleteAsync(string remotePath, CancellationToken ct)
    {
        using var request = await AuthorisedAsync(HttpMethod.Delete, Item(remotePath), ct).ConfigureAwait(false);
        using var response = await Http.SendAsync(request, ct).ConfigureAwait(false);
        // Already gone is success for a call whose whole job is removing one file.
        if (!response.IsSuccessStatusCode && response.StatusCode != HttpStatusCode.NotFound)
            throw new IOException($"{Config.DisplayName} delete failed: " + await ReadErrorAsync(response, ct).ConfigureAwait(false));
    }

    public override async Task<bool> ExistsAsync(string remotePath, CancellationToken ct)
    {
        using var request = await AuthorisedAsync(HttpMethod.Get, Item(remotePath), ct).ConfigureAwait(false);
        using var response = await Http.SendAsync(request, ct).ConfigureAwait(false);
        return response.IsSuccessStatusCode;
    }
}
