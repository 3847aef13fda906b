namespace MiriTo.Core.Archive;

/// <summary>
/// One entry of an archive as its central directory describes it. Built by
/// <see cref="ZipArchiveReader"/> and handed back to it to open the entry.
/// </summary>
public sealed class ZipEntryInfo
{
    internal ZipEntryInfo(string name, bool encrypted, long uncompressedSize, long compressedSize,
        uint crc, ushort method, long localHeaderOffset, int aesVersion, int aesStrength)
    {
        Name = name;
        Encrypted = encrypted;
        UncompressedSize = uncompressedSize;
        CompressedSize = compressedSize;
        Crc = crc;
        Method = method;
        LocalHeaderOffset = localHeaderOffset;
        AesVersion = aesVersion;
        AesStrength = aesStrength;
    }

    /// <summary>The entry's path inside the archive, with forward slashes.</summary>
    public string Name { get; }

    /// <summary>True for a WinZip AES entry, which needs the archive password.</summary>
    public bool Encrypted { get; }

    public long UncompressedSize { get; }

    /// <summary>Bytes the entry takes in the archive; for AES this counts salt, verifier and tag.</summary>
    internal long CompressedSize { get; }

    /// <summary>The stored CRC. AE-2 entries store 0 here and rely on their HMAC.</summary>
    internal uint Crc { get; }

    /// <summary>The real compression method (Store or Deflate), also for AES entries.</summary>
    internal ushort Method { get; }

    internal long LocalHeaderOffset { get; }

    /// <summary>1 or 2 for WinZip AES entries (AE-1 keeps a real CRC, AE-2 does not), 0 otherwise.</summary>
    internal int AesVersion { get; }

    internal int AesStrength { get; }

    public override string ToString() => Name;
}
