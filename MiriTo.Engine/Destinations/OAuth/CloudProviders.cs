using MiriTo.Contracts;

namespace MiriTo.Engine.Destinations.OAuth;

/// <summary>
/// What the sign-in of one cloud drive needs: where the operator registers an app, and the
/// provider's authorise and token endpoints with the scope asked for.
/// </summary>
/// <param name="AuthorizeExtra">Query parameters some providers need before they hand out a refresh token.</param>
public sealed record CloudProviderInfo(
    DestinationKind Kind,
    string DisplayName,
    string RegistrationUrl,
    string AuthorizeUrl,
    string TokenUrl,
    string Scope,
    string AuthorizeExtra = "");

/// <summary>The cloud drives that sign in through OAuth, and how each one does it.</summary>
public static class CloudProviders
{
    private static readonly Dictionary<DestinationKind, CloudProviderInfo> All = new[]
    {
        new CloudProviderInfo(DestinationKind.GoogleDrive, "Google Drive",
            "https://console.cloud.google.com/apis/credentials",
            "https://accounts.google.com/o/oauth2/v2/auth", "https://oauth2.googleapis.com/token",
            "https://www.googleapis.com/auth/drive.file", "access_type=offline&prompt=consent"),
        new CloudProviderInfo(DestinationKind.Dropbox, "Dropbox",
            "https://www.dropbox.com/developers/apps",
            "https://www.dropbox.com/oauth2/authorize", "https://api.dropboxapi.com/oauth2/token",
            "", "token_access_type=offline"),
        new CloudProviderInfo(DestinationKind.OneDrive, "OneDrive",
            "https://entra.microsoft.com/#view/Microsoft_AAD_RegisteredApps/ApplicationsListBlade",
            "https://login.microsoftonline.com/consumers/oauth2/v2.0/authorize",
            "https://login.microsoftonline.com/consumers/oauth2/v2.0/token",
            "Files.ReadWrite offline_access"),
        new CloudProviderInfo(DestinationKind.OneDriveBusiness, "OneDrive Business",
            "https://entra.microsoft.com/#view/Microsoft_AAD_RegisteredApps/ApplicationsListBlade",
            "https://login.microsoftonline.com/organizations/oauth2/v2.0/authorize",
            "https://login.microsoftonline.com/organizations/oauth2/v2.0/token",
            "Files.ReadWrite offline_access"),
        new CloudProviderInfo(DestinationKind.Box, "Box",
            "https://app.box.com/developers/console",
            "https://account.box.com/api/oauth2/authorize", "https://api.box.com/oauth2/token", ""),
        new CloudProviderInfo(DestinationKind.YandexDisk, "Yandex.Disk",
            "https://oauth.yandex.com/client/new",
            "https://oauth.yandex.com/authorize", "https://oauth.yandex.com/token", ""),
    }.ToDictionary(p => p.Kind);

    /// <summary>Whether the kind signs in through a browser rather than with a typed secret.</summary>
    public static bool IsOAuth(DestinationKind kind) => All.ContainsKey(kind);

    public static CloudProviderInfo Get(DestinationKind kind) =>
        All.TryGetValue(kind, out var info)
            ? info
            : throw new ArgumentOutOfRangeException(nameof(kind), kind, "That destination does not sign in through OAuth.");
}
