using System.Net;
using System.Net.Http.Headers;
using System.Text.Json;
using MiriTo.Contracts;

namespace MiriTo.Engine.Destinations;

/// <summary>
/// Yandex.Disk through its REST API. Every transfer is two steps: the API hands out a link, and the
/// file goes to or comes from that link. Folders are made one level at a time.
/// </summary>
public sealed class YandexDiskDestination : CloudRestDestination
{
    private const string Resources = "https://cloud-api.yandex.net/v1/disk/resources";

    // Folders known to exist, for the life of this destination.
    private readonly HashSet<string> _folders = new(StringComparer.OrdinalIgnoreCase);

    public YandexDiskDestination(DestinationDto config, string secret) : base(config, secret) { }

    public override DestinationKind Kind => DestinationKind.YandexDisk;

    /// <summary>Yandex takes its token as "OAuth &lt;token&gt;".</summary>
    protected override string AuthScheme => "OAuth";

    /// <summary>
    /// The whole path is escaped, slashes included, because it travels as one query value.
    /// </summary>
    private static string Query(string path) => "path=" + Uri.EscapeDataString(path);

    public override async Task<UploadResult> UploadAsync(string localFile, string remoteRelativePath,
        UploadOptions options, CancellationToken ct)
    {
        var path = RemotePath(remoteRelativePath);
        // Parents must exist before an upload link can be issued for the path.
        await EnsureFolderAsync(GoogleDriveDestination.ParentPath(path), ct).ConfigureAwait(false);
        var size = new FileInfo(localFile).Length;

        // overwrite=true replaces an existing file, so a re-run does not fail on a name already
        // taken.
        var href = await LinkAsync($"{Resources}/upload?{Query(path)}&overwrite=true", "upload", ct).ConfigureAwait(false);
        await using var source = new FileStream(localFile, FileMode.Open, FileAccess.Read, FileShare.Read,
            64 * 1024, FileOptions.SequentialScan);
        await using var throttled = ThrottledStream.Wrap(source, options.ThrottleMbps, true);
        // The link carries its own authorisation, so the file goes without the token.
        using var request = new HttpRequestMessage(HttpMethod.Put, href)
        {
            Content = new StreamContent(throttled) { Headers = { ContentType = new MediaTypeHeaderValue("application/zip") } },
        };
        using var response = await Http.SendAsync(request, ct).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
            throw new IOException("Yandex.Disk upload failed: " + await ReadErrorAsync(response, ct).ConfigureAwait(false));
        // The upload is one request, so progress is reported once, with the whole size.
        options.Progress?.Report(size);
        return new UploadResult(remoteRelativePath, size);
    }

    public override async Task DownloadAsync(string remotePath, string localFile, IProgress<long>? progress, CancellationToken ct)
    {
        var href = await LinkAsync($"{Resources}/download?{Query(RemotePath(remotePath))}", "download", ct).ConfigureAwait(false);
        // Plain GetAsync sends no token; the download link carries its own authorisation.
        using var response = await Http.GetAsync(href, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
            throw new IOException("Yandex.Disk download failed: " + await ReadErrorAsync(response, ct).ConfigureAwait(false));
        await DownloadToFileAsync(response, localFile, progress, ct).ConfigureAwait(false);
    }

    public override async Task DeleteAsync(string remotePath, CancellationToken ct)
    {
        using var request = await AuthorisedAsync(HttpMethod.Delete,
            $"{Resources}?{Query(RemotePath(remotePath))}&permanently=true", ct).ConfigureAwait(false);
        using var response = await Http.SendAsync(request, ct).ConfigureAwait(false);
        // 204 deleted, 202 deleting; already gone is success too.
        if (!response.IsSuccessStatusCode && response.StatusCode != HttpStatusCode.NotFound)
            throw new IOException("Yandex.Disk delete failed: " + await ReadErrorAsync(response, ct).ConfigureAwait(false));
    }

    public override async Task<bool> ExistsAsync(string remotePath, CancellationToken ct)
    {
        using var request = await AuthorisedAsync(HttpMethod.Get,
            $"{Resources}?{Query(RemotePath(remotePath))}&fields=name", ct).ConfigureAwait(false);
        using var response = await Http.SendAsync(request, ct).ConfigureAwait(false);
        // Any failure counts as "not there", errors other than 404 included.
        return response.IsSuccessStatusCode;
    }

    /// <summary>Asks the API for the link a file goes to or comes from.</summary>
    private async Task<string> LinkAsync(string url, string what, CancellationToken ct)
    {
        using var request = await AuthorisedAsync(HttpMethod.Get, url, ct).ConfigureAwait(false);
        using var response = await Http.SendAsync(request, ct).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
            throw new IOException($"Yandex.Disk refused the {what}: " + await ReadErrorAsync(response, ct).ConfigureAwait(false));
        using var document = JsonDocument.Parse(await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false));
        // A missing href throws from GetProperty; only a null href reaches the message below.
        return document.RootElement.GetProperty("href").GetString()
            ?? throw new IOException($"Yandex.Disk did not return a {what} link.");
    }

    /// <summary>Makes each level of a folder path that is not there yet; 409 means it already is.</summary>
    private async Task EnsureFolderAsync(string path, CancellationToken ct)
    {
        var walked = "";
        foreach (var segment in path.Split('/', StringSplitOptions.RemoveEmptyEntries))
        {
            walked += "/" + segment;
            if (_folders.Contains(walked)) continue;
            using var request = await AuthorisedAsync(HttpMethod.Put, $"{Resources}?{Query(walked)}", ct).ConfigureAwait(false);
            using var response = await Http.SendAsync(request, ct).ConfigureAwait(false);
            // 409 means the level is already there. It is recorded like a created one.
            if (!response.IsSuccessStatusCode && response.StatusCode != HttpStatusCode.Conflict)
                throw new IOException("Could not create the Yandex.Disk folder: " + await ReadErrorAsync(response, ct).ConfigureAwait(false));
            _folders.Add(walked);
        }
    }
}
