using System.Globalization;
using System.Net;
using System.Text;
using MiriTo.Contracts;
using MiriTo.Core.Util;

namespace MiriTo.Engine.Notifications;

/// <summary>
/// Renders the emails MiriTo Backup sends, as self-contained HTML.
///
/// Everything is inline-styled and table-based, because that is the only way to
/// get consistent rendering across Outlook (which uses the Word engine), Gmail,
/// Apple Mail and the rest. No external fonts, stylesheets or scripts: the logo
/// is hosted on the public site, and if a mail client blocks it the message
/// still reads correctly.
/// </summary>
public static class EmailTemplate
{
    // ---- palette ----
    private const string Ink = "#17173a";
    private const string Muted = "#585874";
    private const string Faint = "#9090a8";
    private const string Line = "#dedeea";
    private const string Indigo = "#2a2986";
    private const string Surface = "#ffffff";
    private const string Canvas = "#f1f1f7";
    private const string Header0 = "#fafafc";

    private const string GoodInk = "#0f7a4d", GoodSoft = "#e7f5ee";
    private const string WarnInk = "#8a5a00", WarnSoft = "#fdf4e0";
    private const string BadInk = "#c9121a", BadSoft = "#fdecec";

    private const string LogoUrl = "https://mirito.example/backup/logo.png";
    private const string SiteUrl = "https://mirito.example/backup/";

    public const string NotMonitoredNote =
        "This mailbox is not monitored and replies are not read. " +
        "For help, please write to support@mirito.example.";

    private const string Font = "'Public Sans','Segoe UI',-apple-system,BlinkMacSystemFont,Arial,Helvetica,sans-serif";
    private const string Mono = "Consolas,'Courier New',monospace";

    // ===============================================================
    //  Subject lines
    // ===============================================================

    /// <summary>
    /// A backup that reached the end of the run with some databases not written.
    /// This is the email nobody is hoping for: it is neither a success nor an
    /// ordinary failure, and if the subject line read "succeeded" the only
    /// person who would notice is whoever asks for the file in an emergency.
    ///
    /// Returns empty when every database was written, so the caller falls
    /// through to the ordinary subject.
    /// </summary>
    private static string PartialSubject(JobDto job, RunDto run)
    {
        var failed = run.Databases.Where(d => d.Status == RunStatus.Failed).Select(d => d.Name).ToList();
        // Returns empty both when nothing failed and when everything failed, because an all-failed
        // run is an ordinary failure and takes the BACKUP FAILED subject below. For example, 2 of
        // 5 failed gives "(3 of 5 succeeded)".
        if (failed.Count == 0 || failed.Count == run.Databases.Count)
        {
            return "";
        }
        // Only the first three names go into the subject, to keep it short. Five failures read "A,
        // B, C and 2 more".
        var names = failed.Count <= 3
            ? string.Join(", ", failed)
            : $"{string.Join(", ", failed.Take(3))} and {failed.Count - 3} more";

        return $"[MiriTo] {job.Name} — {names} NOT backed up on {Environment.MachineName} " +
               $"({run.Databases.Count - failed.Count} of {run.Databases.Count} succeeded)";
    }

    /// <summary>
    /// Subjects for a restore drill. The rule is the same as for an ordinary run:
    /// the subject must not say something the message then contradicts. A drill
    /// that fails says SUCCEEDED in its subject and FAILED in its body otherwise,
    /// and the person who learns about it from their mail client has had no warning.
    /// </summary>
    private static string DrillSubject(JobDto job, RunDto run)
    {
        var db = string.IsNullOrWhiteSpace(run.PrimaryDatabase) ? "" : " (" + run.PrimaryDatabase + ")";
        return run.Status switch
        {
            RunStatus.Succeeded => $"[MiriTo] {job.Name}{db} — restore drill passed on {Environment.MachineName}",
            RunStatus.Cancelled => $"[MiriTo] {job.Name}{db} — restore drill cancelled on {Environment.MachineName}",
            _ => $"[MiriTo] {job.Name}{db} — RESTORE DRILL FAILED on {Environment.MachineName}"
        };
    }

    public static string Subject(JobDto job, RunDto run)
    {
        // Drills are checked first, so a drill never gets the partial or data-change subject even
        // when some of its databases failed.
        if (run.IsDrill)
        {
            return DrillSubject(job, run);
        }
        // The partial subject outranks both the findings subject and the status subject, because a
        // database with no new restore point matters more than either.
        var partial = PartialSubject(job, run);
        if (partial.Length > 0)
        {
            return partial;
        }
        // A data change outranks the run's own result: the backup can have
        // succeeded, be perfectly valid, and still be the email that matters most.
        if (run.Findings.Any(f => f.Level == FindingLevel.Critical))
        {
            return $"[MiriTo] {job.Name} — the data changed dramatically on {Environment.MachineName}";
        }
        // Failed and any status not listed here fall to the default arm, so an unexpected status
        // still reads as a failure rather than a success.
        return run.Status switch
        {
            RunStatus.Succeeded => $"[MiriTo] {job.Name} — backup succeeded on {Environment.MachineName}",
            RunStatus.Warning => $"[MiriTo] {job.Name} — backup completed with warnings on {Environment.MachineName}",
            RunStatus.Cancelled => $"[MiriTo] {job.Name} — backup cancelled on {Environment.MachineName}",
            _ => $"[MiriTo] {job.Name} — BACKUP FAILED on {Environment.MachineName}"
        };
    }

    // ===============================================================
    //  The run email
    // ===============================================================

    public static string RunReport(JobDto job, RunDto run, string? footerNote = null)
    {
        // Only surface a partial result when it is one, that is to say when at
        // least one database was written. A run where all of them failed is an
        // ordinary failure: there is nothing here to call "partial".
        var succeeded = run.Databases.Count(d => d.Status != RunStatus.Failed);
        // Anything that is not Failed counts as succeeded here, including Cancelled or warning
        // states on a single database.
        var failed = run.Databases.Count - succeeded;

        // The partial headline is chosen only in the default arm of the non-drill switch. A run
        // whose overall status is Succeeded or Warning keeps its own headline even
        // if a database inside it failed. For example, a Failed run with 1 of 4 failed reads "1 of
        // 4 databases were not backed up" and "The other 3 were backed up".
        var (accent, soft, headline, lede) = run.IsDrill
            ? run.Status switch
            {
                RunStatus.Succeeded => (GoodInk, GoodSoft, "Restore drill passed",
                    "The newest backup was restored into a scratch database, came online and was removed again. This is the proof the backups can actually be restored."),
                RunStatus.Cancelled => (WarnInk, WarnSoft, "Restore drill cancelled",
                    "The drill was stopped before it finished, so this run proves nothing either way."),
                _ => (BadInk, BadSoft, "Restore drill failed",
                    "The backups were taken, but restoring the newest one did not work. Until a drill passes, assume a restore from these backups may fail too. The reason is below.")
            }
            : run.Status switch
            {
                RunStatus.Succeeded => (GoodInk, GoodSoft, "Backup succeeded",
                    "The backup completed and every destination was written."),
                RunStatus.Warning => (WarnInk, WarnSoft, "Completed with warnings",
                    "The backup finished, but something needs your attention below."),
                RunStatus.Cancelled => (WarnInk, WarnSoft, "Backup cancelled",
                    "The run was stopped before it finished, so no new archive was produced."),
                _ => failed > 0 && succeeded > 0
                    ? (BadInk, BadSoft, $"{failed} of {run.Databases.Count} databases were not backed up",
                       $"The other {succeeded} were backed up, verified and stored. The ones listed below were " +
                       "not, and have no new restore point from this run.")
                    : (BadInk, BadSoft, "Backup failed",
                       "This backup did not complete. No new restore point was produced by this run.")
            };

        var rows = new List<(string Label, string Value)>
        {
            ("Job", job.Name),
            ("Host", Environment.MachineName),
            ("Server", job.Connection.Server),
            ("Type", run.Kind.ToString()),
            ("Started", run.StartedUtc.ToLocalTime()
                .ToString("dddd d MMMM yyyy, HH:mm", CultureInfo.CurrentCulture)),
            ("Duration", ByteSize.FormatDuration(run.Duration)),
            ("Size", ByteSize.Format(run.SizeBytes)),
            ("Destinations", run.DestinationSummary),
            ("Verification", run.Verification.ToString())
        };

        // The error callout appears only for failed or cancelled runs. LastOrDefault picks the
        // most recent Error-or-worse line, and the result is null when there is none, which
        // suppresses the callout.
        string? lastError = run.Status is RunStatus.Failed or RunStatus.Cancelled
            ? run.Log.LastOrDefault(l => l.Level >= LogLevel.Error)?.Text
            : null;

        // This filter depends on LogLevel being ordered so that Info and everything above it pass.
        // Only the newest 30 of those lines are kept, in their original order, to keep the message
        // short.
        var log = run.Log.Where(l => l.Level >= LogLevel.Info).TakeLast(30).ToList();

        var sb = new StringBuilder();
        // The sections are appended in reading order: result, which databases, why it failed, data
        // changes, details, log. Moving a section changes what the reader sees first.
        sb.Append(Hero(accent, soft, headline, lede));
        sb.Append(DatabaseTable(run.Databases));
        if (!string.IsNullOrWhiteSpace(lastError))
        {
            sb.Append(Callout(BadInk, BadSoft, "What went wrong", lastError!));
        }
        sb.Append(Findings(run.Findings));
        sb.Append(DetailTable(rows));
        if (log.Count > 0)
        {
            sb.Append(LogBlock(log));
        }
        // The button label depends only on a Failed status. A cancelled run links to the general
        // documentation.
        sb.Append(Button(SiteUrl + "docs/",
            run.Status == RunStatus.Failed ? "Read the troubleshooting guide" : "Open the documentation"));

        return Shell(sb.ToString(), headline, footerNote);
    }

    /// <summary>
    /// Findings about a change in the data itself, shown so that they are not
    /// invisible in the one notification this person receives.
    /// </summary>
    private static string Findings(IReadOnlyList<RunFindingDto> findings)
    {
        // A null or empty list produces no panel at all, and no empty border box.
        if (findings is null || findings.Count == 0)
        {
            return "";
        }
        // One red finding turns the whole panel red. They are about the same
        // event, and a yellow border under a yellow icon would make the worst
        // finding look less serious than the others.
        var attention = findings.Any(f => f.Level == FindingLevel.Critical);
        var accent = attention ? BadInk : WarnInk;
        var soft = attention ? BadSoft : WarnSoft;

        var sb = new StringBuilder();
        sb.Append($"""
<table role="presentation" width="100%" cellpadding="0" cellspacing="0" border="0" style="margin:0 0 22px 0;">
  <tr><td style="background:{soft};border-left:4px solid {accent};border-radius:0 9px 9px 0;padding:16px 18px;font-family:{Font};">
    <div style="font-size:13px;font-weight:700;color:{accent};text-transform:uppercase;letter-spacing:.06em;">
      {(attention ? "The data changed dramatically" : "The data changed noticeably")}
    </div>
    <div style="font-size:14px;color:{Muted};line-height:1.6;padding:6px 0 10px 0;">
      This backup completed and is a faithful copy of the database. That is the point:
      what follows is a change in the data itself, not a problem with the backup.
    </div>
""");
        foreach (var finding in findings)
        {
            sb.Append($"""
<div style="padding:10px 0 0 0;border-top:1px solid rgba(0,0,0,.08);margin-top:10px;">
  <div style="font-size:14px;font-weight:700;color:{Ink};line-height:1.5;">
    {E(finding.DatabaseName)} — {E(finding.Headline)}
  </div>
  <div style="font-size:13px;color:{Muted};line-height:1.6;padding-top:4px;">{E(finding.Detail)}</div>
</div>
""");
        }
        // The retention note is shown only when at least one finding is Attention. Lesser findings
        // do not claim that an earlier backup was kept.
        if (attention)
        {
            sb.Append($"""
<div style="font-size:13px;color:{Ink};line-height:1.6;padding-top:12px;font-weight:600;">
  The backup taken before this one has been held back from retention. It will not be
  deleted on the usual schedule, so the copy from before the change is still there.
</div>
""");
        }
        sb.Append("</td></tr></table>");
        return sb.ToString();
    }

    /// <summary>
    /// One row per database in the run.
    ///
    /// Its whole purpose is the backup that has one failing. Without it the run
    /// arrives saying something failed (which is the right colour) with no way
    /// to tell which database it was or what the others did, and when it is the
    /// database nobody needed that day the red header is the whole message.
    ///
    /// Not shown for a single-database run, where it would say the same thing
    /// the rest of the email already does.
    /// </summary>
    private static string DatabaseTable(IReadOnlyList<RunDatabaseDto> databases)
    {
        // Null, empty and single-database runs all return empty, and the rest of the email then
        // stands alone.
        if (databases is null || databases.Count < 2)
        {
            return "";
        }
        var sb = new StringBuilder();
        sb.Append($"""
<div style="font-family:{Font};font-size:13px;font-weight:700;color:{Ink};margin:0 0 8px 0;">
  Databases in this run
</div>
<table role="presentation" width="100%" cellpadding="0" cellspacing="0" border="0"
       style="border:1px solid {Line};border-radius:9px;margin:0 0 22px 0;">
""");
        var first = true;
        foreach (var db in databases)
        {
            var failed = db.Status == RunStatus.Failed;
            // A database can succeed and still be incomplete: it was archived,
            // but not to every destination (a cloud bucket was unreachable).
            // That is worth saying, because the message someone reads at 9am is
            // the one that says everything is fine even though one copy exists.
            var incomplete = !failed && db.DestinationCount > 1 && db.StoredOn < db.DestinationCount;
            var accent = failed ? BadInk : incomplete ? WarnInk : GoodInk;
            var outcome = failed ? "Not backed up" : incomplete
                ? $"Stored on {db.StoredOn} of {db.DestinationCount}"
                : "Backed up";
            // A failed row shows its message. Any other row shows its size plus a destination
            // count, singular for exactly one destination and omitted entirely when there are
            // none. For example: "2.10 GB · stored on 2 of 2 destinations".
            var detail = failed
                ? db.Message!
                : ByteSize.Format(db.SizeBytes) +
                  (db.DestinationCount > 0 ? $" · stored on {db.StoredOn} of {db.DestinationCount} destination{(db.DestinationCount == 1 ? "" : "s")}" : "");
            // The first row gets no top border because the table's own outer border already draws
            // that edge. Every later row draws a separator.
            var borderTop = first ? "none" : "1px solid #ebebf3";
            first = false;

            sb.Append($"""
<tr>
  <td style="border-top:{borderTop};padding:10px 16px;font-family:{Font};font-size:13px;color:{Ink};font-weight:600;vertical-align:top;word-break:break-word;">
    {E(db.Name)}
    <div style="font-size:12px;font-weight:400;color:{Faint};line-height:1.5;padding-top:3px;">{E(detail)}</div>
  </td>
  <td style="border-top:{borderTop};padding:10px 16px;font-family:{Font};font-size:13px;color:{accent};font-weight:700;text-align:right;white-space:nowrap;vertical-align:top;">
    {E(outcome)}
  </td>
</tr>
""");
        }
        sb.Append("</table>");
        return sb.ToString();
    }

    // ===============================================================
    //  The test message (sent from the mail settings screen)
    // ===============================================================

    public static string Test(bool asFailure, string? footerNote = null)
    {
        // The failure preview's numbers must agree with the sample databases below: 3 databases,
        // Reporting failed, 2 stored. If you change one, change the other as well.
        var (accent, soft, headline, lede) = asFailure
            ? (BadInk, BadSoft, "1 of 3 databases was not backed up",
               "The other 2 were backed up, verified and stored. This is a preview of the message you receive when part of a run does not complete.")
            : (GoodInk, GoodSoft, "Backup succeeded",
               "This is a preview of the message you receive after a successful backup.");

        var rows = new List<(string Label, string Value)>
        {
            ("Job", "Nightly full — Production SQL"),
            ("Host", Environment.MachineName),
            ("Server", "SQLPROD01\\INSTANCE01"),
            ("Type", "Full"),
            ("Started", DateTime.Now.ToString("dddd d MMMM yyyy, HH:mm", CultureInfo.CurrentCulture)),
            ("Duration", asFailure ? "4 m 08 s" : "6 m 41 s"),
            ("Size", asFailure ? "3.94 GB" : "4.72 GB"),
            ("Destinations", "Local folder, Amazon S3 (Object Lock)"),
            ("Verification", asFailure ? "Passed" : "Restore drill passed")
        };

        // Each sample entry sets StoredOn equal to DestinationCount, so the preview never shows
        // the "incomplete" state. Reporting is the only one that switches with asFailure.
        var databases = new List<RunDatabaseDto>
        {
            new() { Name = "Sales", Status = RunStatus.Succeeded, SizeBytes = 2_254_857_830, StoredOn = 2, DestinationCount = 2 },
            new() { Name = "Inventory", Status = RunStatus.Succeeded, SizeBytes = 1_975_684_301, StoredOn = 2, DestinationCount = 2 },
            asFailure
                ? new() { Name = "Reporting", Status = RunStatus.Failed, DestinationCount = 2, Message = "The database is in RECOVERY and cannot be read." }
                : new() { Name = "Reporting", Status = RunStatus.Succeeded, SizeBytes = 837_518_131, StoredOn = 2, DestinationCount = 2 },
        };
        var sb = new StringBuilder();
        sb.Append(Hero(accent, soft, headline, lede));
        sb.Append(DatabaseTable(databases));
        if (asFailure)
        {
            sb.Append(Callout(BadInk, BadSoft, "What went wrong",
                "Reporting: the database is in RECOVERY and cannot be read. It has no new restore point from this run — the newest copy of it is the one from the previous run."));
        }
        sb.Append(DetailTable(rows));
        sb.Append(LogBlock(SampleLog(asFailure)));
        // This callout is always appended, in both variants, so a preview can never be mistaken
        // for a real run report.
        sb.Append(Callout(Indigo, "#ededf8", "This is a test message",
            "It was sent from the Email notifications screen to confirm that run reports reach you. No backup ran, and the details above are illustrative."));
        sb.Append(Button(SiteUrl + "docs/", "Open the documentation"));

        return Shell(sb.ToString(), headline, footerNote);
    }

    // ===============================================================
    //  Building blocks
    // ===============================================================

    private static string Shell(string content, string preheader, string? footerNote)
    {
        // This is a $$ raw string, so interpolation needs double braces and single braces stay
        // literal text. Keep it that way if CSS with braces is ever added.
        return $$"""
<!doctype html>
<html lang="en"><head>
<meta charset="utf-8">
<meta name="viewport" content="width=device-width,initial-scale=1">
<meta name="color-scheme" content="light only">
<title>{{E(preheader)}}</title>
</head>
<body style="margin:0;padding:0;background:{{Canvas}};">
<table role="presentation" width="100%" cellpadding="0" cellspacing="0" border="0" style="background:{{Canvas}};">
<tr><td align="center" style="padding:28px 12px;">
<table role="presentation" width="600" cellpadding="0" cellspacing="0" border="0"
       style="width:600px;max-width:100%;background:{{Surface}};border:1px solid {{Line}};border-radius:14px;">
  {{Header()}}
  <tr><td style="padding:28px 32px 8px 32px;font-family:{{Font}};">{{content}}</td></tr>
  {{Footer(footerNote)}}
</table>
</td></tr></table>
</body></html>
""";
    }

    private static string Header()
    {
        return $"""
<tr><td style="background:{Header0};padding:20px 32px;border-bottom:1px solid {Line};border-radius:13px 13px 0 0;">
  <table role="presentation" cellpadding="0" cellspacing="0" border="0"><tr>
    <td style="padding-right:12px;vertical-align:middle;">
      <img src="{LogoUrl}" width="34" height="34" alt="MiriTo Backup"
           style="display:block;width:34px;height:34px;border:0;">
    </td>
    <td style="vertical-align:middle;font-family:{Font};color:{Indigo};font-size:17px;font-weight:700;letter-spacing:-.2px;">
      MiriTo&nbsp;Backup
    </td>
  </tr></table>
</td></tr>
""";
    }

    private static string Footer(string? note)
    {
        return $"""
<tr><td style="background:{Header0};border-top:1px solid {Line};border-radius:0 0 13px 13px;padding:20px 32px;font-family:{Font};font-size:12px;color:{Faint};line-height:1.6;">
  Sent by MiriTo Backup on <span style="color:{Muted};">{E(Environment.MachineName)}</span>.
  You are receiving this because this address is listed under Email notifications for this job.<br>
  <a href="{SiteUrl}" style="color:{Indigo};text-decoration:none;">mirito.example/backup</a>
  &nbsp;·&nbsp; Brightwater Systems Ltd{(string.IsNullOrEmpty(note) ? "" : "<br><br>" + E(note))}
</td></tr>
""";
    }

    private static string Hero(string accent, string soft, string headline, string lede)
    {
        return $"""
<table role="presentation" width="100%" cellpadding="0" cellspacing="0" border="0" style="margin:0 0 22px 0;">
  <tr><td style="background:{soft};border-left:4px solid {accent};border-radius:0 9px 9px 0;padding:16px 18px;">
    <div style="font-family:{Font};font-size:19px;font-weight:700;color:{accent};line-height:1.3;">{E(headline)}</div>
    <div style="font-family:{Font};font-size:14px;color:{Muted};line-height:1.6;padding-top:4px;">{E(lede)}</div>
  </td></tr>
</table>
""";
    }

    private static string Callout(string accent, string soft, string title, string text)
    {
        return $"""
<table role="presentation" width="100%" cellpadding="0" cellspacing="0" border="0" style="margin:0 0 22px 0;">
  <tr><td style="background:{soft};border-radius:9px;padding:14px 18px;font-family:{Font};">
    <div style="font-size:13px;font-weight:700;color:{accent};text-transform:uppercase;letter-spacing:.06em;">{E(title)}</div>
    <div style="font-size:14px;color:{Ink};line-height:1.6;padding-top:6px;word-break:break-word;">{E(text)}</div>
  </td></tr>
</table>
""";
    }

    private static string DetailTable(IEnumerable<(string Label, string Value)> rows)
    {
        var sb = new StringBuilder();
        sb.Append($"""
<table role="presentation" width="100%" cellpadding="0" cellspacing="0" border="0"
       style="border:1px solid {Line};border-radius:9px;margin:0 0 22px 0;">
""");
        var first = true;
        foreach (var (label, value) in rows)
        {
            var borderTop = first ? "none" : $"1px solid #ebebf3";
            first = false;
            sb.Append($"""
<tr>
  <td style="border-top:{borderTop};padding:10px 16px;font-family:{Font};font-size:13px;color:{Faint};width:34%;vertical-align:top;">{E(label)}</td>
  <td style="border-top:{borderTop};padding:10px 16px;font-family:{Font};font-size:13px;color:{Ink};font-weight:600;word-break:break-word;">{E(string.IsNullOrWhiteSpace(value) ? "—" : value)}</td>
</tr>
""");
        }
        sb.Append("</table>");
        return sb.ToString();
    }

    /// <summary>
    /// The run log, as a dark panel with a monospaced face.
    /// </summary>
    private static string LogBlock(IEnumerable<LogLineDto> lines)
    {
        var sb = new StringBuilder();
        sb.Append($"""
<div style="font-family:{Font};font-size:13px;font-weight:700;color:{Ink};margin:0 0 8px 0;">Run log</div>
<table role="presentation" width="100%" cellpadding="0" cellspacing="0" border="0" style="margin:0 0 22px 0;">
<tr><td style="background:#14142b;border-radius:9px;padding:14px 16px;">
<div style="font-family:{Mono};font-size:12px;line-height:1.7;color:#c9d2e0;white-space:pre-wrap;word-break:break-word;">
""");
        foreach (var line in lines)
        {
            var colour = line.Level switch
            {
                LogLevel.Warning => "#f2c24f",
                LogLevel.Error => "#ff8f8f",
                _ => "#c9d2e0"
            };
            // Timestamps are converted from UTC to local time, matching the local-time "Started"
            // row in the details table. Only the text is encoded; the colour comes from the fixed
            // switch above.
            sb.Append($"<span style=\"color:{colour};\">[{line.TimestampUtc.ToLocalTime():HH:mm:ss}] {E(line.Text)}</span><br>");
        }
        sb.Append("</div></td></tr></table>");
        return sb.ToString();
    }

    private static string Button(string href, string label)
    {
        return $"""
<table role="presentation" cellpadding="0" cellspacing="0" border="0" style="margin:4px 0 8px 0;">
  <tr><td style="background:{Indigo};border-radius:9px;">
    <a href="{href}" style="display:inline-block;padding:11px 22px;font-family:{Font};font-size:14px;font-weight:600;color:#ffffff;text-decoration:none;">{E(label)}</a>
  </td></tr>
</table>
""";
    }

    private static List<LogLineDto> SampleLog(bool asFailure)
    {
        // Anchored a few minutes in the past so the timestamps read as a run,
        // rather than as the instant the test button was pressed.
        var anchor = DateTime.UtcNow.AddMinutes(-7);

        LogLineDto L(int offset, LogLevel level, string text) => new()
        {
            TimestampUtc = anchor.AddSeconds(offset),
            Level = level,
            Text = text
        };

        return asFailure
            ?
            [
                L(0, LogLevel.Info, "Run started — Full backup of 3 databases."),
                L(3, LogLevel.Info, "BACKUP DATABASE [Sales] … 2.10 GB, checksum verified."),
                L(94, LogLevel.Info, "BACKUP DATABASE [Inventory] … 1.84 GB, checksum verified."),
                L(188, LogLevel.Error, "Reporting FAILED: the database is in RECOVERY and cannot be read."),
                L(189, LogLevel.Info, "Continuing with the remaining databases."),
                L(240, LogLevel.Info, "Uploaded to Local folder and Amazon S3 with Object Lock."),
                L(244, LogLevel.Error, "FAILED: 1 of 3 databases could not be backed up — Reporting."),
                L(245, LogLevel.Info, "2 of 3 were backed up and stored: Sales, Inventory — 3.94 GB."),
            ]
            :
            [
                L(0, LogLevel.Info, "Run started — Full backup of 3 databases."),
                L(3, LogLevel.Info, "BACKUP DATABASE [Sales] … 2.10 GB, checksum verified."),
                L(94, LogLevel.Info, "BACKUP DATABASE [Inventory] … 1.84 GB, checksum verified."),
                L(188, LogLevel.Info, "BACKUP DATABASE [Reporting] … 0.78 GB, checksum verified."),
                L(210, LogLevel.Info, "Compressed and encrypted to 4.72 GB (AES-256)."),
                L(300, LogLevel.Info, "Uploaded to Amazon S3 with Object Lock (retain until 8 Sep 2026)."),
                L(392, LogLevel.Info, "Restore drill passed — the archive restored and answered the validation query."),
                L(394, LogLevel.Info, "Retention applied: 30 backups kept, 1 expired archive removed."),
            ];
    }

    /// <summary>
    /// Every piece of dynamic text goes through this helper. Null becomes an empty string, so
    /// callers may pass nullable DTO fields directly.
    /// </summary>
    private static string E(string? value) => WebUtility.HtmlEncode(value ?? "");
}
