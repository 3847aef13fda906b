using System.Net;
using Amazon;
using Amazon.Runtime;
using Amazon.S3;
using Amazon.S3.Model;
using MiriTo.Contracts;
using MiriTo.Core.Security;

namespace MiriTo.Engine.Destinations;

/// <summary>
/// Amazon S3 and everything that speaks its API: S3-compatible services (Wasabi, MinIO, Ceph, R2,
/// Storj) at the endpoint the target URL names, and Backblaze B2 through its S3-compatible
/// endpoint. The target is <c>s3://bucket/prefix</c>, <c>b2://bucket/prefix</c>, or
/// <c>https://endpoint/bucket/prefix</c>; the key ID is in Secondary and the secret key in the
/// secret. An Amazon S3 destination with no key uses the machine's own role.
///
/// When the job asks for immutability, each archive is written with an Object Lock retention in
/// the mode asked for. A bucket without Object Lock refuses that; the archive is then written
/// without it and the run log says so loudly, as Azure Blob does.
/// </summary>
public sealed class S3Destination : IBackupDestination, IListableDestination, IRangeReadableDestination
{
    private readonly DestinationDto _config;
    private readonly string? _secret;
    private AmazonS3Client? _client;
    private string _bucket = "";
    private string _prefix = "";
    /// <summary>AWS takes streamed signing; other services are sent each request signed whole.</summary>
    private bool _chunkEncoding = true;

    public S3Destination(DestinationDto config, string? secret)
    {
        _config = config;
        _secret = secret;
    }

    public DestinationKind Kind => _config.Kind;
    public bool SupportsImmutability => true;

    public string Describe() => CredentialRedaction.Redact(_config.Target);

    /// <summary>Where the bucket is reached: the service URL (null for AWS itself), bucket and prefix.</summary>
    internal static (string? ServiceUrl, string Bucket, string Prefix) Parse(DestinationKind kind, string target, string region)
    {
        var t = target.Trim();
        string? serviceUrl = null;
        string path;
        if (t.StartsWith("http://", StringComparison.OrdinalIgnoreCase) || t.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
        {
            // Path style: the endpoint is scheme and host, the bucket the first segment.
            var uri = new Uri(t);
            serviceUrl = uri.GetLeftPart(UriPartial.Authority);
            path = Uri.UnescapeDataString(uri.AbsolutePath);
        }
        else
        {
            var scheme = t.IndexOf("://", StringComparison.Ordinal);
            path = scheme >= 0 ? t[(scheme + 3)..] : t;
            if (kind == DestinationKind.BackblazeB2)
                serviceUrl = $"https://s3.{region}.backblazeb2.com";
            else if (kind == DestinationKind.S3Compatible)
                throw new InvalidOperationException(
                    "An S3-compatible destination needs the endpoint in the URL, for example https://s3.wasabisys.com/bucket/prefix.");
        }
        var parts = path.Trim('/').Split('/', 2);
        if (parts[0].Length == 0)
            throw new InvalidOperationException("The destination names no bucket.");
        return (serviceUrl, parts[0], parts.Length > 1 ? parts[1].Trim('/') : "");
    }

    private string Region => !string.IsNullOrWhiteSpace(_config.Region)
        ? _config.Region.Trim()
        : _config.Kind == DestinationKind.BackblazeB2 ? "us-west-004" : "eu-west-1";

    public async Task ConnectAsync(CancellationToken ct)
    {
        var (serviceUrl, bucket, prefix) = Parse(_config.Kind, _config.Target, Region);
        _bucket = bucket;
        _prefix = prefix;

        var settings = new AmazonS3Config();
        if (serviceUrl is null)
        {
            settings.RegionEndpoint = RegionEndpoint.GetBySystemName(Region);
        }
        else
        {
            settings.ServiceURL = serviceUrl;
            settings.AuthenticationRegion = Region;
            settings.ForcePathStyle = true;
            _chunkEncoding = false;
            // Other services do not all know the newer integrity headers; they are sent only
            // where an operation needs them.
            settings.RequestChecksumCalculation = RequestChecksumCalculation.WHEN_REQUIRED;
            settings.ResponseChecksumValidation = ResponseChecksumValidation.WHEN_REQUIRED;
        }

        var keyId = (_config.Secondary ?? "").Trim();
        if (keyId.Length == 0 && _config.Kind != DestinationKind.AmazonS3)
            throw new InvalidOperationException("Enter the access key ID and its secret key.");
        _client = keyId.Length == 0
            ? new AmazonS3Client(settings)
            : new AmazonS3Client(new BasicAWSCredentials(keyId, _secret ?? ""), settings);

        // One cheap call proves the credentials and the bucket before any archive is sent.
        await _client.ListObjectsV2Async(new ListObjectsV2Request { BucketName = _bucket, MaxKeys = 1, Prefix = Key("") }, ct)
            .ConfigureAwait(false);
    }

    private string Key(string relative) =>
        _prefix.Length == 0 ? relative.Replace('\\', '/').TrimStart('/') : _prefix + "/" + relative.Replace('\\', '/').TrimStart('/');

    public async Task<UploadResult> UploadAsync(string localFile, string remoteRelativePath, UploadOptions options, CancellationToken ct)
    {
        var size = new FileInfo(localFile).Length;
        DateTime? retainUntil = options.Immutability == ImmutabilityMode.None ? null : DateTime.UtcNow.AddDays(options.ImmutableDays);
        try
        {
            await PutAsync(localFile, remoteRelativePath, options, retainUntil, ct).ConfigureAwait(false);
        }
        catch (AmazonS3Exception e) when (retainUntil is not null && e.StatusCode == HttpStatusCode.BadRequest)
        {
            // Object Lock is switched on per bucket, at its creation; without it the locked write
            // is refused. The archive is good data, so it is written without the lock.
            options.Log(LogLevel.Warning,
                $"Bucket '{_bucket}' refused an Object Lock retention ({e.ErrorCode}: {e.Message}), so this archive is NOT immutable. " +
                "Use a bucket created with Object Lock enabled to make retention tamper-proof.");
            retainUntil = null;
            await PutAsync(localFile, remoteRelativePath, options, null, ct).ConfigureAwait(false);
        }
        return new UploadResult(remoteRelativePath, size, retainUntil);
    }

    private const int PartSize = 16 * 1024 * 1024;

    /// <summary>
    /// One request for a file up to one part, a multipart upload for anything larger. Parts are
    /// read into memory whole, so every request has a known length and is signed as it is sent.
    /// </summary>
    private async Task PutAsync(string localFile, string remoteRelativePath, UploadOptions options, DateTime? retainUntil, CancellationToken ct)
    {
        var key = Key(remoteRelativePath);
        var size = new FileInfo(localFile).Length;
        ObjectLockMode? lockMode = retainUntil is null ? null
            : options.Immutability == ImmutabilityMode.Compliance ? ObjectLockMode.Compliance : ObjectLockMode.Governance;
        await using var source = new FileStream(localFile, FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 16, FileOptions.SequentialScan);
        await using var body = ThrottledStream.Wrap(source, options.ThrottleMbps, leaveOpen: true);
        var buffer = new byte[(int)Math.Min(PartSize, Math.Max(size, 1))];

        if (size <= PartSize)
        {
            var read = await GoogleDriveDestination.ReadChunkAsync(body, buffer, ct).ConfigureAwait(false);
            var put = new PutObjectRequest
            {
                BucketName = _bucket, Key = key, ContentType = "application/zip",
                InputStream = new MemoryStream(buffer, 0, read), UseChunkEncoding = _chunkEncoding,
            };
            if (lockMode is not null) { put.ObjectLockMode = lockMode; put.ObjectLockRetainUntilDate = retainUntil; }
            await _client!.PutObjectAsync(put, ct).ConfigureAwait(false);
            options.Progress?.Report(read);
            return;
        }

        var start = new InitiateMultipartUploadRequest { BucketName = _bucket, Key = key, ContentType = "application/zip" };
        if (lockMode is not null) { start.ObjectLockMode = lockMode; start.ObjectLockRetainUntilDate = retainUntil; }
        var uploadId = (await _client!.InitiateMultipartUploadAsync(start, ct).ConfigureAwait(false)).UploadId;
        try
        {
            var parts = new List<PartETag>();
            long sent = 0;
            int length;
            while ((length = await GoogleDriveDestination.ReadChunkAsync(body, buffer, ct).ConfigureAwait(false)) > 0)
            {
                var part = await _client.UploadPartAsync(new UploadPartRequest
                {
                    BucketName = _bucket, Key = key, UploadId = uploadId, PartNumber = parts.Count + 1,
                    InputStream = new MemoryStream(buffer, 0, length), PartSize = length, UseChunkEncoding = _chunkEncoding,
                }, ct).ConfigureAwait(false);
                parts.Add(new PartETag(parts.Count + 1, part.ETag));
                sent += length;
                options.Progress?.Report(sent);
            }
            await _client.CompleteMultipartUploadAsync(new CompleteMultipartUploadRequest
            {
                BucketName = _bucket, Key = key, UploadId = uploadId, PartETags = parts,
            }, ct).ConfigureAwait(false);
        }
        catch
        {
            // An abandoned multipart upload is billed until it is aborted.
            try { await _client.AbortMultipartUploadAsync(_bucket, key, uploadId, CancellationToken.None).ConfigureAwait(false); }
            catch (AmazonS3Exception) { /* the failure that brought us here is the one to report */ }
            throw;
        }
    }

    public async Task DownloadAsync(string remotePath, string localFile, IProgress<long>? progress, CancellationToken ct)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(localFile))!);
        using var response = await _client!.GetObjectAsync(_bucket, Key(remotePath), ct).ConfigureAwait(false);
        await using var input = response.ResponseStream;
        await using var output = new FileStream(localFile, FileMode.Create, FileAccess.Write, FileShare.None, 1 << 16);
        await FolderDestination.CopyAsync(input, output, progress, ct).ConfigureAwait(false);
    }

    public async Task<Stream> OpenReadAsync(string remotePath, CancellationToken ct)
    {
        // Every range is pinned to the ETag read here, so an object replaced mid-read ends the read
        // with a failure rather than a mix of old and new data.
        var key = Key(remotePath);
        var head = await _client!.GetObjectMetadataAsync(_bucket, key, ct).ConfigureAwait(false);

        async Task<byte[]> ReadRange(long offset, int count, CancellationToken cancel)
        {
            try
            {
                using var response = await _client.GetObjectAsync(new GetObjectRequest
                {
                    BucketName = _bucket,
                    Key = key,
                    ByteRange = new ByteRange(offset, offset + count - 1),
                    EtagToMatch = head.ETag,
                }, cancel).ConfigureAwait(false);
                using var buffer = new MemoryStream(count);
                await response.ResponseStream.CopyToAsync(buffer, cancel).ConfigureAwait(false);
                return buffer.ToArray();
            }
            catch (AmazonS3Exception e) when (e.StatusCode == HttpStatusCode.PreconditionFailed)
            {
                throw new IOException($"{remotePath} changed on the destination while it was being read, so it was not read further.", e);
            }
        }

        return new RangedReadStream(head.ContentLength, ReadRange);
    }

    public async Task DeleteAsync(string remotePath, CancellationToken ct)
    {
        try
        {
            await _client!.DeleteObjectAsync(_bucket, Key(remotePath), ct).ConfigureAwait(false);
        }
        catch (AmazonS3Exception e) when (e.StatusCode == HttpStatusCode.Forbidden
                                          && e.Message.Contains("retention", StringComparison.OrdinalIgnoreCase))
        {
            throw new ImmutableObjectException(
                $"The bucket refused to delete '{Key(remotePath)}' — its Object Lock retention is still in force. This is working as intended; the archive will age out on its own.", e);
        }
    }

    public async Task<bool> ExistsAsync(string remotePath, CancellationToken ct)
    {
        try
        {
            await _client!.GetObjectMetadataAsync(_bucket, Key(remotePath), ct).ConfigureAwait(false);
            return true;
        }
        catch (AmazonS3Exception e) when (e.StatusCode == HttpStatusCode.NotFound)
        {
            return false;
        }
    }

    public async Task<IReadOnlyList<RemoteFile>> ListAsync(string remoteFolder, CancellationToken ct)
    {
        // The trailing slash keeps "2024" from also matching "2024-old/"; the delimiter keeps to
        // direct children.
        var folder = remoteFolder.Replace('\\', '/').Trim('/');
        var prefix = Key(folder.Length == 0 ? "" : folder + "/");
        if (prefix.Length > 0 && !prefix.EndsWith('/')) prefix += "/";
        return await ListAsync(prefix, "/", int.MaxValue, ct).ConfigureAwait(false);
    }

    public async Task<IReadOnlyList<RemoteFile>> ListTreeAsync(int maxDepth, CancellationToken ct)
    {
        var prefix = _prefix.Length == 0 ? "" : _prefix + "/";
        return await ListAsync(prefix, null, maxDepth, ct).ConfigureAwait(false);
    }

    private async Task<IReadOnlyList<RemoteFile>> ListAsync(string prefix, string? delimiter, int maxDepth, CancellationToken ct)
    {
        var files = new List<RemoteFile>();
        var request = new ListObjectsV2Request { BucketName = _bucket, Prefix = prefix.Length > 0 ? prefix : null, Delimiter = delimiter };
        do
        {
            var page = await _client!.ListObjectsV2Async(request, ct).ConfigureAwait(false);
            foreach (var item in page.S3Objects ?? [])
            {
                var relative = item.Key[prefix.Length..];
                // Buckets have no folders: an object whose key ends in '/' is a folder marker, and
                // the depth is what the key contains.
                if (relative.Length == 0 || relative.EndsWith('/') || relative.Count(c => c == '/') > maxDepth) continue;
                files.Add(new RemoteFile(relative, item.Size ?? 0, item.LastModified?.ToUniversalTime()));
            }
            request.ContinuationToken = page.NextContinuationToken;
            if (page.IsTruncated != true) break;
        } while (true);
        return files;
    }

    public ValueTask DisposeAsync()
    {
        _client?.Dispose();
        _client = null;
        return ValueTask.CompletedTask;
    }
}
