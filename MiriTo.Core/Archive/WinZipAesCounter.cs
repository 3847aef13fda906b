using System.Numerics;
using System.Security.Cryptography;

namespace MiriTo.Core.Archive;

/// <summary>
/// WinZip AES counter mode: a 16-byte little-endian counter, starting at 1, encrypted with AES-ECB
/// to give the key stream that is XORed with the data. Encryption and decryption are the same
/// operation. The key stream position carries over between calls, so the data may arrive in
/// chunks of any size.
/// </summary>
public sealed class WinZipAesCounter : IDisposable
{
    private const int BlockSize = 16;
    // Key stream is made this many bytes at a time.
    private const int StreamBlocks = 1024;

    private readonly Aes _aes;
    private readonly byte[] _counter = new byte[BlockSize];
    private readonly byte[] _counters = new byte[BlockSize * StreamBlocks];
    private readonly byte[] _keyStream = new byte[BlockSize * StreamBlocks];
    // Starts "used up", so the first call makes the first batch of key stream.
    private int _used = BlockSize * StreamBlocks;

    public WinZipAesCounter(byte[] key)
    {
        _aes = Aes.Create();
        _aes.Key = key;
    }

    /// <summary>Encrypts or decrypts <paramref name="buffer"/> in place.</summary>
    public void Transform(byte[] buffer) => Transform(buffer.AsSpan());

    public void Transform(Span<byte> data)
    {
        var i = 0;
        while (i < data.Length)
        {
            if (_used == _keyStream.Length) Refill();
            var n = Math.Min(data.Length - i, _keyStream.Length - _used);
            Xor(data.Slice(i, n), _keyStream.AsSpan(_used, n));
            i += n;
            _used += n;
        }
    }

    private void Refill()
    {
        for (var block = 0; block < StreamBlocks; block++)
        {
            // Little-endian increment: the first block uses counter value 1.
            for (var b = 0; b < BlockSize; b++)
                if (++_counter[b] != 0) break;
            Buffer.BlockCopy(_counter, 0, _counters, block * BlockSize, BlockSize);
        }
        _aes.EncryptEcb(_counters, _keyStream, PaddingMode.None);
        _used = 0;
    }

    private static void Xor(Span<byte> data, ReadOnlySpan<byte> key)
    {
        var j = 0;
        if (Vector.IsHardwareAccelerated)
        {
            for (; j <= data.Length - Vector<byte>.Count; j += Vector<byte>.Count)
                (new Vector<byte>(data[j..]) ^ new Vector<byte>(key[j..])).CopyTo(data[j..]);
        }
        for (; j < data.Length; j++) data[j] ^= key[j];
    }

    public void Dispose() => _aes.Dispose();
}
