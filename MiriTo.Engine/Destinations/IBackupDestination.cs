using MiriTo.Contracts;

namespace MiriTo.Engine.Destinations;

/// <summary>
/// One place a backup is stored. Created by <see cref="DestinationFactory"/>, connected once,
/// then used for every transfer of a run and disposed at its end.
/// </summary>
public interface IBackupDestination : IAsyncDisposable
{
    DestinationKind Kind { get; }

    /// <summary>Whether an upload can be made immutable (Object Lock, a WORM policy).</summary>
    bool SupportsImmutability { get; }

    /// <summary>Where this destination points, with any credential in it redacted: for logs.</summary>
    string Describe();

    Task ConnectAsync(CancellationToken ct);

    /// <summary>Stores a local file under a path relative to the destination's root.</summary>
    Task<UploadResult> UploadAsync(string localFile, string remoteRelativePath, UploadOptions options, CancellationToken ct);

    Task DownloadAsync(string remotePath, string localFile, IProgress<long>? progress, CancellationToken ct);

    /// <summary>Removes a file; one that is already gone is not an error.</summary>
    Task DeleteAsync(string remotePath, CancellationToken ct);

    Task<bool> ExistsAsync(string remotePath, CancellationToken ct);
}

/// <summary>A destination whose contents can be listed; see <see cref="ListingSupport"/>.</summary>
public interface IListableDestination
{
    /// <summary>The files directly inside one folder, named relative to that folder.</summary>
    Task<IReadOnlyList<RemoteFile>> ListAsync(string remoteFolder, CancellationToken ct);

    /// <summary>Every file below the root down to <paramref name="maxDepth"/> folders, named relative to the root.</summary>
    Task<IReadOnlyList<RemoteFile>> ListTreeAsync(int maxDepth, CancellationToken ct);
}

/// <summary>A destination that can read a stored file in place, by ranges.</summary>
public interface IRangeReadableDestination
{
    /// <summary>A read-only, seekable stream over the remote file, with its Length.</summary>
    Task<Stream> OpenReadAsync(string remotePath, CancellationToken ct);
}

/// <summary>One file found at a destination.</summary>
public sealed record RemoteFile(string Path, long SizeBytes, DateTime? ModifiedUtc);

/// <summary>What an upload stored: the path and size, and until when it cannot be deleted.</summary>
public sealed record UploadResult(string RemotePath, long Bytes, DateTime? ImmutableUntilUtc = null);

/// <summary>
/// A delete refused because the object is still under an immutability policy. Retention treats
/// it as expected rather than as a failure.
/// </summary>
public sealed class ImmutableObjectException : IOException
{
    public ImmutableObjectException(string message, Exception? inner = null) : base(message, inner) { }
}
