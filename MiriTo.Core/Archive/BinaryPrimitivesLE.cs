using System.Buffers.Binary;

namespace MiriTo.Core.Archive;

/// <summary>
/// Little-endian writes into a header buffer at a byte offset, the byte order every ZIP field uses.
/// </summary>
public static class BinaryPrimitivesLE
{
    public static void WriteUInt16(byte[] buffer, int offset, ushort value) =>
        BinaryPrimitives.WriteUInt16LittleEndian(buffer.AsSpan(offset, 2), value);

    public static void WriteUInt32(byte[] buffer, int offset, uint value) =>
        BinaryPrimitives.WriteUInt32LittleEndian(buffer.AsSpan(offset, 4), value);

    public static void WriteUInt64(byte[] buffer, int offset, ulong value) =>
        BinaryPrimitives.WriteUInt64LittleEndian(buffer.AsSpan(offset, 8), value);
}
