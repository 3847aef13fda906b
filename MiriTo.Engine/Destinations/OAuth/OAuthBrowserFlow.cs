/*
 * Signs in to a cloud drive through the browser and turns the reply into a stored credential.
 * AuthoriseAsync picks a free loopback port, builds the provider's authorise URL with a random
 * state and a PKCE challenge, opens the browser, and waits on an HttpListener for the one redirect
 * that brings the code back. It answers the browser with a short page, checks the reply's error
 * and state, and then trades the code through RequestTokenAsync. RequestTokenAsync posts a form to
 * the token endpoint over the shared client from CloudRestDestination and turns the JSON answer
 * into a TokenReply.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Web;

namespace MiriTo.Engine.Destinations.OAuth;

/// <summary>
/// Signs in to a cloud drive the way a desktop app does: the browser shows the provider's consent
/// page, the provider sends the code back to a listener on 127.0.0.1, and the code is exchanged for
/// a refresh token (with PKCE, so an intercepted code is of no use on its own).
/// </summary>
public static class OAuthBrowserFlow
{
    /// <summary>
    /// This covers the operator finding, reading and accepting the consent page; the timeout
    /// message prints it as whole minutes.
    /// </summary>
    private static readonly TimeSpan WaitForBrowser = TimeSpan.FromMinutes(5);

    public static async Task<CloudCredential> AuthoriseAsync(CloudProviderInfo info, string clientId, string clientSecret, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(clientId))
            throw new InvalidOperationException($"Enter the client ID of your {info.DisplayName} app registration first.");

        // The same redirect string, trailing slash included, is the listener prefix, the authorise
        // redirect_uri and the token request's redirect_uri, so all three must stay identical.
        var port = FreePort();
        var redirect = $"http://127.0.0.1:{port}/";
        // 16 random bytes give a 22-character state. The reply must echo it back before its code
        // is used.
        var state = Base64Url(RandomNumberGenerator.GetBytes(16));
        // The verifier stays in memory and is sent only with the code exchange. The challenge is
        // the base64url SHA-256 of its ASCII bytes, 43 characters for the 32-byte hash.
        var verifier = Base64Url(RandomNumberGenerator.GetBytes(32));
        var challenge = Base64Url(SHA256.HashData(Encoding.ASCII.GetBytes(verifier)));

        // State and challenge are base64url and need no escaping. AuthorizeExtra is appended as
        // is, so it must already be encoded query text. Scope is added only when the provider has
        // one.
        var url = $"{info.AuthorizeUrl}?response_type=code&client_id={Uri.EscapeDataString(clientId)}" +
                  $"&redirect_uri={Uri.EscapeDataString(redirect)}&state={state}" +
                  $"&code_challenge={challenge}&code_challenge_method=S256" +
                  (info.Scope.Length > 0 ? "&scope=" + Uri.EscapeDataString(info.Scope) : "") +
                  (info.AuthorizeExtra.Length > 0 ? "&" + info.AuthorizeExtra : "");

        using var listener = new HttpListener();
        listener.Prefixes.Add(redirect);
        // The listener starts before the browser opens, so a fast redirect cannot arrive before
        // anything is listening.
        listener.Start();
        Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });

        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
        timeout.CancelAfter(WaitForBrowser);
        // Stopping the listener is what ends a wait that was cancelled or timed out.
        using var stop = timeout.Token.Register(listener.Stop);
        HttpListenerContext context;
        try
        {
            context = await listener.GetContextAsync().ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is HttpListenerException or ObjectDisposedException)
        {
            // A cancelled caller token surfaces as OperationCanceledException; otherwise the
            // linked source's five-minute timer stopped the listener.
            ct.ThrowIfCancellationRequested();
            throw new TimeoutException($"No answer came back from {info.DisplayName} within {WaitForBrowser.TotalMinutes:0} minutes.");
        }

        var query = HttpUtility.ParseQueryString(context.Request.Url?.Query ?? "");
        var code = query["code"];
        var refused = query["error_description"] ?? query["error"];
        // The page is written before any error is thrown, so the browser shows an outcome in every
        // case where a request arrived.
        var page = Encoding.UTF8.GetBytes(code is not null && query["state"] == state
            ? "<html><body><p>MiriTo is authorised. You can close this window.</p></body></html>"
            : "<html><body><p>MiriTo was not authorised. You can close this window.</p></body></html>");
        context.Response.ContentType = "text/html; charset=utf-8";
        await context.Response.OutputStream.WriteAsync(page, ct).ConfigureAwait(false);
        context.Response.Close();

        if (refused is not null)
            throw new InvalidOperationException($"{info.DisplayName} did not authorise MiriTo: {refused}");
        // A reply without our state did not come from the sign-in this flow started.
        if (code is null || query["state"] != state)
            throw new InvalidOperationException($"The reply from {info.DisplayName} was not the one expected; sign in again.");

        var reply = await RequestTokenAsync(info, clientId, clientSecret, new Dictionary<string, string>
        {
            ["grant_type"] = "authorization_code",
            ["code"] = code,
            ["redirect_uri"] = redirect,
            ["code_verifier"] = verifier,
        }, ct).ConfigureAwait(false);
        if (string.IsNullOrEmpty(reply.RefreshToken))
            throw new InvalidOperationException(
                $"{info.DisplayName} granted access but no refresh token, so MiriTo could not keep working after the first hour. " +
                "Check that the app registration allows offline access.");
        // An empty secret becomes null, so the JSON serialiser leaves it out of the stored
        // credential.
        return new CloudCredential
        {
            ClientId = clientId,
            ClientSecret = string.IsNullOrEmpty(clientSecret) ? null : clientSecret,
            RefreshToken = reply.RefreshToken,
        };
    }

    /// <summary>What a token endpoint answered.</summary>
    internal sealed record TokenReply(string AccessToken, string? RefreshToken, DateTime ExpiresUtc);

    /// <summary>
    /// One call to the provider's token endpoint. Every cloud drive shares it, for the first code
    /// exchange and for each refresh.
    /// </summary>
    internal static async Task<TokenReply> RequestTokenAsync(CloudProviderInfo info, string clientId, string? clientSecret,
        Dictionary<string, string> grant, CancellationToken ct)
    {
        // The caller's dictionary is changed in place. Client ID and, when present, secret travel
        // in the form body.
        grant["client_id"] = clientId;
        if (!string.IsNullOrEmpty(clientSecret)) grant["client_secret"] = clientSecret;
        using var request = new HttpRequestMessage(HttpMethod.Post, CloudRestDestination.ApiUrl(info.TokenUrl))
        {
            Content = new FormUrlEncodedContent(grant),
        };
        using var response = await CloudRestDestination.SharedHttp.SendAsync(request, ct).ConfigureAwait(false);
        var body = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
            throw new InvalidOperationException(
                $"{info.DisplayName} refused the sign-in ({(int)response.StatusCode}: {Shorten(body)}). Sign in again in the destination's settings.");

        using var json = JsonDocument.Parse(body);
        var root = json.RootElement;
        var access = root.TryGetProperty("access_token", out var a) ? a.GetString() : null;
        if (string.IsNullOrEmpty(access))
            throw new InvalidOperationException($"{info.DisplayName} answered the sign-in without an access token.");
        // A missing or non-integer expires_in counts as 3600 seconds. An answer of 3599 gives an
        // expiry 3599 seconds from now.
        var seconds = root.TryGetProperty("expires_in", out var e) && e.TryGetInt32(out var s) ? s : 3600;
        var refresh = root.TryGetProperty("refresh_token", out var r) ? r.GetString() : null;
        return new TokenReply(access, refresh, DateTime.UtcNow.AddSeconds(seconds));
    }

    /// <summary>
    /// Keeps the error body in messages to 300 characters plus an ellipsis.
    /// </summary>
    internal static string Shorten(string text) => text.Length > 300 ? text[..300] + "…" : text;

    private static int FreePort()
    {
        // Port 0 lets the system pick an unused loopback port. The probe is disposed on return, so
        // the port is free again when HttpListener registers it.
        using var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        return ((IPEndPoint)probe.LocalEndpoint).Port;
    }

    /// <summary>
    /// 32 bytes encode to 44 characters ending in one '='. Trimming it and swapping '+' and '/'
    /// leaves 43 URL-safe characters.
    /// </summary>
    private static string Base64Url(byte[] bytes) =>
        Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');
}
