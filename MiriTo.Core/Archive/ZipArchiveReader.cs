using System.Buffers.Binary;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;

namespace MiriTo.Core.Archive;

/// <summary>
/// Reads the archives <see cref="ZipArchiveWriter"/> writes: Zip64 records, data descriptors,
/// Deflate or Store, WinZip AE-2 AES entries with a CRC of 0, UTF-8 names.
///
/// • Everything is found through the central directory, so the stream must be seekable; only the
///   bytes of the entries asked for are read, which keeps a ranged remote stream cheap.
/// • A wrong or missing password is a <see cref="WrongArchivePasswordException"/>. Damage is an
///   <see cref="InvalidDataException"/>: an entry stream checks its size and its CRC (or, for AES,
///   its HMAC) when it reaches the end, and throws there rather than report a clean end.
/// • One entry is read at a time: entry streams share the archive stream and seek it per read.
/// </summary>
public sealed class ZipArchiveReader : IDisposable
{
    private const uint SigLocal = 0x04034B50;
    private const uint SigCentral = 0x02014B50;
    private const uint SigZip64Eocd = 0x06064B50;
    private const uint SigZip64Locator = 0x07064B50;
    private const uint SigEocd = 0x06054B50;

    private const ushort FlagEncrypted = 0x0001;
    private const ushort MethodDeflate = 8;
    private const ushort MethodStore = 0;
    private const ushort MethodAes = 99;

    private const int EocdLength = 22;
    private const int Zip64LocatorLength = 20;
    private const int Zip64EocdLength = 56;
    private const int CentralLength = 46;
    private const int LocalLength = 30;

    private readonly Stream _stream;
    private readonly bool _leaveOpen;
    private readonly long _length;
    private bool _disposed;

    public ZipArchiveReader(Stream stream, bool leaveOpen)
    {
        if (!stream.CanRead || !stream.CanSeek)
            throw new ArgumentException("An archive can only be read from a readable, seekable stream.", nameof(stream));
        _stream = stream;
        _leaveOpen = leaveOpen;
        _length = stream.Length;
        Entries = ReadCentralDirectory();
    }

    public static ZipArchiveReader OpenFile(string path)
    {
        var file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 65536);
        try
        {
            return new ZipArchiveReader(file, false);
        }
        catch
        {
            // The reader never came to own the file, so it is closed here.
            file.Dispose();
            throw;
        }
    }

    /// <summary>The entries in central-directory order, which is the order they were written.</summary>
    public IReadOnlyList<ZipEntryInfo> Entries { get; }

    /// <summary>
    /// Opens one entry for reading its plain content. For an encrypted entry the password is
    /// checked here, before any data is returned; a plain entry ignores it.
    /// </summary>
    public Stream OpenEntry(ZipEntryInfo entry, string? password)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (entry.Method != MethodStore && entry.Method != MethodDeflate)
            throw Damaged(entry, $"it uses compression method {entry.Method}, which MiriTo does not write");
        if (entry.Encrypted && entry.AesVersion == 0)
            throw Damaged(entry, "it is encrypted with the old ZIP password scheme, not WinZip AES");

        var payload = new PayloadStream(this, entry, DataStart(entry));
        try
        {
            if (entry.Encrypted) payload.StartDecryption(password);
            Stream data = entry.Method == MethodDeflate
                ? new DeflateStream(payload, CompressionMode.Decompress, leaveOpen: true)
                : payload;
            return new EntryStream(entry, payload, data);
        }
        catch
        {
            payload.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Writes one entry's content to <paramref name="target"/>. Progress reports the running total
    /// of bytes written. A damaged entry throws after its last bytes, once its check fails.
    /// </summary>
    public async Task ExtractAsync(ZipEntryInfo entry, string? password, Stream target,
        IProgress<long>? progress, CancellationToken ct)
    {
        await using var source = OpenEntry(entry, password);
        var buffer = new byte[256 * 1024];
        long total = 0;
        int read;
        // The final read, the one that returns 0, is the one that checks the entry.
        while ((read = await source.ReadAsync(buffer, ct).ConfigureAwait(false)) > 0)
        {
            await target.WriteAsync(buffer.AsMemory(0, read), ct).ConfigureAwait(false);
            total += read;
            progress?.Report(total);
        }
    }

    /// <summary>
    /// Reads every entry to its end, so each one's size and CRC (or HMAC, for AES entries) is
    /// checked. Throws on the first entry that fails.
    /// </summary>
    public async Task VerifyAsync(string? password, CancellationToken ct)
    {
        foreach (var entry in Entries)
            await ExtractAsync(entry, password, Stream.Null, null, ct).ConfigureAwait(false);
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        if (!_leaveOpen) _stream.Dispose();
    }

    private IReadOnlyList<ZipEntryInfo> ReadCentralDirectory()
    {
        if (_length < EocdLength) throw NotAnArchive("it is too short");

        // The end record is at most 22 bytes plus a 64 KiB comment from the end, and is found by
        // scanning back for its signature.
        var tailLength = (int)Math.Min(_length, EocdLength + ushort.MaxValue);
        var tail = new byte[tailLength];
        ReadAt(_length - tailLength, tail);
        var eocd = -1;
        for (var i = tailLength - EocdLength; i >= 0; i--)
        {
            if (U32(tail, i) == SigEocd && i + EocdLength + U16(tail, i + 20) <= tailLength)
            {
                eocd = i;
                break;
            }
        }
        if (eocd < 0) throw NotAnArchive("no end of central directory was found");

        var eocdPosition = _length - tailLength + eocd;
        long count = U16(tail, eocd + 10);
        long cdSize = U32(tail, eocd + 12);
        long cdStart = U32(tail, eocd + 16);
        var cdLimit = eocdPosition;

        // The writer always adds the Zip64 records; their locator sits right before the end record
        // and its values replace the saturated ones there.
        if (eocdPosition >= Zip64LocatorLength)
        {
            var locator = new byte[Zip64LocatorLength];
            ReadAt(eocdPosition - Zip64LocatorLength, locator);
            if (U32(locator, 0) == SigZip64Locator)
            {
                var z64Position = (long)BinaryPrimitives.ReadUInt64LittleEndian(locator.AsSpan(8));
                if (z64Position < 0 || z64Position > eocdPosition - Zip64LocatorLength - Zip64EocdLength)
                    throw NotAnArchive("its Zip64 locator points outside the file");
                var z64 = new byte[Zip64EocdLength];
                ReadAt(z64Position, z64);
                if (U32(z64, 0) != SigZip64Eocd) throw NotAnArchive("its Zip64 end record is missing");
                count = (long)U64(z64, 32);
                cdSize = (long)U64(z64, 40);
                cdStart = (long)U64(z64, 48);
                cdLimit = z64Position;
            }
        }

        if (cdStart < 0 || cdSize < 0 || cdSize > int.MaxValue || cdStart > cdLimit - cdSize
            || count < 0 || count > cdSize / CentralLength)
            throw NotAnArchive("its central directory record is out of range");

        var cd = new byte[cdSize];
        ReadAt(cdStart, cd);
        var entries = new List<ZipEntryInfo>((int)count);
        var p = 0;
        for (long n = 0; n < count; n++)
        {
            if (p > cd.Length - CentralLength || U32(cd, p) != SigCentral)
                throw NotAnArchive("its central directory is damaged");
            var flags = U16(cd, p + 8);
            var method = U16(cd, p + 10);
            var crc = U32(cd, p + 16);
            long compressed = U32(cd, p + 20);
            long uncompressed = U32(cd, p + 24);
            var nameLength = U16(cd, p + 28);
            var extraLength = U16(cd, p + 30);
            var commentLength = U16(cd, p + 32);
            long offset = U32(cd, p + 42);
            var nameStart = p + CentralLength;
            var extraStart = nameStart + nameLength;
            var extraEnd = extraStart + extraLength;
            var next = extraEnd + commentLength;
            if (next > cd.Length) throw NotAnArchive("its central directory is damaged");

            // The writer sets the UTF-8 flag on every name; ASCII names read the same either way.
            var name = Encoding.UTF8.GetString(cd, nameStart, nameLength);
            var actualMethod = method;
            int aesVersion = 0, aesStrength = 0;
            for (var e = extraStart; e + 4 <= extraEnd;)
            {
                var id = U16(cd, e);
                var size = U16(cd, e + 2);
                var data = e + 4;
                if (data + size > extraEnd) throw NotAnArchive($"the extra field of '{name}' is damaged");
                if (id == 0x0001)
                {
                    // Zip64: only the values saturated in the fixed fields are present, in this order.
                    var z = data;
                    if (uncompressed == uint.MaxValue) uncompressed = Zip64Value(cd, ref z, data + size, name);
                    if (compressed == uint.MaxValue) compressed = Zip64Value(cd, ref z, data + size, name);
                    if (offset == uint.MaxValue) offset = Zip64Value(cd, ref z, data + size, name);
                }
                else if (id == 0x9901 && size >= 7)
                {
                    // WinZip AES: vendor version, "AE", strength, then the real method.
                    aesVersion = U16(cd, data);
                    aesStrength = cd[data + 4];
                    actualMethod = U16(cd, data + 5);
                }
                e = data + size;
            }

            var aes = method == MethodAes;
            if (aes && aesVersion == 0) throw NotAnArchive($"'{name}' is marked as AES-encrypted but has no AES field");
            if (uncompressed < 0 || compressed < 0 || offset < 0 || offset > cdStart - compressed)
                throw NotAnArchive($"the sizes or offset recorded for '{name}' are out of range");

            entries.Add(new ZipEntryInfo(name, aes || (flags & FlagEncrypted) != 0, uncompressed, compressed,
                crc, actualMethod, offset, aes ? aesVersion : 0, aesStrength));
            p = next;
        }
        return entries;
    }

    private static long Zip64Value(byte[] cd, ref int position, int end, string name)
    {
        if (position + 8 > end) throw NotAnArchive($"the Zip64 field of '{name}' is too short");
        var value = (long)U64(cd, position);
        position += 8;
        return value;
    }

    /// <summary>Where the entry's data starts: after its local header, name and extra field.</summary>
    private long DataStart(ZipEntryInfo entry)
    {
        var local = new byte[LocalLength];
        ReadAt(entry.LocalHeaderOffset, local);
        if (U32(local, 0) != SigLocal) throw Damaged(entry, "its local header is missing");
        var start = entry.LocalHeaderOffset + LocalLength + U16(local, 26) + U16(local, 28);
        if (start > _length - entry.CompressedSize) throw Damaged(entry, "the archive ends inside it");
        return start;
    }

    private void ReadAt(long position, Span<byte> buffer)
    {
        _stream.Position = position;
        try
        {
            _stream.ReadExactly(buffer);
        }
        catch (EndOfStreamException)
        {
            throw NotAnArchive("it ends early");
        }
    }

    private static ushort U16(byte[] b, int offset) => BinaryPrimitives.ReadUInt16LittleEndian(b.AsSpan(offset));
    private static uint U32(byte[] b, int offset) => BinaryPrimitives.ReadUInt32LittleEndian(b.AsSpan(offset));
    private static ulong U64(byte[] b, int offset) => BinaryPrimitives.ReadUInt64LittleEndian(b.AsSpan(offset));

    private static InvalidDataException NotAnArchive(string detail) =>
        new($"This is not a readable ZIP archive: {detail}.");

    /// <summary>Marks failures already phrased for the entry, so they are not wrapped twice.</summary>
    private const string DamagedMark = "MiriTo.Archive.Damaged";

    private static InvalidDataException Damaged(ZipEntryInfo entry, string detail, Exception? inner = null)
    {
        var ex = new InvalidDataException($"'{entry.Name}' in the archive is damaged: {detail}.", inner);
        ex.Data[DamagedMark] = true;
        return ex;
    }

    /// <summary>
    /// The entry's stored bytes: a window on the archive stream, decrypted and MACed on the way
    /// through when the entry is AES. For AES the window is the ciphertext alone; the salt and
    /// verifier before it are read by <see cref="StartDecryption"/> and the tag after it by
    /// <see cref="Finish"/>.
    /// </summary>
    private sealed class PayloadStream : Stream
    {
        private readonly ZipArchiveReader _owner;
        private readonly ZipEntryInfo _entry;
        private long _position;
        private long _remaining;
        private WinZipAesCounter? _counter;
        private IncrementalHash? _mac;

        public PayloadStream(ZipArchiveReader owner, ZipEntryInfo entry, long start)
        {
            _owner = owner;
            _entry = entry;
            _position = start;
            _remaining = entry.CompressedSize;
        }

        public void StartDecryption(string? password)
        {
            if (string.IsNullOrEmpty(password))
                throw new WrongArchivePasswordException($"'{_entry.Name}' is encrypted, and no archive password was given.");
            var saltLength = WinZipAes.SaltLength(_entry.AesStrength);
            var overhead = saltLength + WinZipAes.VerifierLength + WinZipAes.MacLength;
            if (_remaining < overhead) throw Damaged(_entry, "it is too short to be an AES entry");

            var head = new byte[saltLength + WinZipAes.VerifierLength];
            ReadRaw(head);
            var keys = WinZipAes.DeriveKeys(password, head[..saltLength]);
            // The 2-byte verifier tells a wrong password apart before any data is decrypted.
            if (!CryptographicOperations.FixedTimeEquals(keys.Verifier, head.AsSpan(saltLength)))
                throw new WrongArchivePasswordException($"The archive password does not open '{_entry.Name}'.");

            _remaining = _entry.CompressedSize - overhead;
            _counter = new WinZipAesCounter(keys.Encryption);
            _mac = IncrementalHash.CreateHMAC(HashAlgorithmName.SHA1, keys.Mac);
        }

        public override int Read(Span<byte> buffer)
        {
            if (_remaining == 0 || buffer.Length == 0) return 0;
            var chunk = buffer[..(int)Math.Min(buffer.Length, _remaining)];
            _owner._stream.Position = _position;
            var read = _owner._stream.Read(chunk);
            return Consumed(chunk[..read]);
        }

        public override async ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken ct = default)
        {
            if (_remaining == 0 || buffer.Length == 0) return 0;
            var chunk = buffer[..(int)Math.Min(buffer.Length, _remaining)];
            _owner._stream.Position = _position;
            var read = await _owner._stream.ReadAsync(chunk, ct).ConfigureAwait(false);
            return Consumed(chunk.Span[..read]);
        }

        private int Consumed(Span<byte> chunk)
        {
            if (chunk.Length == 0) throw Damaged(_entry, "the archive ends inside it");
            _position += chunk.Length;
            _remaining -= chunk.Length;
            // The MAC covers the ciphertext, so it is fed before decrypting in place.
            _mac?.AppendData(chunk);
            _counter?.Transform(chunk);
            return chunk.Length;
        }

        /// <summary>
        /// Called once the content has ended: reads what the decompressor left, then compares the
        /// AES authentication code.
        /// </summary>
        public void Finish()
        {
            var scratch = new byte[64 * 1024];
            while (Read(scratch) > 0) { }
            if (_mac is null) return;
            var tag = new byte[WinZipAes.MacLength];
            ReadRaw(tag);
            CheckTag(tag);
        }

        public async Task FinishAsync(CancellationToken ct)
        {
            var scratch = new byte[64 * 1024];
            while (await ReadAsync(scratch, ct).ConfigureAwait(false) > 0) { }
            if (_mac is null) return;
            var tag = new byte[WinZipAes.MacLength];
            _owner._stream.Position = _position;
            try
            {
                await _owner._stream.ReadExactlyAsync(tag, ct).ConfigureAwait(false);
            }
            catch (EndOfStreamException)
            {
                throw Damaged(_entry, "the archive ends inside it");
            }
            CheckTag(tag);
        }

        private void CheckTag(byte[] tag)
        {
            // AE-2 stores the first 10 bytes of the HMAC-SHA1 of the ciphertext.
            var expected = _mac!.GetHashAndReset();
            if (!CryptographicOperations.FixedTimeEquals(expected.AsSpan(0, WinZipAes.MacLength), tag))
                throw Damaged(_entry, "its authentication code does not match, so its data was changed after it was written");
        }

        /// <summary>Reads bytes that are not part of the data window (salt, verifier, tag).</summary>
        private void ReadRaw(byte[] buffer)
        {
            _owner._stream.Position = _position;
            try
            {
                _owner._stream.ReadExactly(buffer);
            }
            catch (EndOfStreamException)
            {
                throw Damaged(_entry, "the archive ends inside it");
            }
            _position += buffer.Length;
        }

        public override int Read(byte[] buffer, int offset, int count) => Read(buffer.AsSpan(offset, count));

        public override Task<int> ReadAsync(byte[] buffer, int offset, int count, CancellationToken ct) =>
            ReadAsync(buffer.AsMemory(offset, count), ct).AsTask();

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                _counter?.Dispose();
                _mac?.Dispose();
            }
            base.Dispose(disposing);
        }

        public override bool CanRead => true;
        public override bool CanSeek => false;
        public override bool CanWrite => false;
        public override long Length => throw new NotSupportedException();
        public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
        public override void Flush() { }
        public override long Seek(long o, SeekOrigin s) => throw new NotSupportedException();
        public override void SetLength(long v) => throw new NotSupportedException();
        public override void Write(byte[] b, int o, int c) => throw new NotSupportedException();
    }

    /// <summary>
    /// The plain content of an entry. Counts and CRCs what it returns; at the end it has the
    /// payload check its AES tag, then compares the size and, except for AE-2, the CRC.
    /// </summary>
    private sealed class EntryStream : Stream
    {
        private readonly ZipEntryInfo _entry;
        private readonly PayloadStream _payload;
        private readonly Stream _data;
        // AE-2 stores a CRC of 0, so only plain and AE-1 entries have one to compare.
        private readonly Crc32? _crc;
        private long _total;
        private bool _done;

        public EntryStream(ZipEntryInfo entry, PayloadStream payload, Stream data)
        {
            _entry = entry;
            _payload = payload;
            _data = data;
            _crc = entry.AesVersion == 2 ? null : new Crc32();
        }

        public override int Read(Span<byte> buffer)
        {
            if (_done || buffer.Length == 0) return 0;
            int read;
            try
            {
                read = _data.Read(buffer);
            }
            catch (InvalidDataException ex) when (!ex.Data.Contains(DamagedMark))
            {
                throw Damaged(_entry, ex.Message, ex);
            }
            if (read > 0) return Count(buffer[..read]);
            _payload.Finish();
            Complete();
            return 0;
        }

        public override async ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken ct = default)
        {
            if (_done || buffer.Length == 0) return 0;
            int read;
            try
            {
                read = await _data.ReadAsync(buffer, ct).ConfigureAwait(false);
            }
            catch (InvalidDataException ex) when (!ex.Data.Contains(DamagedMark))
            {
                throw Damaged(_entry, ex.Message, ex);
            }
            if (read > 0) return Count(buffer.Span[..read]);
            await _payload.FinishAsync(ct).ConfigureAwait(false);
            Complete();
            return 0;
        }

        private int Count(ReadOnlySpan<byte> chunk)
        {
            _total += chunk.Length;
            if (_total > _entry.UncompressedSize)
                throw Damaged(_entry, $"it holds more than the {_entry.UncompressedSize:N0} bytes recorded for it");
            _crc?.Append(chunk);
            return chunk.Length;
        }

        private void Complete()
        {
            _done = true;
            if (_total != _entry.UncompressedSize)
                throw Damaged(_entry, $"it ends after {_total:N0} of its {_entry.UncompressedSize:N0} bytes");
            if (_crc is not null && _crc.Value != _entry.Crc)
                throw Damaged(_entry, "its CRC does not match");
        }

        public override int Read(byte[] buffer, int offset, int count) => Read(buffer.AsSpan(offset, count));

        public override Task<int> ReadAsync(byte[] buffer, int offset, int count, CancellationToken ct) =>
            ReadAsync(buffer.AsMemory(offset, count), ct).AsTask();

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (!ReferenceEquals(_data, _payload)) _data.Dispose();
                _payload.Dispose();
            }
            base.Dispose(disposing);
        }

        public override bool CanRead => true;
        public override bool CanSeek => false;
        public override bool CanWrite => false;
        public override long Length => _entry.UncompressedSize;
        public override long Position { get => _total; set => throw new NotSupportedException(); }
        public override void Flush() { }
        public override long Seek(long o, SeekOrigin s) => throw new NotSupportedException();
        public override void SetLength(long v) => throw new NotSupportedException();
        public override void Write(byte[] b, int o, int c) => throw new NotSupportedException();
    }
}
