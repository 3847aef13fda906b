using System.Threading.Tasks;
using Azure;
using Azure.Storage;
using Azure.Storage.Blobs;
using Azure.Storage.Blobs.Models;
using MiriTo.Contracts;
using MiriTo.Core.Security;

namespace MiriTo.Engine.Destinations;

/// <summary>
/// Azure Blob Storage. Three shapes of credential are accepted and told apart by what they look
/// like: a full connection string, a SAS token for one container, or — combined with the account
/// name from the Folder/URL field — the storage account key or an account SAS token.
///
/// Immutability is the point of sending anything to blob storage at all. When the job asks for
/// it, each archive gets an immutability policy as it is uploaded (version-level WORM), which is
/// what stops a compromised machine from being able to delete its own backups five minutes after
/// taking them. The container has to have version-level immutable storage enabled for this to
/// succeed; when it does not, the upload still goes through and a warning is recorded, which is
/// better than a job that fails because an optional control is not available.
/// </summary>
public sealed class AzureBlobDestination : IBackupDestination, IAsyncDisposable, IListableDestination, IRangeReadableDestination
{
    public DestinationKind Kind => DestinationKind.AzureBlob;
    public bool SupportsImmutability => true;

    private readonly DestinationDto _config;
    private readonly string? _secret;
    private BlobContainerClient? _container;
    private string _prefix;

    public AzureBlobDestination(DestinationDto config, string? secret)
    {
        _config = config;
        _secret = secret;
        _prefix = "";
    }

    public string Describe() => CredentialRedaction.Redact(_config.Target);

    public async Task ConnectAsync(CancellationToken ct)
    {
        BuildClient();
        try
        {
            await _container!.CreateIfNotExistsAsync(cancellationToken: ct).ConfigureAwait(false);
        }
        catch (RequestFailedException e) when (e.Status == 403)
        {
            // A container SAS may not create containers; the container it names is there already.
        }
    }

    internal BlobContainerClient BuildClient()
    {
        // The target is split as "container/prefix/…". For example, "backups/site1/" gives
        // container "backups" and prefix "site1".
        var target = _config.Target.Trim().Trim('/');
        var slash = target.IndexOf('/');
        var container = slash < 0 ? target : target[..slash];
        _prefix = slash < 0 ? "" : target[(slash + 1)..].Trim('/');

        // A blank secret falls back to Secondary, which holds the account name. The last branch
        // refuses to use it as a key on its own.
        var credential = !string.IsNullOrWhiteSpace(_secret) ? _secret! : _config.Secondary ?? "";

        // Connection strings are checked first, because they can also contain ':' and '=' and
        // would otherwise match the later forms.
        if (credential.Contains("AccountKey=", StringComparison.OrdinalIgnoreCase) ||
            credential.StartsWith("DefaultEndpointsProtocol", StringComparison.OrdinalIgnoreCase) ||
            credential.StartsWith("UseDevelopmentStorage=", StringComparison.OrdinalIgnoreCase))
        {
            _container = new BlobServiceClient(credential).GetBlobContainerClient(container);
            return _container;
        }
        if (credential.StartsWith("http", StringComparison.OrdinalIgnoreCase))
        {
            // A container SAS URL carries its own container: the Folder/URL field is then unused.
            _container = new BlobContainerClient(new Uri(credential));
            return _container;
        }

        var account = AccountName();
        // The SAS check comes before the "account:key" check because a SAS token has no ':' and
        // needs the account name.
        if (account.Length > 0 && LooksLikeSasToken(credential))
        {
            // A leading '?' is removed so that a token pasted with or without one produces a
            // single '?'.
            var sasUri = new Uri($"https://{account}.blob.core.windows.net/{container}?{credential.TrimStart('?')}");
            _container = new BlobContainerClient(sasUri);
            return _container;
        }
        if (credential.Contains(':', StringComparison.Ordinal))
        {
            // The legacy "account:key" form, kept working so an existing job does not stop.
            var parts = credential.Split(':', 2);
            var shared = new StorageSharedKeyCredential(parts[0], parts[1]);
            _container = new BlobContainerClient(new Uri("https://" + parts[0] + ".blob.core.windows.net/" + container), shared);
            return _container;
        }
        // This branch is skipped when the credential is just the Secondary value, so an account
        // name is never used as its own key.
        if (account.Length > 0 && credential.Length > 0 && credential != _config.Secondary)
        {
            var shared = new StorageSharedKeyCredential(account, credential);
            _container = new BlobContainerClient(new Uri("https://" + account + ".blob.core.windows.net/" + container), shared);
            return _container;
        }

        throw new InvalidOperationException(
            "Azure Blob needs a connection string, a container SAS URL, or an account name with its access key or SAS token.");
    }

    /// <summary>
    /// Whether a credential is a SAS query string: it starts with sv= or sig=, or carries a signature.
    /// </summary>
    internal static bool LooksLikeSasToken(string credential)
    {
        var t = credential.TrimStart('?');
        // The "&sig=" form is matched anywhere, which catches tokens where sig is not the first
        // field. A bare "sig" inside other text is not matched.
        return t.StartsWith("sv=", StringComparison.OrdinalIgnoreCase) ||
               t.Contains("&sig=", StringComparison.OrdinalIgnoreCase) ||
               t.StartsWith("sig=", StringComparison.OrdinalIgnoreCase);
    }

    private string AccountName()
    {
        var account = (_config.Secondary ?? "").Trim();
        if (account.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
        {
            account = account[8..];
        }
        var dot = account.IndexOf('.');
        return (dot > 0 ? account[..dot] : account).Trim('/');
    }

    private string BlobName(string relative)
        => string.IsNullOrEmpty(_prefix) ? relative.TrimStart('/') : _prefix + "/" + relative.TrimStart('/');

    public async Task<UploadResult> UploadAsync(string localFile, string remoteRelativePath, UploadOptions options, CancellationToken ct)
    {
        var blob = _container!.GetBlobClient(BlobName(remoteRelativePath));
        // The size is read before the upload begins, so it reflects the local file rather than
        // whatever ends up in the blob.
        var size = new FileInfo(localFile).Length;

        await using (var source = new FileStream(localFile, FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 16, FileOptions.SequentialScan))
        await using (var body = ThrottledStream.Wrap(source, options.ThrottleMbps, true))
        {
            await blob.UploadAsync(body, new BlobUploadOptions
            {
                HttpHeaders = new BlobHttpHeaders { ContentType = "application/zip" },
                TransferOptions = new StorageTransferOptions { InitialTransferSize = 16 * 1024 * 1024, MaximumTransferSize = 32 * 1024 * 1024, MaximumConcurrency = 4 },
                Metadata = new Dictionary<string, string> { ["mirito_created"] = DateTime.UtcNow.ToString("O") },
                ProgressHandler = options.Progress,
                AccessTier = AccessTier.Cool, // archives are cool data from the moment they land
            }, ct).ConfigureAwait(false);
        }

        DateTime? retainUntil = null;
        if (options.Immutability != ImmutabilityMode.None)
        {
            // The expiry is counted from the end of the upload, not from its start, so a slow
            // upload does not shorten the retention.
            retainUntil = DateTime.UtcNow.AddDays(options.ImmutableDays);
            try
            {
                await blob.SetImmutabilityPolicyAsync(new BlobImmutabilityPolicy
                {
                    ExpiresOn = retainUntil,
                    PolicyMode = options.Immutability == ImmutabilityMode.Compliance
                        ? BlobImmutabilityPolicyMode.Locked
                        : BlobImmutabilityPolicyMode.Unlocked,
                }, cancellationToken: ct).ConfigureAwait(false);
            }
            catch (RequestFailedException e)
            {
                // Version-level immutable storage is switched on per container; without it the
                // policy call fails outright. The archive is already there and it is good data,
                // so the job keeps it and says, loudly, that it lost its WORM guarantee.
                options.Log(LogLevel.Warning,
                    $"Container '{_container.Name}' does not have version-level immutability enabled, so this archive is NOT immutable ({e.ErrorCode}). " +
                    "Enable immutable storage on the storage account to make retention tamper-proof.");
                // The result reports no retention date unless the policy was actually set, so
                // nothing downstream assumes the archive is protected.
                retainUntil = null;
            }
        }

        return new UploadResult(remoteRelativePath, size, retainUntil);
    }

    public async Task DownloadAsync(string remotePath, string localFile, IProgress<long>? progress, CancellationToken ct)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(localFile)!);
        await _container!.GetBlobClient(BlobName(remotePath)).DownloadToAsync(localFile,
            new BlobDownloadToOptions { ProgressHandler = progress }, ct).ConfigureAwait(false);
    }

    public async Task<Stream> OpenReadAsync(string remotePath, CancellationToken ct)
    {
        // The properties call fixes the blob's identity (ETag) and its length once; every read
        // afterwards is pinned to that ETag, so a blob replaced mid-job ends it with a failure
        // rather than half-old data.
        var blob = _container!.GetBlobClient(BlobName(remotePath));
        var versionId = (await blob.GetPropertiesAsync(cancellationToken: ct).ConfigureAwait(false)).Value;
        // The ETag comes from the properties call, and every range request is conditioned on it.
        var conditions = new BlobRequestConditions { IfMatch = versionId.ETag };

        async Task<byte[]> ReadRange(long offset, int count, CancellationToken cancel)
        {
            try
            {
                var response = (await blob.DownloadContentAsync(new BlobDownloadOptions
                {
                    Range = new HttpRange(offset, count),
                    Conditions = conditions,
                }, cancel).ConfigureAwait(false)).Value;
                return response.Content.ToArray();
            }
            catch (RequestFailedException e) when (e.Status == 412)
            {
                throw new IOException(
                    $"{remotePath} changed on the destination while it was being read, so it was not read further.", e);
            }
        }

        return new RangedReadStream(versionId.ContentLength, ReadRange);
    }

    public async Task DeleteAsync(string remotePath, CancellationToken ct)
    {
        var blob = _container!.GetBlobClient(BlobName(remotePath));
        try
        {
            await blob.DeleteIfExistsAsync(DeleteSnapshotsOption.IncludeSnapshots, cancellationToken: ct).ConfigureAwait(false);
        }
        catch (RequestFailedException e) when (e.Status == 409 || e.ErrorCode == "BlobImmutablePolicy")
        {
            throw new ImmutableObjectException(
                $"Azure refused to delete '{BlobName(remotePath)}' — an immutability policy is still in force. This is working as intended; the archive will age out on its own.");
        }
    }

    public async Task<bool> ExistsAsync(string remotePath, CancellationToken ct)
        => (await _container!.GetBlobClient(BlobName(remotePath)).ExistsAsync(ct).ConfigureAwait(false)).Value;

    public async Task<IReadOnlyList<RemoteFile>> ListAsync(string remoteFolder, CancellationToken ct)
    {
        // A trailing slash is forced so that "2024" does not also match "2024-old/". Listing by
        // hierarchy returns only the direct children.
        var prefix = BlobName(remoteFolder.TrimEnd('/') + "/");
        var files = new List<RemoteFile>();
        await foreach (var item in _container!.GetBlobsByHierarchyAsync(delimiter: "/", prefix: prefix, cancellationToken: ct).ConfigureAwait(false))
        {
            // Virtual-directory entries are skipped, and so is a blob named exactly like the
            // prefix, which would otherwise give an empty relative name.
            if (!item.IsBlob || item.Blob.Name.Length <= prefix.Length)
            {
                continue;
            }
            files.Add(new RemoteFile(
                item.Blob.Name[prefix.Length..],
                item.Blob.Properties.ContentLength ?? 0,
                item.Blob.Properties.LastModified?.UtcDateTime));
        }
        return files;
    }

    public async Task<IReadOnlyList<RemoteFile>> ListTreeAsync(int maxDepth, CancellationToken ct)
    {
        // An empty relative path gives the prefix alone, or an empty string when there is none,
        // and the latter is passed on as no filter at all.
        var prefix = BlobName("");
        var files = new List<RemoteFile>();
        await foreach (var item in _container!.GetBlobsAsync(prefix: prefix.Length > 0 ? prefix : null, cancellationToken: ct).ConfigureAwait(false))
        {
            if (item.Name.Length <= prefix.Length)
            {
                continue;
            }
            var relative = item.Name[prefix.Length..].TrimStart('/');
            // Depth counts separators, so with maxDepth 0 only files directly under the prefix are
            // kept, and "a/b.zip" has depth 1.
            if (relative.Count(c => c == '/') > maxDepth)
            {
                continue; // blob storage has no folders; "depth" is what the path contains
            }
            files.Add(new RemoteFile(relative, item.Properties.ContentLength ?? 0, item.Properties.LastModified?.UtcDateTime));
        }
        return files;
    }

    public ValueTask DisposeAsync() => ValueTask.CompletedTask;
}
