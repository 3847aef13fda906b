using MiriTo.Contracts;
using MiriTo.Core.Security;
using MiriTo.Engine.Files;

namespace MiriTo.Engine.Destinations;

/// <summary>
/// A folder as a destination: a local disk, a mapped drive, or a network share (a UNC path,
/// connected with the destination's share user on Windows; elsewhere an already-mounted path).
///
/// As with FTP, an upload is written to a <c>.part</c> file and moved onto its final name only once
/// it is complete, so an interrupted run never leaves a half-written archive under a backup's name.
/// </summary>
public sealed class FolderDestination : IBackupDestination, IListableDestination
{
    private const string PartSuffix = ".part";

    private readonly DestinationDto _config;
    private readonly string? _secret;
    private IDisposable? _share;

    public FolderDestination(DestinationDto config, string? secret)
    {
        _config = config;
        _secret = secret;
        var target = config.Target.Trim().Trim('"');
        // For a local folder the second field is an optional subfolder; for a share it is the user.
        Root = config.Kind == DestinationKind.LocalFolder && !string.IsNullOrWhiteSpace(config.Secondary)
            ? Path.Combine(target, config.Secondary.Trim())
            : target;
    }

    public DestinationKind Kind => _config.Kind;
    public bool SupportsImmutability => false;

    /// <summary>The folder the backups go into.</summary>
    public string Root { get; }

    /// <summary>Why, if at all, the share could not be connected as asked - for the run log.</summary>
    public string? ConnectionWarning { get; private set; }

    public string Describe() => CredentialRedaction.Redact(Root);

    public Task ConnectAsync(CancellationToken ct)
    {
        if (Root.Length == 0)
            throw new InvalidOperationException("The destination has no folder path.");
        // A relative path would land wherever the service happens to run; off Windows a UNC path is
        // one of those, since a share is reached there where it is mounted.
        if (!Path.IsPathRooted(Root))
            throw new InvalidOperationException(
                $"'{Root}' is not a full path. Enter one such as D:\\Backups or \\\\server\\share" +
                (OperatingSystem.IsWindows() ? "." : ", or on this system the folder where the share is mounted."));

        // A share is connected with its own user only when one is given; otherwise the service's
        // account reaches it as it is.
        if (_config.Kind == DestinationKind.NetworkShare && _share is null
            && !string.IsNullOrWhiteSpace(_config.Secondary)
            && FileSetScanner.ShareRoot(Root) is { } shareRoot)
        {
            var connection = NetworkConnection.Connect(shareRoot, _config.Secondary.Trim(), _secret ?? "");
            _share = connection;
            ConnectionWarning = connection.Warning;
        }

        try
        {
            Directory.CreateDirectory(Root);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            throw new IOException($"MiriTo cannot use {Root} as a destination: {ex.Message} " +
                                  "Check that the path exists and that the service account can write there.", ex);
        }
        return Task.CompletedTask;
    }

    /// <summary>
    /// The local path of a file under the root. A path that would climb out of the root is refused,
    /// so a crafted name cannot write or delete anywhere else.
    /// </summary>
    internal string LocalPath(string remoteRelative)
    {
        var relative = remoteRelative.Replace('\\', '/').Trim('/').Replace('/', Path.DirectorySeparatorChar);
        var root = Path.GetFullPath(Root);
        var full = Path.GetFullPath(Path.Combine(root, relative));
        var inside = Path.TrimEndingDirectorySeparator(root) + Path.DirectorySeparatorChar;
        if (!full.Equals(Path.TrimEndingDirectorySeparator(root), StringComparison.OrdinalIgnoreCase)
            && !full.StartsWith(inside, StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException($"'{remoteRelative}' is outside the destination folder.");
        return full;
    }

    public async Task<UploadResult> UploadAsync(string localFile, string remoteRelativePath, UploadOptions options, CancellationToken ct)
    {
        var final = LocalPath(remoteRelativePath);
        var temp = final + PartSuffix;
        var size = new FileInfo(localFile).Length;
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(final)!);
            await using (var source = new FileStream(localFile, FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 16, FileOptions.SequentialScan))
            await using (var throttled = ThrottledStream.Wrap(source, options.ThrottleMbps, leaveOpen: true))
            await using (var target = new FileStream(temp, FileMode.Create, FileAccess.Write, FileShare.None, 1 << 16))
            {
                await CopyAsync(throttled, target, options.Progress, ct).ConfigureAwait(false);
                // On disk before the rename, so the final name never points at data still in a cache.
                target.Flush(flushToDisk: true);
            }
            File.Move(temp, final, overwrite: true);
        }
        catch (UnauthorizedAccessException ex)
        {
            TryDelete(temp);
            throw new IOException($"MiriTo could not write {remoteRelativePath} to {Root}: {ex.Message} " +
                                  "The account the MiriTo service runs as needs write access to that folder.", ex);
        }
        catch
        {
            TryDelete(temp);
            throw;
        }
        return new UploadResult(remoteRelativePath, size);
    }

    public async Task DownloadAsync(string remotePath, string localFile, IProgress<long>? progress, CancellationToken ct)
    {
        var source = LocalPath(remotePath);
        if (!File.Exists(source))
            throw new FileNotFoundException($"{remotePath} was not found in {Root}.", source);
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(localFile))!);
        await using var input = new FileStream(source, FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 16, FileOptions.SequentialScan);
        await using var output = new FileStream(localFile, FileMode.Create, FileAccess.Write, FileShare.None, 1 << 16);
        await CopyAsync(input, output, progress, ct).ConfigureAwait(false);
    }

    public Task DeleteAsync(string remotePath, CancellationToken ct)
    {
        var path = LocalPath(remotePath);
        if (File.Exists(path))
        {
            // A read-only archive (someone protected it by hand) is still removed by retention.
            var attributes = File.GetAttributes(path);
            if ((attributes & FileAttributes.ReadOnly) != 0)
                File.SetAttributes(path, attributes & ~FileAttributes.ReadOnly);
            File.Delete(path);
        }
        return Task.CompletedTask;
    }

    public Task<bool> ExistsAsync(string remotePath, CancellationToken ct) =>
        Task.FromResult(File.Exists(LocalPath(remotePath)));

    public Task<IReadOnlyList<RemoteFile>> ListAsync(string remoteFolder, CancellationToken ct)
    {
        var folder = new DirectoryInfo(LocalPath(remoteFolder));
        IReadOnlyList<RemoteFile> files = folder.Exists
            ? folder.EnumerateFiles().Select(f => new RemoteFile(f.Name, f.Length, f.LastWriteTimeUtc)).ToList()
            : [];
        return Task.FromResult(files);
    }

    public Task<IReadOnlyList<RemoteFile>> ListTreeAsync(int maxDepth, CancellationToken ct)
    {
        var files = new List<RemoteFile>();
        // Breadth-first from the root at depth 0, like the FTP walk: folders are entered only while
        // depth < maxDepth.
        var pending = new Queue<(DirectoryInfo Folder, string Relative, int Depth)>();
        pending.Enqueue((new DirectoryInfo(Root), "", 0));
        while (pending.Count > 0)
        {
            ct.ThrowIfCancellationRequested();
            var (folder, relative, depth) = pending.Dequeue();
            if (!folder.Exists) continue;
            foreach (var entry in folder.EnumerateFileSystemInfos())
            {
                var childRelative = relative.Length == 0 ? entry.Name : relative + "/" + entry.Name;
                // Links are not followed: a link could lead out of the destination, or round in a loop.
                if ((entry.Attributes & FileAttributes.ReparsePoint) != 0) continue;
                if (entry is DirectoryInfo sub)
                {
                    if (depth < maxDepth) pending.Enqueue((sub, childRelative, depth + 1));
                }
                else if (entry is FileInfo file)
                {
                    files.Add(new RemoteFile(childRelative, file.Length, file.LastWriteTimeUtc));
                }
            }
        }
        return Task.FromResult<IReadOnlyList<RemoteFile>>(files);
    }

    /// <summary>Free space on the volume holding the root, or null where it cannot be told.</summary>
    public long? FreeBytes()
    {
        try
        {
            var root = Path.GetPathRoot(Path.GetFullPath(Root));
            return string.IsNullOrEmpty(root) ? null : new DriveInfo(root).AvailableFreeSpace;
        }
        catch (Exception ex) when (ex is IOException or ArgumentException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    /// <summary>Copies a stream to another, reporting the bytes copied so far.</summary>
    internal static async Task CopyAsync(Stream source, Stream target, IProgress<long>? progress, CancellationToken ct)
    {
        var buffer = new byte[1 << 20];
        long total = 0;
        int read;
        while ((read = await source.ReadAsync(buffer, ct).ConfigureAwait(false)) > 0)
        {
            await target.WriteAsync(buffer.AsMemory(0, read), ct).ConfigureAwait(false);
            total += read;
            progress?.Report(total);
        }
    }

    private static void TryDelete(string path)
    {
        try { if (File.Exists(path)) File.Delete(path); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { /* a leftover .part is cosmetic */ }
    }

    public ValueTask DisposeAsync()
    {
        _share?.Dispose();
        _share = null;
        return ValueTask.CompletedTask;
    }
}
