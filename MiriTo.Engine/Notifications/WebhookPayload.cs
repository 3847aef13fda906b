/*
 * Turns one job and its run into a notification body for Slack, Teams or a generic JSON receiver.
 * Summary, Facts and Problems give the headline, the name/value pairs and the recent warning and
 * error lines, and all three formats are built from them so they carry the same content. Build
 * chooses the format, and each builder serialises anonymous objects with one shared set of
 * serializer options.
 */
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using MiriTo.Contracts;

namespace MiriTo.Engine.Notifications;

/// <summary>
/// Builds the three webhook body formats: Slack blocks, a Teams adaptive card and a custom
/// JSON document.
/// </summary>
public static class WebhookPayload
{
    private static readonly JsonSerializerOptions Options = new()
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    };

    public static string Summary(JobDto job, RunDto run)
    {
        // Any status not listed, such as an unfinished run, falls to "is still running".
        string outcome = run.Status switch
        {
            RunStatus.Succeeded => "succeeded",
            RunStatus.Warning => "finished with warnings",
            RunStatus.Failed => "FAILED",
            RunStatus.Cancelled => "was cancelled",
            _ => "is still running",
        };
        // A drill replaces the backup kind in the wording, so a failed differential gives
        // "Differential backup of "Nightly" FAILED on <machine>".
        string what = run.IsDrill ? "Restore drill" : $"{Kind(run.Kind)} backup";
        return $"{what} of \"{job.Name}\" {outcome} on {Environment.MachineName}";
    }

    /// <summary>
    /// Any kind other than Differential or TransactionLog is labelled Full.
    /// </summary>
    private static string Kind(BackupKind kind) => kind switch
    {
        BackupKind.Differential => "Differential",
        BackupKind.TransactionLog => "Transaction-log",
        _ => "Full",
    };

    /// <summary>
    /// The interesting facts of a run as ordered name/value pairs, shared by every body so a
    /// Slack card, a Teams card and the MIME table all tell the same story.
    /// </summary>
    public static IReadOnlyList<(string Name, string Value)> Facts(JobDto job, RunDto run)
    {
        // Machine, Job and Outcome always lead, in this order, and the optional facts follow in a
        // fixed order.
        List<(string, string)> facts = new()
        {
            ("Machine", Environment.MachineName),
            ("Job", job.Name),
            ("Outcome", run.Status.ToString()),
        };
        // detail refers to the same list as facts, so everything added through it ends up in the
        // returned list.
        List<(string, string)> detail = facts;
        if (run.PrimaryDatabase.Length > 0) detail.Add(("Database", run.PrimaryDatabase));

        // An unfinished run is measured up to now.
        TimeSpan took = (run.FinishedUtc ?? DateTime.UtcNow) - run.StartedUtc;
        // At one minute or more, whole minutes and seconds are shown, so 125 s gives "2m 5s".
        // Below a minute, one optional decimal is shown, so 42.35 s gives "42.4s".
        detail.Add(("Took", took.TotalMinutes >= 1 ? $"{(int)took.TotalMinutes}m {took.Seconds}s" : $"{took.TotalSeconds:0.#}s"));

        if (run.SizeBytes > 0) detail.Add(("Size", Bytes(run.SizeBytes)));
        if (run.DestinationSummary.Length > 0) detail.Add(("Destination", run.DestinationSummary));
        if (run.Verification != VerificationResult.NotRun) detail.Add(("Verification", run.Verification.ToString()));

        // The finish time is shown in this machine's local time, or the current time while the run
        // is still going.
        detail.Add(("Finished", (run.FinishedUtc ?? DateTime.UtcNow).ToLocalTime().ToString("yyyy-MM-dd HH:mm")));
        return facts;
    }

    /// <summary>
    /// The last few problem lines from the run, for bodies with room for them. Warnings are
    /// included as well as errors.
    /// </summary>
    public static IReadOnlyList<string> Problems(RunDto run, int limit = 5)
        => run.Log.Where(l => l.Level is LogLevel.Warning or LogLevel.Error)
                  .TakeLast(limit)
                  .Select(l => l.Text)
                  .ToList();

    /// <summary>
    /// Any format other than Slack or Teams, including unknown values, gets the custom JSON.
    /// </summary>
    public static string Build(WebhookFormat format, JobDto job, RunDto run) => format switch
    {
        WebhookFormat.Slack => Slack(job, run),
        WebhookFormat.Teams => Teams(job, run),
        _ => Json(job, run),
    };

    // -------------------------------------------------------------------- Slack

    private static string Slack(JobDto job, RunDto run)
    {
        string summary = Summary(job, run);

        // The first section is the headline with a status emoji. The second holds the facts as
        // fields. Facts yields at most nine pairs, so Take(10) passes them all.
        List<object> blocks = new()
        {
            new { type = "section", text = new { type = "mrkdwn", text = $"{Emoji(run.Status)}  *{Escape(summary)}*" } },
            new
            {
                type = "section",
                fields = Facts(job, run).Select(f => new { type = "mrkdwn", text = $"*{Escape(f.Name)}*\n{Escape(f.Value)}" })
                                        .Take(10).ToArray(),
            },
        };

        // The digest is kept short rather than truncated at an arbitrary position.
        IReadOnlyList<string> problems = Problems(run);
        // The section is added only when there is at least one warning or error line, and the
        // lines go inside a code fence.
        if (problems.Count > 0)
            blocks.Add(new
            {
                type = "section",
                text = new { type = "mrkdwn", text = "```\n" + Escape(string.Join("\n", problems)) + "\n```" },
            });

        // Top-level text carries the plain, unescaped summary next to the blocks.
        return JsonSerializer.Serialize(new { text = summary, blocks }, Options);
    }

    // -------------------------------------------------------------------- Teams

    private static string Teams(JobDto job, RunDto run)
    {
        // The colour of the heading text follows the run status through Colour.
        List<object> body = new()
        {
            new { type = "TextBlock", text = Summary(job, run), weight = "Bolder", size = "Medium", wrap = true, color = Colour(run.Status) },
            new { type = "FactSet", facts = Facts(job, run).Select(f => new { title = f.Name, value = f.Value }).ToArray() },
        };

        // The same digest the other formats carry, so a webhook configured for Teams behaves
        // like one configured for Slack or Custom JSON.
        IReadOnlyList<string> problems = Problems(run);
        // The problem lines are joined with blank lines so each one becomes its own paragraph.
        if (problems.Count > 0)
            body.Add(new
            {
                type = "TextBlock",
                text = string.Join("\n\n", problems),
                wrap = true,
                isSubtle = true,
                fontType = "Monospace",
            });

        // The card is sent as an attachment of a message, and the null contentUrl is dropped by
        // Options.
        return JsonSerializer.Serialize(new
        {
            type = "message",
            attachments = new[]
            {
                new
                {
                    contentType = "application/vnd.microsoft.card.adaptive",
                    contentUrl = (string?)null,
                    content = new { type = "AdaptiveCard", schema = "http://adaptivecards.io/schemas/adaptive-card.json", version = "1.4", body },
                },
            },
        }, Options);
    }

    // -------------------------------------------------------------------- Custom JSON

    private static string Json(JobDto job, RunDto run)
    {
        // This format carries up to 20 problem lines, where the cards carry 5. succeeded is true
        // only for Succeeded, so a run with warnings reports false.
        var body = new
        {
            product = "MiriTo Backup",
            machine = Environment.MachineName,
            summary = Summary(job, run),
            jobId = job.Id,
            jobName = job.Name,
            runId = run.Id,
            kind = run.Kind.ToString(),
            isDrill = run.IsDrill,
            status = run.Status.ToString(),
            succeeded = run.Status == RunStatus.Succeeded,
            database = run.PrimaryDatabase,
            startedUtc = run.StartedUtc,
            finishedUtc = run.FinishedUtc,
            durationSeconds = Math.Round(((run.FinishedUtc ?? DateTime.UtcNow) - run.StartedUtc).TotalSeconds, 1),
            sizeBytes = run.SizeBytes,
            destination = run.DestinationSummary,
            verification = run.Verification.ToString(),
            problems = Problems(run, 20),
        };
        // Status and kind are serialised as enum names rather than numbers.
        return JsonSerializer.Serialize(body, Options);
    }

    /// <summary>
    /// Failed and any other status that is not listed get the alarm emoji.
    /// </summary>
    private static string Emoji(RunStatus status) => status switch
    {
        RunStatus.Succeeded => ":white_check_mark:",
        RunStatus.Warning => ":warning:",
        RunStatus.Cancelled => ":black_square_for_stop:",
        _ => ":rotating_light:",
    };

    /// <summary>
    /// Failed and any other status that is not listed get the Attention colour.
    /// </summary>
    private static string Colour(RunStatus status) => status switch
    {
        RunStatus.Succeeded => "Good",
        RunStatus.Warning => "Warning",
        RunStatus.Cancelled => "Default",
        _ => "Attention",
    };

    /// <summary>
    /// &amp; is replaced first so that the &amp; in &amp;lt; and &amp;gt; is not escaped a second
    /// time.
    /// </summary>
    private static string Escape(string value) => value.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;");

    /// <summary>
    /// Values are shown in binary units with up to two decimals, so 1536 gives "1.5 KB" and
    /// 5368709120 gives "5 GB".
    /// </summary>
    private static string Bytes(long value)
    {
        // Gb and Mb are built from long operands so the products cannot overflow int.
        const long Gb = 1024L * 1024 * 1024, Mb = 1024L * 1024, Kb = 1024L;
        // The thresholds are tried from the largest unit down, and anything under 1024 is printed
        // as whole bytes.
        return value >= Gb ? $"{value / (double)Gb:0.##} GB"
             : value >= Mb ? $"{value / (double)Mb:0.##} MB"
             : value >= Kb ? $"{value / (double)Kb:0.##} KB"
             : $"{value} B";
    }
}
