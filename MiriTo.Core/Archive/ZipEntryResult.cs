namespace MiriTo.Core.Archive;

/// <summary>
/// What <see cref="ZipArchiveWriter.AddEntryAsync"/> wrote for one entry. <paramref name="Crc32"/> is
/// the CRC of the plain data even when the entry is encrypted and the archive stores 0 in its place.
/// </summary>
public sealed record ZipEntryResult(string Name, long UncompressedSize, long CompressedSize,
    uint Crc32, bool Encrypted);
