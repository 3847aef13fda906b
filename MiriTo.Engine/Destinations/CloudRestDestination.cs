using System.Net.Http.Headers;
using MiriTo.Contracts;
using MiriTo.Engine.Destinations.OAuth;

namespace MiriTo.Engine.Destinations;

/// <summary>
/// What every cloud drive spoken to over its REST API shares: the folder inside the account, the
/// sign-in (a refresh token turned into access tokens as they expire), and the HTTP plumbing.
/// The drives themselves are not listable (see <see cref="ListingSupport"/>).
/// </summary>
public abstract class CloudRestDestination : IBackupDestination
{
    /// <summary>Bytes per request of a chunked upload: a multiple of 256 KiB, as Google Drive needs.</summary>
    protected const int ChunkSize = 8 * 1024 * 1024;

    /// <summary>
    /// One client for every cloud drive, so connections are pooled across runs. No overall timeout:
    /// a long upload is ended by its cancellation token, not by the clock.
    /// </summary>
    internal static readonly HttpClient SharedHttp = new() { Timeout = Timeout.InfiniteTimeSpan };

    /// <summary>
    /// A provider URL as it is called: unchanged, or with scheme and host replaced by the base URL
    /// in MIRITO_CLOUD_API, which sends every API and token call to one stand-in.
    /// </summary>
    internal static string ApiUrl(string url) =>
        Environment.GetEnvironmentVariable("MIRITO_CLOUD_API") is { Length: > 0 } api
            ? api.TrimEnd('/') + url[new Uri(url).GetLeftPart(UriPartial.Authority).Length..]
            : url;

    /// <summary>
    /// Where destinations' secrets are kept ("dest", id, "secret"), so a refresh token the provider
    /// rotates replaces the stored one. Set by the agent at start-up, as <see cref="Security.KnownHosts.Current"/> is.
    /// </summary>
    public static MiriTo.Core.Storage.SecretStore? Secrets { get; set; }

    private readonly string _secret;
    private CloudCredential? _credential;
    private string? _accessToken;
    private DateTime _accessExpiresUtc;

    protected CloudRestDestination(DestinationDto config, string secret)
    {
        Config = config;
        _secret = secret;
    }

    protected DestinationDto Config { get; }

    protected HttpClient Http => SharedHttp;

    public abstract DestinationKind Kind { get; }
    public bool SupportsImmutability => false;

    /// <summary>How the access token is presented; most providers take a Bearer token.</summary>
    protected virtual string AuthScheme => "Bearer";

    public string Describe() => $"{Config.DisplayName}:{RemotePath("")}";

    /// <summary>
    /// The absolute path inside the account of a path relative to the destination's folder, always
    /// with a leading slash: "/MiriTo/CRM" and "job/a.zip" give "/MiriTo/CRM/job/a.zip".
    /// </summary>
    protected string RemotePath(string relative)
    {
        var root = Config.Target.Replace('\\', '/').Trim().Trim('/');
        var rest = relative.Replace('\\', '/').Trim('/');
        var joined = root.Length == 0 ? rest : rest.Length == 0 ? root : root + "/" + rest;
        return "/" + joined;
    }

    /// <summary>Proves the sign-in by fetching an access token.</summary>
    public async Task ConnectAsync(CancellationToken ct) => await AccessTokenAsync(ct).ConfigureAwait(false);

    /// <summary>A request to the provider carrying a current access token.</summary>
    protected async Task<HttpRequestMessage> AuthorisedAsync(HttpMethod method, string url, CancellationToken ct)
    {
        var token = await AccessTokenAsync(ct).ConfigureAwait(false);
        var request = new HttpRequestMessage(method, ApiUrl(url));
        request.Headers.Authorization = new AuthenticationHeaderValue(AuthScheme, token);
        return request;
    }

    private async Task<string> AccessTokenAsync(CancellationToken ct)
    {
        // A token within a minute of expiring is renewed now rather than failing mid-request.
        if (_accessToken is not null && DateTime.UtcNow < _accessExpiresUtc.AddMinutes(-1))
            return _accessToken;

        var info = CloudProviders.Get(Kind);
        _credential ??= CloudCredential.FromJson(_secret)
            ?? throw new InvalidOperationException(
                $"This {info.DisplayName} destination has not been signed in to. Open it in the MiriTo console and sign in.");
        var reply = await OAuthBrowserFlow.RequestTokenAsync(info, _credential.ClientId, _credential.ClientSecret,
            new Dictionary<string, string> { ["grant_type"] = "refresh_token", ["refresh_token"] = _credential.RefreshToken },
            ct).ConfigureAwait(false);
        // Providers that rotate refresh tokens hand out a new one with each refresh, and Box stops
        // taking the old one: the new one is the one that works from now on, here and in the store.
        if (!string.IsNullOrEmpty(reply.RefreshToken) && reply.RefreshToken != _credential.RefreshToken)
        {
            _credential.RefreshToken = reply.RefreshToken;
            if (Secrets is { } store && store.Has("dest", Config.Id, "secret"))
                await store.SetAsync("dest", Config.Id, "secret", _credential.ToJson(), ct).ConfigureAwait(false);
        }
        _accessToken = reply.AccessToken;
        _accessExpiresUtc = reply.ExpiresUtc;
        return _accessToken;
    }

    /// <summary>The status and the start of the body of a failed call, for the run log.</summary>
    protected static async Task<string> ReadErrorAsync(HttpResponseMessage response, CancellationToken ct)
    {
        var body = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
        return $"{(int)response.StatusCode} {response.ReasonPhrase}" +
               (string.IsNullOrWhiteSpace(body) ? "" : " — " + OAuthBrowserFlow.Shorten(body.Trim()));
    }

    /// <summary>Streams a successful response body into a local file, reporting the bytes written.</summary>
    protected static async Task DownloadToFileAsync(HttpResponseMessage response, string localFile, IProgress<long>? progress, CancellationToken ct)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(localFile))!);
        await using var input = await response.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
        await using var output = new FileStream(localFile, FileMode.Create, FileAccess.Write, FileShare.None, 1 << 16);
        await FolderDestination.CopyAsync(input, output, progress, ct).ConfigureAwait(false);
    }

    public abstract Task<UploadResult> UploadAsync(string localFile, string remoteRelativePath, UploadOptions options, CancellationToken ct);
    public abstract Task DownloadAsync(string remotePath, string localFile, IProgress<long>? progress, CancellationToken ct);
    public abstract Task DeleteAsync(string remotePath, CancellationToken ct);
    public abstract Task<bool> ExistsAsync(string remotePath, CancellationToken ct);

    public virtual ValueTask DisposeAsync() => ValueTask.CompletedTask;
}
