using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using MiriTo.Core.Updates;

namespace MiriTo.Engine.Notifications;

/// <summary>
/// Hands a run report to MiriTo's hosted email service: one HTTPS POST to the configured
/// endpoint, carrying the installation's token. Whatever the service answers, or the failure to
/// reach it, comes back as a <see cref="Result"/>; MailServiceAdvice turns a failed one into advice.
/// </summary>
public sealed class MiriToMailClient
{
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(60) };

    private static readonly JsonSerializerOptions Options = new()
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    /// <summary>
    /// The service's answer. Status is the HTTP status, or 0 when no connection was made; Code is
    /// the service's own error code ("app_disabled", "install_rate_limited", "send_failed").
    /// </summary>
    public sealed record Result(bool Ok, int Status, string? Code, string? RequestId, string Message);

    /// <summary>
    /// Sends one message. Never throws for a failure of the service or the network; cancellation
    /// passes through.
    /// </summary>
    /// <param name="headers">Extra message headers for the service to set, or null.</param>
    public async Task<Result> SendAsync(string endpoint, string token, string recipients, string subject,
                                        string html, string text, string? replyTo,
                                        IReadOnlyDictionary<string, string>? headers, CancellationToken ct)
    {
        // The token is a credential, so it only travels encrypted; plain HTTP is accepted for a
        // service on this machine alone.
        if (!Uri.TryCreate(endpoint.Trim(), UriKind.Absolute, out Uri? uri)
            || !(uri.Scheme == Uri.UriSchemeHttps || (uri.Scheme == Uri.UriSchemeHttp && uri.IsLoopback)))
        {
            throw new InvalidOperationException(
                "The mail service address must start with https://, so the token is never sent unencrypted.");
        }

        var body = new Message
        {
            To = recipients.Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries),
            Subject = subject.Replace("\r", " ").Replace("\n", " ").Trim(),
            Html = html,
            Text = text,
            ReplyTo = replyTo,
            Headers = headers,
        };

        using var request = new HttpRequestMessage(HttpMethod.Post, uri)
        {
            // Serialised up front, so the request carries a Content-Length rather than a chunked body.
            Content = new StringContent(JsonSerializer.Serialize(body, Options), System.Text.Encoding.UTF8, "application/json"),
        };
        request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token.Trim());
        request.Headers.UserAgent.ParseAdd(InstallContext.UserAgent);

        HttpResponseMessage response;
        try
        {
            response = await Http.SendAsync(request, ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is HttpRequestException || (ex is TaskCanceledException && !ct.IsCancellationRequested))
        {
            // No answer at all: a refused connection, a name that does not resolve, a timeout.
            return new Result(false, 0, null, null, ex.Message);
        }

        using (response)
        {
            Answer? answer = null;
            try
            {
                answer = await response.Content.ReadFromJsonAsync<Answer>(ct).ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is JsonException or NotSupportedException or HttpRequestException)
            {
                // An answer that is not the service's JSON, such as a proxy's error page, is judged by
                // its status alone.
            }

            var requestId = answer?.RequestId
                            ?? (response.Headers.TryGetValues("X-Request-Id", out var ids) ? ids.FirstOrDefault() : null);
            var ok = response.IsSuccessStatusCode && answer?.Ok != false;
            var message = answer?.Message is { Length: > 0 } said
                ? said
                : ok ? "Accepted." : $"HTTP {(int)response.StatusCode} {response.ReasonPhrase}";
            return new Result(ok, (int)response.StatusCode, answer?.Code, requestId, message);
        }
    }

    private sealed class Message
    {
        [JsonPropertyName("to")] public string[] To { get; set; } = [];
        [JsonPropertyName("subject")] public string Subject { get; set; } = "";
        [JsonPropertyName("html")] public string Html { get; set; } = "";
        [JsonPropertyName("text")] public string Text { get; set; } = "";
        [JsonPropertyName("reply_to")] public string? ReplyTo { get; set; }
        [JsonPropertyName("headers")] public IReadOnlyDictionary<string, string>? Headers { get; set; }
    }

    private sealed class Answer
    {
        [JsonPropertyName("ok")] public bool? Ok { get; set; }
        [JsonPropertyName("code")] public string? Code { get; set; }
        [JsonPropertyName("request_id")] public string? RequestId { get; set; }
        [JsonPropertyName("message")] public string? Message { get; set; }
    }
}
