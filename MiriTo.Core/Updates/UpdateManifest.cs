using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace MiriTo.Core.Updates;

/// <summary>
/// One update manifest, after its signature has verified. Published beside the
/// downloads and signed with a key the installed application already trusts.
///
/// The public key is embedded rather than fetched: an updater that downloaded its own
/// key could be presented with a manifest and a key that belong together, and every
/// check would pass. The key is public — publishing it discloses nothing.
/// </summary>
public sealed class UpdateManifest
{
    internal const string Magic = "LEOU1";

    /// <summary>SubjectPublicKeyInfo of the release manifest-signing key, publishable by design.</summary>
    internal const string PublicKeySpki =
        "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAE+n4bUWjUaGEWJQNuFtJLWV+gfK1jmzduw/r7WlJMw9fW1lqzniPdM4aNJG7lTwob399dmDmY9byIUFXYOaVzhA==";

    [JsonPropertyName("typ")] public string? Type { get; set; }
    [JsonPropertyName("version")] public string? Version { get; set; }
    [JsonPropertyName("released")] public string? Released { get; set; }
    [JsonPropertyName("notes")] public string? Notes { get; set; }
    [JsonPropertyName("mandatory")] public bool Mandatory { get; set; }
    [JsonPropertyName("minVersion")] public string? MinVersion { get; set; }
    [JsonPropertyName("packages")] public Dictionary<string, UpdatePackage> Packages { get; set; } = new();

    /// <summary>
    /// The time this manifest was issued. Files cannot say how old they are, and the
    /// same signed manifest is still a valid signature next month, so without this a
    /// captured older one could be replayed. See ManifestFreshness.
    /// </summary>
    [JsonPropertyName("issued")] public DateTime? Issued { get; set; }

    /// <summary>
    /// Checks the signature and returns the manifest — or <c>null</c> for anything that does not
    /// verify against the embedded key: a tampered line, a manifest signed by anyone else, or
    /// text that is not one at all. The caller treats all of those the same way.
    /// </summary>
    public static UpdateManifest? Verify(string? token)
    {
        if (string.IsNullOrWhiteSpace(token)) return null;
        string[] parts = token.Trim().Split('.');
        // Format: magic, base64url payload and base64url signature, separated by dots.
        if (parts.Length != 3 || parts[0] != Magic) return null;

        byte[] payload, signature;
        // Decoding errors are handled like a bad signature.
        try { payload = Base64Url(parts[1]); signature = Base64Url(parts[2]); }
        catch (FormatException) { return null; }

        try
        {
            using ECDsa key = ECDsa.Create();
            // P1363 means a raw r||s signature, not DER.
            key.ImportSubjectPublicKeyInfo(Convert.FromBase64String(PublicKeySpki), out _);
            // The signature covers the encoded payload, so it is checked as received.
            if (!key.VerifyData(Encoding.ASCII.GetBytes(parts[1]), signature,
                    HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation))
                return null;
        }
        catch (CryptographicException) { return null; }

        UpdateManifest? manifest;
        try { manifest = JsonSerializer.Deserialize<UpdateManifest>(payload); }
        catch (JsonException) { return null; }
        // The typ field is checked only after verifying, so a signed payload meant for another
        // purpose is refused.
        if (manifest is null || manifest.Type != "update") return null;
        if (string.IsNullOrWhiteSpace(manifest.Version)) return null;
        return manifest;
    }

    /// <summary>
    /// The package for this build: portable carries the .NET runtime beside it;
    /// compact relies on the installed runtime and is much smaller.
    /// </summary>
    public UpdatePackage? PackageFor(string flavour)
    {
        // The setup key is never returned as a flavour, and a flavour package must not be an .exe,
        // so an installer is never offered as a portable or compact package.
        var package = flavour == SetupKey ? null : Usable(flavour);
        return package is not null && !package.Url.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) ? package : null;
    }

    /// <summary>The signed installer package, when one is published and usable.</summary>
    public UpdatePackage? Setup
    {
        get
        {
            var package = Usable(SetupKey);
            return package is not null && package.Url.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) ? package : null;
        }
    }

    /// <summary>
    /// Usable means an https URL and a 64-character SHA-256, the hex length; the hash contents are
    /// not checked here.
    /// </summary>
    private UpdatePackage? Usable(string key) =>
        Packages.TryGetValue(key, out UpdatePackage? package)
            && package.Url.StartsWith("https://", StringComparison.OrdinalIgnoreCase)
            && package.Sha256.Length == 64
            ? package : null;

    internal static byte[] Base64Url(string value)
    {
        string base64 = value.Replace('-', '+').Replace('_', '/');
        // Pads to a multiple of 4. Example: length 10 gets 2 '=' characters, while length 12 gets
        // none.
        base64 = base64.PadRight(base64.Length + (4 - base64.Length % 4) % 4, '=');
        return Convert.FromBase64String(base64);
    }

    public const string SetupKey = "setup";
}
