using System.Security.Cryptography;

namespace MiriTo.Core.Archive;

/// <summary>
/// WinZip AES (AE-2) key material and the 0x9901 extra field. Keys come from PBKDF2-HMAC-SHA1 with
/// 1000 iterations over the password and a per-entry salt; the derived bytes are the AES key, the
/// HMAC-SHA1 key and a 2-byte password verifier, in that order.
/// </summary>
public static class WinZipAes
{
    /// <summary>AE-2: the CRC field is 0 and the HMAC alone protects the data.</summary>
    private const ushort VendorVersion = 2;
    /// <summary>Strength 3 is AES-256.</summary>
    private const byte Strength256 = 3;
    private const int Iterations = 1000;
    internal const int VerifierLength = 2;
    internal const int MacLength = 10;

    /// <summary>
    /// The payload of the 0x9901 extra field: vendor version, vendor id "AE", strength, and the
    /// method the data is really compressed with.
    /// </summary>
    public static byte[] BuildExtraField(ushort actualMethod)
    {
        var b = new byte[7];
        BinaryPrimitivesLE.WriteUInt16(b, 0, VendorVersion);
        b[2] = (byte)'A';
        b[3] = (byte)'E';
        b[4] = Strength256;
        BinaryPrimitivesLE.WriteUInt16(b, 5, actualMethod);
        return b;
    }

    /// <summary>A fresh random salt for AES-256 (16 bytes).</summary>
    public static byte[] NewSalt() => RandomNumberGenerator.GetBytes(SaltLength(Strength256));

    /// <summary>Salt length for a strength: 8, 12 or 16 bytes for AES-128, -192 and -256.</summary>
    internal static int SaltLength(int strength) => strength switch
    {
        1 => 8,
        2 => 12,
        3 => 16,
        _ => throw new InvalidDataException($"Unknown WinZip AES strength {strength}."),
    };

    /// <summary>
    /// Derives the keys for one entry. The key length follows the salt (twice its length), so the
    /// same call serves every strength.
    /// </summary>
    public static (byte[] Encryption, byte[] Mac, byte[] Verifier) DeriveKeys(string password, byte[] salt)
    {
        var keyLength = salt.Length * 2;
        // The string overload encodes the password as UTF-8.
        var bytes = Rfc2898DeriveBytes.Pbkdf2(password, salt, Iterations, HashAlgorithmName.SHA1,
            keyLength * 2 + VerifierLength);
        return (bytes[..keyLength], bytes[keyLength..(keyLength * 2)], bytes[(keyLength * 2)..]);
    }
}
