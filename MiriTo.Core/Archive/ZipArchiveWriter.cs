/*
 * Writes a ZIP archive to a forward-only stream in one pass, so entry sizes and CRCs are never
 * known when the local header goes out. AddEntryAsync writes a local header with zeroed sizes,
 * then streams the data through optional deflate and an EncryptingSink, then writes a 24-byte
 * Zip64 data descriptor and records a CentralEntry. FinishAsync replays those records as central
 * directory entries, then writes the Zip64 end record, its locator and the classic end record.
 * _position is shared state: every write must pass through WriteAsync or be added from the sink's
 * count, or every later offset is wrong.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using MiriTo.Contracts;

namespace MiriTo.Core.Archive;

/// <summary>
/// Streaming ZIP writer with this layout:
/// [Local header, forced Zip64][Data][Central dir entries (Zip64)]
/// [Zip64 EOCD][Zip64 locator][EOCD].
///
/// • Encrypted entries = WinZip AE-2 (data-descriptor flag for sizes).
/// • Non-encrypted entries = standard deflate.
/// • The writer never needs to know the final size before writing.
/// </summary>
public sealed class ZipArchiveWriter : IAsyncDisposable
{
    // PK signatures (little-endian)
    private const uint SigLocal = 0x04034B50;
    /// <summary>
    /// The data descriptor uses its optional signature and carries 8-byte sizes, since every entry
    /// declares Zip64.
    /// </summary>
    private const uint SigDataDescriptor = 0x08074B50;
    private const uint SigCentral = 0x02014B50;
    private const uint SigZip64Eocd = 0x06064B50;
    private const uint SigZip64Locator = 0x07064B50;
    private const uint SigEocd = 0x06054B50;

    /// <summary>
    /// Bit 0 marks encryption; bit 3 tells readers that the CRC and sizes come after the data; bit
    /// 11 marks the name as UTF-8.
    /// </summary>
    private const ushort FlagEncrypted = 0x0001;
    private const ushort FlagDataDescriptor = 0x0008;
    private const ushort FlagUtf8 = 0x0800;

    private const ushort VersionZip64 = 45; // >= 4.5 mandates Zip64 for things we declare
    private const ushort MethodDeflate = 8;
    private const ushort MethodStore = 0;
    /// <summary>
    /// Method 99 is the WinZip AES marker; the real method (store or deflate) then travels inside
    /// the 0x9901 extra field.
    /// </summary>
    private const ushort MethodAes = 99;

    private readonly Stream _out;
    private readonly string? _password;
    private readonly CompressionLevel _level;
    private readonly bool _leaveOpen;
    /// <summary>
    /// Byte count since this writer started, used for local and central directory offsets; it is
    /// not read from the stream, so offsets are relative to the first byte written here.
    /// </summary>
    private long _position;
    private bool _finished;
    /// <summary>
    /// One record per finished entry, kept until FinishAsync builds the central directory from
    /// them.
    /// </summary>
    private readonly List<CentralEntry> _entries = new();

    public ZipArchiveWriter(Stream output, CompressionProfile profile,
        string? password, bool leaveOpen = false)
    {
        _out = output;
        // An empty password is treated the same as no password, so the entry is not encrypted.
        _password = string.IsNullOrEmpty(password) ? null : password;
        _leaveOpen = leaveOpen;
        _level = profile switch
        {
            CompressionProfile.Fast => CompressionLevel.Fastest,
            CompressionProfile.Max => CompressionLevel.SmallestSize,
            _ => CompressionLevel.Optimal,
        };
    }

    public bool Encrypted => _password is not null;

    /// <summary>Adds one entry by streaming <paramref name="source"/> into it.</summary>
    public async Task<ZipEntryResult> AddEntryAsync(string entryName, Stream source,
        DateTime lastWriteLocal, bool store = false,
        IProgress<long>? progress = null, CancellationToken ct = default)
    {
        // Once the central directory is written, any added entry would lie after the end records
        // and readers would not find it.
        if (_finished) throw new InvalidOperationException("Archive already finished.");

        // ZIP names use forward slashes, so Windows separators are converted before encoding.
        entryName = entryName.Replace('\\', '/');
        var nameBytes = Encoding.UTF8.GetBytes(entryName);
        var actualMethod = store ? MethodStore : MethodDeflate;
        var headerMethod = _password is not null ? MethodAes : actualMethod;
        var flags = (ushort)(FlagDataDescriptor | FlagUtf8 | (Encrypted ? FlagEncrypted : 0));
        var dosTime = ToDosDateTime(lastWriteLocal);
        // Captured before the header is written, because the central entry must point at the
        // header's first byte.
        var localOffset = _position;

        byte[] extra = _password is not null ? WinZipAes.BuildExtraField(actualMethod) : Array.Empty<byte>();
        // Always Zip64 in local header (sizes live in the post-data descriptor).
        var z64Local = new byte[4 + 16]; // 0x0001 + 16 bytes of sizes
        // Zip64 extra id 0x0001 with a 16-byte body whose two 8-byte size slots stay zero.
        BinaryPrimitivesLE.WriteUInt16(z64Local, 0, 0x0001);
        BinaryPrimitivesLE.WriteUInt16(z64Local, 2, 16);
        // bytes 4..19 stay zero; the sizes follow in the data descriptor.
        var localExtra = extra.Length == 0 ? z64Local : Concat(z64Local, WrapExtra(0x9901, extra));

        var header = new byte[30];
        BinaryPrimitivesLE.WriteUInt32(header, 0, SigLocal);
        BinaryPrimitivesLE.WriteUInt16(header, 4, VersionZip64);
        BinaryPrimitivesLE.WriteUInt16(header, 6, flags);
        BinaryPrimitivesLE.WriteUInt16(header, 8, headerMethod);
        BinaryPrimitivesLE.WriteUInt32(header, 10, dosTime);
        BinaryPrimitivesLE.WriteUInt32(header, 14, 0);          // crc left to data descriptor
        BinaryPrimitivesLE.WriteUInt32(header, 18, 0);          // sizes left to data descriptor
        BinaryPrimitivesLE.WriteUInt32(header, 22, 0);
        BinaryPrimitivesLE.WriteUInt16(header, 26, (ushort)nameBytes.Length);
        // With AES the extra is 20 bytes of Zip64 plus the wrapped AES field; without it, just the
        // 20 Zip64 bytes.
        BinaryPrimitivesLE.WriteUInt16(header, 28, (ushort)localExtra.Length);

        await WriteAsync(header, ct).ConfigureAwait(false);
        await WriteAsync(nameBytes, ct).ConfigureAwait(false);
        await WriteAsync(localExtra, ct).ConfigureAwait(false);

        // Data region
        var crc = new Crc32();
        long uncompressed = 0;
        // Taken before the salt and verifier are written, so the compressed size counts salt,
        // verifier, ciphertext and the 10-byte tag, as AE-2 requires.
        var payloadStart = _position;

        WinZipAesCounter? counter = null;
        HMACSHA1? mac = null;
        EncryptingSink? sink = null;
        try
        {
            if (_password is not null)
            {
                var salt = WinZipAes.NewSalt();
                // A fresh salt per entry gives each entry its own encryption and MAC keys.
                var keys = WinZipAes.DeriveKeys(_password, salt);
                counter = new WinZipAesCounter(keys.Encryption);
                mac = new HMACSHA1(keys.Mac);
                await WriteAsync(salt, ct).ConfigureAwait(false);
                await WriteAsync(keys.Verifier, ct).ConfigureAwait(false);
            }

            // The sink is used even without a password; it then only forwards and counts, so the
            // compressed size is measured the same way in both paths.
            sink = new EncryptingSink(_out, counter, mac);

            if (store)
            {
                uncompressed = await PumpAsync(source, sink, crc, progress, ct).ConfigureAwait(false);
            }
            else
            {
                // leaveOpen keeps the sink alive after the deflate stream is disposed, and
                // disposing it inside this block flushes the last deflate block into the sink
                // before BytesWritten is checked.
                await using (var deflate = new DeflateStream(sink, _level, leaveOpen: true))
                {
                    uncompressed = await PumpAsync(source, deflate, crc, progress, ct).ConfigureAwait(false);
                }
                // DeflateStream writes nothing for empty input, and unzip and 7-Zip refuse an empty
                // deflate entry, so the empty final block is written in its place.
                if (sink.BytesWritten == 0) await sink.WriteAsync(new byte[] { 0x03, 0x00 }, ct).ConfigureAwait(false);
            }

            // The entry trailer goes straight to _out, so any bytes still buffered must reach the
            // output first.
            await sink.FlushAsync(ct).ConfigureAwait(false);

            if (mac is not null)
            {
                // Finalizing with an empty block closes the HMAC that the sink fed with every
                // ciphertext chunk.
                mac.TransformFinalBlock(Array.Empty<byte>(), 0, 0);
                var tag = mac.Hash![..10]; // AE-2 authentication code: first 10 bytes of the HMAC
                await WriteAsync(tag, ct).ConfigureAwait(false);
            }
        }
        finally
        {
            counter?.Dispose();
            mac?.Dispose();
            // Done in finally so _position matches what actually reached the output even if
            // reading or compressing throws; in that case the entry is not recorded.
            _position += sink?.BytesWritten ?? 0;
        }

        // Example: salt 16 + verifier 2 + ciphertext 1000 + tag 10 gives 1028; without a password
        // it is the deflated or stored byte count.
        var compressed = _position - payloadStart;
        // The real CRC is still returned to the caller in ZipEntryResult, even though the archive
        // stores zero for encrypted entries.
        var storedCrc = Encrypted ? 0u : crc.Value; // AE-2 zeroes the field

        var descriptor = new byte[24];
        BinaryPrimitivesLE.WriteUInt32(descriptor, 0, SigDataDescriptor);
        BinaryPrimitivesLE.WriteUInt32(descriptor, 4, storedCrc);
        BinaryPrimitivesLE.WriteUInt64(descriptor, 8, (ulong)compressed);
        BinaryPrimitivesLE.WriteUInt64(descriptor, 16, (ulong)uncompressed);
        await WriteAsync(descriptor, ct).ConfigureAwait(false);

        _entries.Add(new CentralEntry(entryName, headerMethod, flags, dosTime,
            storedCrc, compressed, uncompressed, localOffset,
            Aes: Encrypted, ActualMethod: actualMethod));

        // The caller gets the actual CRC of the plaintext, while the archive keeps the zero
        // written above.
        return new ZipEntryResult(entryName, uncompressed, compressed, crc.Value, Encrypted);
    }

    private static async Task<long> PumpAsync(Stream source, Stream target, Crc32 crc,
        IProgress<long>? progress, CancellationToken ct)
    {
        // A 256 KiB buffer; each chunk is hashed before it is written, so the CRC always covers
        // the uncompressed plaintext.
        var buf = new byte[256 * 1024];
        long total = 0;
        int read;
        while ((read = await source.ReadAsync(buf, ct).ConfigureAwait(false)) > 0)
        {
            crc.Append(buf.AsSpan(0, read));
            await target.WriteAsync(buf.AsMemory(0, read), ct).ConfigureAwait(false);
            total += read;
            // Reports the running total of source bytes read, not the bytes written to the
            // archive.
            progress?.Report(total);
        }
        return total;
    }

    public async Task FinishAsync(CancellationToken ct = default)
    {
        // Repeated calls do nothing, which lets DisposeAsync call this after an explicit finish.
        if (_finished) return;
        _finished = true;

        var cdStart = _position;
        foreach (var e in _entries)
        {
            var nameBytes = Encoding.UTF8.GetBytes(e.Name);

            // Zip64 extra: sizes + local offset always (so readers can't get confused by any omission).
            var z64 = new byte[4 + 24];
            // The body is 24 bytes: uncompressed size, then compressed size, then local offset, in
            // the order the Zip64 format fixes for when all three 32-bit fields are 0xFFFFFFFF.
            BinaryPrimitivesLE.WriteUInt16(z64, 0, 0x0001);
            BinaryPrimitivesLE.WriteUInt16(z64, 2, 24);
            BinaryPrimitivesLE.WriteUInt64(z64, 4, (ulong)e.UncompressedSize);
            BinaryPrimitivesLE.WriteUInt64(z64, 12, (ulong)e.CompressedSize);
            BinaryPrimitivesLE.WriteUInt64(z64, 20, (ulong)e.LocalOffset);

            byte[] extra = z64;
            if (e.Aes)
            {
                extra = Concat(z64, WrapExtra(0x9901, WinZipAes.BuildExtraField(e.ActualMethod)));
            }

            var central = new byte[46];
            BinaryPrimitivesLE.WriteUInt32(central, 0, SigCentral);
            BinaryPrimitivesLE.WriteUInt16(central, 4, (3 << 8) | VersionZip64); // made by Unix
            BinaryPrimitivesLE.WriteUInt16(central, 6, VersionZip64);
            BinaryPrimitivesLE.WriteUInt16(central, 8, e.Flags);
            BinaryPrimitivesLE.WriteUInt16(central, 10, e.Method);
            BinaryPrimitivesLE.WriteUInt32(central, 12, e.DosTime);
            BinaryPrimitivesLE.WriteUInt32(central, 16, e.Crc);
            // Both 32-bit sizes are set to 0xFFFFFFFF so readers take them from the Zip64 extra.
            BinaryPrimitivesLE.WriteUInt32(central, 20, uint.MaxValue);
            BinaryPrimitivesLE.WriteUInt32(central, 24, uint.MaxValue);
            BinaryPrimitivesLE.WriteUInt16(central, 28, (ushort)nameBytes.Length);
            BinaryPrimitivesLE.WriteUInt16(central, 30, (ushort)extra.Length);
            BinaryPrimitivesLE.WriteUInt16(central, 32, 0);
            BinaryPrimitivesLE.WriteUInt16(central, 34, 0);
            BinaryPrimitivesLE.WriteUInt16(central, 36, 0);
            BinaryPrimitivesLE.WriteUInt32(central, 38, 0x20u);
            // Offset 42 is the local header offset; like the sizes it is 0xFFFFFFFF and lives in
            // the Zip64 extra.
            BinaryPrimitivesLE.WriteUInt32(central, 42, uint.MaxValue); // local offset => see Zip64 extra

            await WriteAsync(central, ct).ConfigureAwait(false);
            await WriteAsync(nameBytes, ct).ConfigureAwait(false);
            await WriteAsync(extra, ct).ConfigureAwait(false);
        }
        var cdSize = _position - cdStart;

        var z64Eocd = new byte[56];
        BinaryPrimitivesLE.WriteUInt32(z64Eocd, 0, SigZip64Eocd);
        // The record's size field excludes its own 12 leading bytes: 56 - 12 = 44.
        BinaryPrimitivesLE.WriteUInt64(z64Eocd, 4, 44);
        BinaryPrimitivesLE.WriteUInt16(z64Eocd, 12, (3 << 8) | VersionZip64);
        BinaryPrimitivesLE.WriteUInt16(z64Eocd, 14, VersionZip64);
        BinaryPrimitivesLE.WriteUInt32(z64Eocd, 16, 0);
        BinaryPrimitivesLE.WriteUInt32(z64Eocd, 20, 0);
        BinaryPrimitivesLE.WriteUInt64(z64Eocd, 24, (ulong)_entries.Count);
        BinaryPrimitivesLE.WriteUInt64(z64Eocd, 32, (ulong)_entries.Count);
        BinaryPrimitivesLE.WriteUInt64(z64Eocd, 40, (ulong)cdSize);
        BinaryPrimitivesLE.WriteUInt64(z64Eocd, 48, (ulong)cdStart);
        // Saved before writing, because the locator that follows must point at this record's
        // start.
        var z64EocdOffset = _position;
        await WriteAsync(z64Eocd, ct).ConfigureAwait(false);

        var z64Locator = new byte[20];
        BinaryPrimitivesLE.WriteUInt32(z64Locator, 0, SigZip64Locator);
        BinaryPrimitivesLE.WriteUInt32(z64Locator, 4, 0);
        BinaryPrimitivesLE.WriteUInt64(z64Locator, 8, (ulong)z64EocdOffset);
        // Disk number 0 of a total of 1; the archive always occupies a single disk.
        BinaryPrimitivesLE.WriteUInt32(z64Locator, 16, 1);
        await WriteAsync(z64Locator, ct).ConfigureAwait(false);

        var eocd = new byte[22];
        BinaryPrimitivesLE.WriteUInt32(eocd, 0, SigEocd);
        BinaryPrimitivesLE.WriteUInt16(eocd, 4, 0);
        BinaryPrimitivesLE.WriteUInt16(eocd, 6, 0);
        // Counts and offsets are capped at the 16- and 32-bit maxima; a capped value tells readers
        // to use the Zip64 end record. For example, 70,000 entries are written here as 65,535.
        BinaryPrimitivesLE.WriteUInt16(eocd, 8, (ushort)Math.Min(_entries.Count, ushort.MaxValue));
        BinaryPrimitivesLE.WriteUInt16(eocd, 10, (ushort)Math.Min(_entries.Count, ushort.MaxValue));
        BinaryPrimitivesLE.WriteUInt32(eocd, 12, (uint)Math.Min(cdSize, uint.MaxValue));
        BinaryPrimitivesLE.WriteUInt32(eocd, 16, (uint)Math.Min(cdStart, uint.MaxValue));
        BinaryPrimitivesLE.WriteUInt16(eocd, 20, 0);
        await WriteAsync(eocd, ct).ConfigureAwait(false);

        // Flushes the end records; the output stream is only closed by DisposeAsync when leaveOpen
        // is false.
        await _out.FlushAsync(ct).ConfigureAwait(false);
    }

    private async Task WriteAsync(byte[] data, CancellationToken ct)
    {
        // Skipped for empty arrays such as the AES extra when there is no password.
        if (data.Length == 0) return;
        await _out.WriteAsync(data.AsMemory(), ct).ConfigureAwait(false);
        _position += data.Length;
    }

    /// <summary>
    /// Puts the 2-byte id and 2-byte length in front of a payload, forming one ZIP extra-field
    /// block.
    /// </summary>
    private static byte[] WrapExtra(ushort id, byte[] payload)
    {
        var b = new byte[4 + payload.Length];
        BinaryPrimitivesLE.WriteUInt16(b, 0, id);
        BinaryPrimitivesLE.WriteUInt16(b, 2, (ushort)payload.Length);
        Buffer.BlockCopy(payload, 0, b, 4, payload.Length);
        return b;
    }

    private static byte[] Concat(byte[] a, byte[] b)
    {
        var r = new byte[a.Length + b.Length];
        Buffer.BlockCopy(a, 0, r, 0, a.Length);
        Buffer.BlockCopy(b, 0, r, a.Length, b.Length);
        return r;
    }

    internal static uint ToDosDateTime(DateTime dt)
    {
        // Years before 1980 cannot be encoded in a DOS date, so they are clamped to the start of
        // 1980.
        if (dt.Year < 1980) dt = new DateTime(1980, 1, 1);
        var date = ((dt.Year - 1980) << 9) | (dt.Month << 5) | dt.Day;
        // DOS time keeps seconds halved: hour 14, minute 30, second 45 gives 14<<11 | 30<<5 | 22 =
        // 29654, so odd seconds round down.
        var time = (dt.Hour << 11) | (dt.Minute << 5) | (dt.Second / 2);
        return ((uint)date << 16) | (uint)time;
    }

    private sealed record CentralEntry(string Name, ushort Method, ushort Flags, uint DosTime,
        uint Crc, long CompressedSize, long UncompressedSize, long LocalOffset, bool Aes, ushort ActualMethod);

    /// <summary>
    /// Disposing without an explicit FinishAsync still writes the central directory, using no
    /// cancellation token.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        await FinishAsync().ConfigureAwait(false);
        if (!_leaveOpen) await _out.DisposeAsync().ConfigureAwait(false);
    }

    /// <summary>
    /// Stream that counts, encrypts (in counter mode) and MACs bytes before forwarding
    /// them to the archive output. Lets us reuse DeflateStream against a known position.
    /// </summary>
    private sealed class EncryptingSink : Stream
    {
        private readonly Stream _target;
        private readonly WinZipAesCounter? _counter;
        private readonly HMACSHA1? _mac;
        private long _written;

        public EncryptingSink(Stream target, WinZipAesCounter? counter, HMACSHA1? mac)
        {
            _target = target;
            _counter = counter;
            _mac = mac;
        }

        public long BytesWritten => _written;

        public override void Write(byte[] buffer, int offset, int count) =>
            WriteAsync(buffer.AsMemory(offset, count)).AsTask().GetAwaiter().GetResult();

        public override async ValueTask WriteAsync(ReadOnlyMemory<byte> buffer,
            CancellationToken ct = default)
        {
            if (buffer.Length == 0) return;
            // The buffer is copied because the counter transforms in place and must not change the
            // caller's data, such as DeflateStream's buffer or PumpAsync's buffer.
            var tmp = buffer.ToArray();
            if (_counter is not null)
            {
                _counter.Transform(tmp);
                // The MAC is fed the ciphertext after encryption, which is the order AE-2 verifies
                // on read.
                _mac?.TransformBlock(tmp, 0, tmp.Length, null, 0);
            }
            await _target.WriteAsync(tmp.AsMemory(), ct).ConfigureAwait(false);
            // Counts bytes forwarded to the target; AddEntryAsync adds this total to _position,
            // since these writes bypass WriteAsync.
            _written += tmp.Length;
        }

        public override Task WriteAsync(byte[] buffer, int offset, int count,
            CancellationToken ct) => WriteAsync(buffer.AsMemory(offset, count), ct).AsTask();

        public override void Flush() => _target.Flush();
        public override Task FlushAsync(CancellationToken ct) => _target.FlushAsync(ct);

        public override bool CanRead => false;
        public override bool CanSeek => false;
        public override bool CanWrite => true;
        public override long Length => _written;
        /// <summary>
        /// Position reports the byte count so DeflateStream can query it, but seeking is refused
        /// because the output is forward-only.
        /// </summary>
        public override long Position { get => _written; set => throw new NotSupportedException(); }
        public override int Read(byte[] b, int o, int c) => throw new NotSupportedException();
        public override long Seek(long o, SeekOrigin s) => throw new NotSupportedException();
        public override void SetLength(long v) => throw new NotSupportedException();
    }
}
