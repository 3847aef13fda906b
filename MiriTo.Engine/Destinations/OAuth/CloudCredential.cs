using System.Text.Json;
using System.Text.Json.Serialization;

namespace MiriTo.Engine.Destinations.OAuth;

/// <summary>
/// What a cloud drive's sign-in leaves behind: the app registration it was made with and the
/// refresh token. Stored as JSON as the destination's secret; access tokens are never stored.
/// </summary>
public sealed class CloudCredential
{
    private static readonly JsonSerializerOptions Json = new() { DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull };

    public string ClientId { get; set; } = "";
    public string? ClientSecret { get; set; }
    public string RefreshToken { get; set; } = "";

    public string ToJson() => JsonSerializer.Serialize(this, Json);

    /// <summary>The credential stored as a destination's secret, or null when the secret is not one.</summary>
    public static CloudCredential? FromJson(string? json)
    {
        if (string.IsNullOrWhiteSpace(json) || !json.TrimStart().StartsWith('{')) return null;
        try
        {
            var credential = JsonSerializer.Deserialize<CloudCredential>(json, Json);
            return string.IsNullOrEmpty(credential?.RefreshToken) ? null : credential;
        }
        catch (JsonException)
        {
            return null;
        }
    }
}
