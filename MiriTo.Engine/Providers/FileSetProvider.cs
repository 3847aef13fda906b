using System.Security.Cryptography;
using System.Runtime.InteropServices;
using MiriTo.Contracts;
using MiriTo.Core.Archive;
using MiriTo.Core.Util;
using MiriTo.Engine.Files;

namespace MiriTo.Engine.Providers;

/// <summary>
/// Files and folders. There is no server: the job's sources are scanned on this machine (from a
/// shadow copy where Windows can take one), and every file is written straight into the archive
/// under its entry name, with <c>mirito-manifest.json</c> listing each file's size, time and
/// SHA-256. A differential holds only the files that changed since its full and lists the others
/// as being in the full. File backups are restored file by file (<see cref="FileRestoreRunner"/>),
/// not through <see cref="RestoreAsync"/>.
/// </summary>
public sealed class FileSetProvider : IBackupProvider
{
    public DbEngine Engine => DbEngine.Files;

    /// <summary>A full, or a differential against the newest full whose file list this machine keeps.</summary>
    public bool Supports(BackupKind kind) => kind is BackupKind.Full or BackupKind.Differential;

    /// <summary>Files are read directly on this machine, as the account the agent runs under.</summary>
    public Task<TestConnectionResultDto> TestConnectionAsync(ConnectionDto c, string password, CancellationToken ct)
    {
        var result = new TestConnectionResultDto
        {
            Success = true,
            ServerVersion = RuntimeInformation.OSDescription,
            Identity = Environment.UserName,
        };
        result.Message = $"Files on {Environment.MachineName} are read directly, as {result.Identity}.";
        return Task.FromResult(result);
    }

    public Task<BackupOutput> BackupAsync(BackupContext ctx, CancellationToken ct)
    {
        var set = ctx.Job.Files;
        if (set.Sources.Count == 0)
            throw new InvalidOperationException("This file set has no folders or files to back up. Add at least one under Source.");

        var output = new BackupOutput { Kind = BackupKind.Full };
        var fileBase = ctx.FileBase;
        if (ctx.Kind == BackupKind.Differential && fileBase is not null)
            output.Kind = BackupKind.Differential;
        else if (ctx.Kind != BackupKind.Full)
        {
            var note = ctx.Kind == BackupKind.Differential
                ? "There is no full backup to build a differential on, so this is a full backup."
                : "File sets have no transaction log — taking a full backup instead.";
            ctx.Log(LogLevel.Warning, note);
            output.Warnings.Add(note);
            fileBase = null;
        }

        var resources = new List<IDisposable>();
        try
        {
            if (FileSetScanner.ConnectShares(set, ctx.Password, ctx.Log) is { } shares)
                resources.Add(shares);

            ctx.Log(LogLevel.Info, $"Scanning {set.Sources.Count} source{(set.Sources.Count == 1 ? "" : "s")}");
            // The full's layout is kept, so an unchanged file has the same entry name in both.
            var scan = FileSetScanner.Scan(set, new FileSelection(set.Excludes, ctx.ExcludedRoots), ct, fileBase?.Manifest.Sources);
            ctx.Log(LogLevel.Info,
                $"Found {scan.Files.Count:N0} files in {scan.Folders:N0} folders — {ByteSize.Format(scan.Bytes)}"
                + (scan.Skipped.Count > 0 ? $"; {scan.Skipped.Count:N0} items skipped" : ""));
            if (scan.Files.Count == 0 && scan.EmptyFolders.Count == 0)
                throw new InvalidOperationException("Nothing to back up: the sources hold no files once the exclusions are applied.");
            if (scan.Bytes > ctx.FileSetByteLimit)
                throw new InvalidOperationException(
                    $"This file set is {ByteSize.Format(scan.Bytes)}, and the Solo edition backs up "
                    + $"file sets of up to {ByteSize.Format(ctx.FileSetByteLimit)}. Exclude what does not need "
                    + "protecting, or move to Server for no size limit.");
            foreach (var skip in scan.Skipped)
            {
                var note = $"Skipped {skip.Path}: {skip.Reason}";
                ctx.Log(LogLevel.Warning, note);
                output.Warnings.Add(note);
            }

            var differential = output.Kind == BackupKind.Differential;
            var token = string.IsNullOrEmpty(ctx.RunId) ? Guid.NewGuid().ToString("N") : ctx.RunId;
            var manifest = new FileManifest
            {
                Format = differential ? FileManifest.DifferentialFormatId : FileManifest.FormatId,
                Job = ctx.Job.Name,
                Set = set.Name,
                Machine = Environment.MachineName,
                Kind = differential ? "differential" : "full",
                CreatedUtc = DateTime.UtcNow,
                Token = token,
                Base = differential
                    ? new FileManifest.BaseEntry { Token = fileBase!.CheckpointLsn ?? "", Archive = fileBase.FileName, CreatedUtc = fileBase.CreatedUtc }
                    : null,
                Sources = scan.Sources,
                Folders = scan.EmptyFolders,
                Skipped = scan.Skipped,
            };

            // A differential lists a file as in its full when the full holds it with the same
            // size and time; everything else is written into this archive.
            var inBase = differential
                ? fileBase!.Manifest.Files.Where(f => !f.InBase)
                    .GroupBy(f => f.Entry, StringComparer.OrdinalIgnoreCase)
                    .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase)
                : new Dictionary<string, FileManifest.FileEntry>();
            var toWrite = new List<(ScannedFile File, FileManifest.FileEntry Entry)>();
            foreach (var file in scan.Files)
            {
                var entry = new FileManifest.FileEntry
                {
                    Entry = file.Entry,
                    Size = file.Size,
                    ModifiedUtc = file.ModifiedUtc,
                    Attributes = (int)file.Attributes,
                };
                if (inBase.TryGetValue(file.Entry, out var earlier) && earlier.Size == file.Size && earlier.ModifiedUtc == file.ModifiedUtc)
                {
                    entry.In = FileManifest.InBaseMarker;
                    entry.Sha256 = earlier.Sha256;
                }
                else
                {
                    toWrite.Add((file, entry));
                }
                manifest.Files.Add(entry);
            }
            FilePermissions.Attach(manifest, scan, ct);
            if (differential)
                ctx.Log(LogLevel.Info, $"{toWrite.Count:N0} files changed since the full of {fileBase!.CreatedUtc.ToLocalTime():g}; " +
                                       $"{manifest.Files.Count - toWrite.Count:N0} are kept in it.");

            var snapshots = set.UseShadowCopy && OperatingSystem.IsWindows()
                ? ShadowCopySet.Create(set.Sources, ctx.Log)
                : ShadowCopySet.None(ctx.Log);
            resources.Add(snapshots);

            output.FileManifest = manifest;
            output.UncompressedBytes = toWrite.Sum(w => w.File.Size);
            output.BackupStartUtc = DateTime.UtcNow;
            output.CheckpointLsn = differential ? null : token;
            output.DifferentialBaseLsn = differential ? fileBase!.CheckpointLsn : null;
            output.Resources = new Releaser(resources);
            output.VerifyArchive = async (archive, password, token_) => await FileArchiveVerifier.VerifyAsync(archive, password, token_).ConfigureAwait(false);
            output.WriteEntries = async (writer, progress, token_) =>
            {
                var problems = await WriteFilesAsync(writer, manifest, toWrite, snapshots, progress, token_).ConfigureAwait(false);
                output.BackupFinishUtc = DateTime.UtcNow;
                return problems;
            };
            return Task.FromResult(output);
        }
        catch
        {
            foreach (var resource in resources) resource.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Writes each file, hashing what is read, then the file list. A file that cannot be read is
    /// left out of the list and reported, and the rest are still backed up.
    /// </summary>
    private static async Task<IReadOnlyList<string>> WriteFilesAsync(ZipArchiveWriter writer, FileManifest manifest,
        List<(ScannedFile File, FileManifest.FileEntry Entry)> files, ShadowCopySet snapshots, IProgress<long> progress, CancellationToken ct)
    {
        var problems = new List<string>();
        long done = 0;
        foreach (var (file, entry) in files)
        {
            ct.ThrowIfCancellationRequested();
            var start = done;
            var perFile = new Progress<long>(bytes => progress.Report(start + bytes));
            try
            {
                await using var source = Open(snapshots.ReadPathFor(file.LivePath)) ?? Open(file.LivePath)
                    ?? throw new IOException("could not be opened (in use, or access denied to the service's account)");
                await using var hashing = new HashingReadStream(source);
                await writer.AddEntryAsync(entry.Entry, hashing, file.ModifiedUtc.ToLocalTime(), false, perFile, ct).ConfigureAwait(false);
                entry.Size = hashing.BytesRead;
                entry.Sha256 = hashing.Hex();
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // The entry may be half written into the archive; without a list entry it is never restored.
                manifest.Files.Remove(entry);
                problems.Add($"{file.LivePath}: not backed up — {ex.Message.Trim()}");
            }
            done += file.Size;
            progress.Report(done);
        }

        using var list = new MemoryStream();
        await manifest.WriteAsync(list, ct).ConfigureAwait(false);
        list.Position = 0;
        await writer.AddEntryAsync(FileManifest.EntryName, list, DateTime.Now, false, null, ct).ConfigureAwait(false);
        return problems;
    }

    private static FileStream? Open(string? path)
    {
        if (string.IsNullOrEmpty(path)) return null;
        try
        {
            return new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete, 65536, FileOptions.SequentialScan | FileOptions.Asynchronous);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    public Task RestoreAsync(RestoreContext ctx, CancellationToken ct) =>
        throw new NotSupportedException("File backups are restored file by file: use Restore files on the job.");

    /// <summary>A file backup is checked whole, each file against its SHA-256, as it is written (<see cref="BackupOutput.VerifyArchive"/>).</summary>
    public Task<(VerificationResult, string)> VerifyBackupFileAsync(
        ConnectionDto connection, string password, string localFile, Action<LogLevel, string> log, CancellationToken ct) =>
        throw new NotSupportedException("A file backup is verified from its archive, not from a single file.");

    /// <summary>A file set has no database, so there is nothing to drop.</summary>
    public Task DropDatabaseAsync(ConnectionDto connection, string password, string databaseName, CancellationToken ct) =>
        Task.CompletedTask;

    /// <summary>Disposes what a backup holds open (share connections, shadow copies) in reverse order.</summary>
    private sealed class Releaser(List<IDisposable> resources) : IDisposable
    {
        public void Dispose()
        {
            for (var i = resources.Count - 1; i >= 0; i--) resources[i].Dispose();
            resources.Clear();
        }
    }

    /// <summary>Reads through to the file and hashes every byte read.</summary>
    private sealed class HashingReadStream(Stream inner) : Stream
    {
        private readonly IncrementalHash _hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        public long BytesRead { get; private set; }
        public string Hex() => Convert.ToHexString(_hash.GetCurrentHash()).ToLowerInvariant();

        public override bool CanRead => true;
        public override bool CanSeek => false;
        public override bool CanWrite => false;
        public override long Length => inner.Length;
        public override long Position { get => BytesRead; set => throw new NotSupportedException(); }

        public override int Read(byte[] buffer, int offset, int count) => Read(buffer.AsSpan(offset, count));

        public override int Read(Span<byte> buffer)
        {
            var n = inner.Read(buffer);
            Counted(buffer[..n]);
            return n;
        }

        public override Task<int> ReadAsync(byte[] buffer, int offset, int count, CancellationToken ct) =>
            ReadAsync(buffer.AsMemory(offset, count), ct).AsTask();

        public override async ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken ct = default)
        {
            var n = await inner.ReadAsync(buffer, ct).ConfigureAwait(false);
            Counted(buffer.Span[..n]);
            return n;
        }

        private void Counted(ReadOnlySpan<byte> data)
        {
            _hash.AppendData(data);
            BytesRead += data.Length;
        }

        public override void Flush() { }
        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();
        public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();

        protected override void Dispose(bool disposing)
        {
            if (disposing) _hash.Dispose();
            base.Dispose(disposing);
        }
    }
}
