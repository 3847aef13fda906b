namespace MiriTo.Core.Archive;

/// <summary>
/// The ZIP CRC-32 (reflected polynomial 0xEDB88320), fed in chunks as the data streams past.
/// </summary>
public sealed class Crc32
{
    private static readonly uint[] Table = BuildTable();

    // The register starts all ones and is inverted when read, as the ZIP format specifies.
    private uint _state = uint.MaxValue;

    public void Append(ReadOnlySpan<byte> data)
    {
        var state = _state;
        foreach (var b in data)
            state = Table[(state ^ b) & 0xFF] ^ (state >> 8);
        _state = state;
    }

    /// <summary>The CRC of everything appended so far.</summary>
    public uint Value => ~_state;

    private static uint[] BuildTable()
    {
        var table = new uint[256];
        for (uint i = 0; i < 256; i++)
        {
            var c = i;
            for (var k = 0; k < 8; k++)
                c = (c & 1) != 0 ? 0xEDB88320u ^ (c >> 1) : c >> 1;
            table[i] = c;
        }
        return table;
    }
}
