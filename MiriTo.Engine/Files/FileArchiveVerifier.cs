using System.Security.Cryptography;
using MiriTo.Contracts;
using MiriTo.Core.Archive;

namespace MiriTo.Engine.Files;

/// <summary>
/// Reads a file backup back the way a restore would: its file list, and every file it holds
/// checked against the SHA-256 that list recorded for it.
/// </summary>
public static class FileArchiveVerifier
{
    /// <summary>The archive's entries by their name in the backup.</summary>
    public static Dictionary<string, ZipEntryInfo> EntriesByName(ZipArchiveReader reader)
    {
        var byName = new Dictionary<string, ZipEntryInfo>(StringComparer.Ordinal);
        // A name written twice keeps its first entry, which is the one the manifest was built with.
        foreach (var entry in reader.Entries)
            byName.TryAdd(entry.Name, entry);
        return byName;
    }

    /// <summary>
    /// The backup's file list. A wrong password surfaces as <see cref="WrongArchivePasswordException"/>,
    /// so the caller can try the next one.
    /// </summary>
    public static async Task<FileManifest> ReadManifestAsync(ZipArchiveReader reader, string? password, CancellationToken ct)
    {
        var entry = reader.Entries.FirstOrDefault(e => e.Name == FileManifest.EntryName)
                    ?? throw new InvalidDataException("This archive holds no " + FileManifest.EntryName + ", so it is not a file backup MiriTo made.");
        using var buffer = new MemoryStream();
        await reader.ExtractAsync(entry, password, buffer, null, ct).ConfigureAwait(false);
        buffer.Position = 0;
        return await FileManifest.ReadAsync(buffer, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Re-reads a finished file backup: every file its list says it holds must be in it, with
    /// the recorded length and SHA-256. Files a differential takes from its full are not in it
    /// and are not looked for.
    /// </summary>
    public static async Task<(VerificationResult Result, string Detail)> VerifyAsync(string archivePath, string? password, CancellationToken ct)
    {
        using var reader = ZipArchiveReader.OpenFile(archivePath);
        FileManifest manifest;
        try
        {
            manifest = await ReadManifestAsync(reader, password, ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is InvalidDataException or WrongArchivePasswordException or System.Text.Json.JsonException)
        {
            return (VerificationResult.Failed, "the file list could not be read back (" + ex.Message + ")");
        }

        var entries = EntriesByName(reader);
        int checkedFiles = 0;
        long bytes = 0;
        foreach (var file in manifest.Files.Where(f => !f.InBase))
        {
            ct.ThrowIfCancellationRequested();
            if (!entries.TryGetValue(file.Entry, out var entry))
                return (VerificationResult.Failed, file.Entry + " is in the file list but not in the archive");

            await using var hashing = new HashingSink();
            try
            {
                await reader.ExtractAsync(entry, password, hashing, null, ct).ConfigureAwait(false);
            }
            catch (InvalidDataException ex)
            {
                return (VerificationResult.Failed, file.Entry + " could not be read back (" + ex.Message + ")");
            }
            if (hashing.Length != file.Size || !hashing.Hex().Equals(file.Sha256, StringComparison.OrdinalIgnoreCase))
                return (VerificationResult.Failed, file.Entry + " does not match the SHA-256 recorded for it");
            checkedFiles++;
            bytes += hashing.Length;
        }

        return (VerificationResult.Passed, $"Every file read back and matched its SHA-256 ({checkedFiles:N0} files, {Core.Util.ByteSize.Format(bytes)}).");
    }

    /// <summary>A stream that keeps nothing but the length and SHA-256 of what is written to it.</summary>
    public sealed class HashingSink : Stream
    {
        private readonly IncrementalHash _hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        private long _length;
        private byte[]? _digest;

        /// <summary>Lower-case hex of everything written; nothing more can be written after it is read.</summary>
        public string Hex()
        {
            _digest ??= _hash.GetHashAndReset();
            return Convert.ToHexString(_digest).ToLowerInvariant();
        }

        public override void Write(byte[] buffer, int offset, int count) => Write(buffer.AsSpan(offset, count));

        public override void Write(ReadOnlySpan<byte> buffer)
        {
            if (_digest is not null) throw new InvalidOperationException("The hash has already been read.");
            _hash.AppendData(buffer);
            _length += buffer.Length;
        }

        public override ValueTask WriteAsync(ReadOnlyMemory<byte> buffer, CancellationToken ct = default)
        {
            ct.ThrowIfCancellationRequested();
            Write(buffer.Span);
            return ValueTask.CompletedTask;
        }

        public override Task WriteAsync(byte[] buffer, int offset, int count, CancellationToken ct) =>
            WriteAsync(buffer.AsMemory(offset, count), ct).AsTask();

        public override long Length => _length;
        public override bool CanRead => false;
        public override bool CanSeek => false;
        public override bool CanWrite => true;
        public override long Position { get => _length; set => throw new NotSupportedException(); }
        public override void Flush() { }
        public override Task FlushAsync(CancellationToken ct) => Task.CompletedTask;
        public override int Read(byte[] buffer, int offset, int count) => throw new NotSupportedException();
        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();

        protected override void Dispose(bool disposing)
        {
            if (disposing) _hash.Dispose();
            base.Dispose(disposing);
        }
    }
}
