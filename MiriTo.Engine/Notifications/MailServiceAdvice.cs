namespace MiriTo.Engine.Notifications;

/// <summary>
/// Turns the service's own message into something useful, and says plainly that the hosted service is a convenience rather than part of the product.
/// </summary>
/// <remarks>
/// MiriTo must keep working when the connector, the server behind it, or the network between them isn't there. A backup tool whose failure
/// reports depend on a mail relay is worse than useless at 2am, so the catalogue says what happened, how seriously it should be taken, and
/// the one remedy that doesn't involve us being reachable — sending through the machine's own mail server.
/// </remarks>
public static class MailServiceAdvice
{
    /// <summary>
    /// Where the remedy lives for the person reading it.
    /// </summary>
    private const string Where = "Settings → Email notifications → “Send through my own mail server instead”.";

    /// <summary>
    /// The short, always-the-least-helpful remedy, for callers that can't carry the longer explanation.
    /// </summary>
    public const string ShortRemedy = "MiriTo can send run reports through your own mail server instead — see Settings → Email notifications. The full reason is in the application log.";

    /// <summary>
    /// Just the cause, for the log.
    /// </summary>
    public static string CauseOf(string message)
    {
        // Trimming first means a message that opens with blank lines is not cut down to nothing at
        // its own start. A null message throws here rather than returning a cause.
        message = message.Trim();

        // The long payload comes after a blank line.
        var blank = message.IndexOf("\n\n", StringComparison.Ordinal);
        // With no blank line, the whole trimmed message is treated as the cause.
        var head = blank < 0 ? message : message[..blank];

        // The connector appends its HTTP status in brackets.
        var status = head.LastIndexOf(" [", StringComparison.Ordinal);
        // A bracket at index 0 would leave an empty cause, so only a bracket after some text is
        // stripped. For example, "Quota exceeded [429]\n\npayload" becomes "Quota exceeded". Only
        // the last " [" is cut, so earlier brackets in the text stay.
        return status <= 0 ? head : head[..status];
    }

    /// <summary>
    /// The connector carries the long payload after a blank line.
    /// </summary>
    public static bool HasRemedy(string message) => message.Contains("\n\n", StringComparison.Ordinal);

    /// <summary>
    /// The most specific advice available for a failed send.
    /// </summary>
    public static MailAdvice For(MiriToMailClient.Result result)
    {
        // A null result falls through to the generic rejection below, which reports "unknown
        // error".
        if (result is not null)
        {
            // Arm order matters because several arms can match one result. Status 0 is tested
            // before any Code. 401 or "app_disabled" comes before the rate-limit codes.
            // "install_rate_limited" comes before the bare 429, so a 429 carrying that code gets
            // the per-installation advice rather than the service-wide one. Anything 500 or over,
            // or "send_failed", is a service fault only if no earlier arm matched.
            return result.Status switch
            {
                // The connection failed outright rather than being refused.
                0 => new MailAdvice(
                    MailFailureKind.Unreachable,
                    "This server could not reach MiriTo's email service at all. The connection failed rather than being refused, which points at a firewall or proxy blocking " +
                    "outbound HTTPS from this machine — not at anything being wrong with the backup or its settings.",
                    "A database server is usually locked down deliberately, and that rule is unlikely to be relaxed for a backup tool — so every future report will fail here in " +
                    "exactly the same way, silently, until something changes.\n\n" +
                    "Your own mail server does not have that problem. It is normally on the same network, reachable without crossing the firewall at all, and already trusted " +
                    "to carry internal mail. Point MiriTo at it and reports resume without anyone having to open the perimeter for a new outbound destination.\n\n" + Where,
                    2),

                // Reached the service and it refused — nothing this server can do about it, and worth saying so rather than sounding like something to retry.
                _ when result.Status == 401 || result.Code == "app_disabled" => new MailAdvice(
                    MailFailureKind.NotEntitled,
                    "MiriTo's email service refused this installation's credentials, so it will not accept reports from this machine.",
                    "This is not something that can be corrected from this server, and it will not resolve on its own — every report will be refused the same way until the credential is replaced by a new build or by support.\n\n" +
                    "Sending through your own mail server removes the dependency entirely: reports are carried by your infrastructure, from your own address, and no longer " +
                    "rely on our service being willing or able to accept them.\n\n" + Where),

                // The per-installation hourly allowance. Almost always a job that's genuinely noisier than 50 messages an hour,
                // which is an ordinary feature of backup workloads rather than an error on this server.
                _ when result.Code == "install_rate_limited" => new MailAdvice(
                    MailFailureKind.Throttled,
                    $"This installation has used its hourly allowance on MiriTo's email service, which is 50 messages an hour, so this report was not delivered.",
                    "That ceiling is a property of the shared service, not of this server. If your jobs legitimately produce more mail than that — many databases, frequent log backups, or success " +
                    "reports as well as failures — you will keep losing reports at the same point every hour, and the ones you lose will be whichever happen to fall last.\n\n" +
                    "Your own mail server has no such limit. It delivers whatever volume it accepts, so reports stop being rationed and a busy night no longer costs you the alerts that matter.\n\n" +
                    "You can also reduce the volume instead: turn off success reports and keep failures.\n\n" + Where),

                // The whole service is busy and may clear on its own — though needing a retry is still needing the service.
                429 => new MailAdvice(
                    MailFailureKind.Throttled,
                    "MiriTo's email service is at capacity across all installations at the moment, so this report was not delivered. Nothing is wrong with this server or its configuration.",
                    "Because that allowance is shared, how reliably your alerts arrive depends in part on what every other installation is doing — which is a poor foundation for the one message that " +
                    "tells you a backup failed.\n\n" +
                    "Sending through your own mail server insulates you from that completely. It is not shared with anyone, so its availability depends only on your own infrastructure.\n\n" + Where),

                // A fault on the service's side — retrying is sensible.
                _ when result.Status >= 500 || result.Code is "send_failed" => new MailAdvice(
                    MailFailureKind.ServiceFault,
                    "MiriTo's email service failed while accepting this report. This is a fault on our side, not a problem with this server.",
                    "Occasional failures here are expected and usually clear by themselves. Repeated ones mean your backup alerts depend on a service you do not control and cannot " +
                    "fix.\n\n" +
                    "If reports matter enough to be relied on — and on a backup product they generally do — sending through your own mail server removes us from the path entirely.\n\n" + Where,
                    2),

                _ => new MailAdvice(MailFailureKind.Rejected, "MiriTo's email service rejected the report: " + result.Message, null, int.MaxValue),
            };
        }

        // Here result is always null, so the message always reads "unknown error". This uses the
        // same kind and final argument as the catch-all arm above.
        return new MailAdvice(
            MailFailureKind.Rejected,
            "MiriTo's email service rejected the report: " + (result?.Message ?? "unknown error"),
            null,
            int.MaxValue);
    }

    /// <summary>
    /// The build carries no token at all — the genuinely fatal form of the first failure.
    /// </summary>
    /// <remarks>
    /// Reachable whenever a release is built without its secrets, so it needs its own answer rather than the generic "rejected".
    /// </remarks>
    public static MailAdvice ForMissingToken() => new(
        MailFailureKind.NotEntitled,
        "This build of MiriTo has no credential for the hosted email service, so it cannot send run reports through it.",
        "Nothing on this machine can supply that credential — it is compiled into the application when the release is built.\n\n" +
        "Your own mail server works regardless of how this copy was built, and needs nothing from us.\n\n" + Where);
}
