/*
 * Turns an evidence pack into one HTML document held in a string. Render opens a single
 * StringBuilder, writes the head with the inline stylesheet, then hands the builder to each
 * section writer in a fixed order; each one appends its own complete, closed markup. Every piece
 * of text from the pack goes through E for HTML encoding. Status values go through Label for the
 * visible word and Slug for a CSS class name, and those class names must match the .pill, .empty
 * and .gap rules in Style or the colouring is lost.
 */
using System.Net;
using System.Text;
using MiriTo.Contracts;
using MiriTo.Core.Util;

namespace MiriTo.Core.Compliance;

/// <summary>
/// Renders a <see cref="EvidencePack"/> as a single self-contained HTML file.
///
/// It is deliberately one file with inline styles and no scripts or external assets. It
/// needs to open cleanly ten years from now, on an assessor's machine, with no internet
/// connection — a report dependent on a third-party URL or a CDN for its CSS is a
/// report that can guarantee its own unreadability.
///
/// No framework, and none is wanted. This is not an interactive UI; it is a statement
/// that someone will print, sign, and file away.
/// </summary>
public static class EvidenceRenderer
{
    public static string Render(EvidencePack pack)
    {
        // The capacity is only an initial sizing hint; the builder grows on its own if the report
        // runs longer.
        var b = new StringBuilder(32000);
        b.Append("<!doctype html>\r\n<html lang=\"en\">\r\n<head>\r\n");
        b.Append("<meta charset=\"utf-8\">\r\n");
        // width=device-width: a report containing the wide database-recovery table
        // must not be viewed at the default 980px viewport scaled down on a phone/email preview.
        b.Append("<meta name=\"viewport\" content=\"width=device-width,initial-scale=1\">");
        // The machine name is encoded like all pack text. The title shows the end of the period as
        // yyyy-MM-dd.
        b.Append($"<title>Backup evidence — {E(pack.Machine)} — {pack.ToUtc:yyyy-MM-dd}</title>\n");
        // The whole stylesheet goes inline in the head, so every class used below must be defined
        // in Style.
        b.Append(Style());
        b.Append("</head>\n<body>\n");

        // The document follows the order of these calls. Each writer opens and closes its own
        // elements, so moving one does not break nesting. Activity can emit nothing at all.
        // Drills, Databases and Gaps always emit a heading, even when they have nothing to list.
        Header(b, pack);
        Summary(b, pack);
        Controls(b, pack);
        Drills(b, pack);
        Databases(b, pack);
        Activity(b, pack);
        Gaps(b, pack);
        Footer(b, pack);

        b.Append("</body>\n</html>\n");
        return b.ToString();
    }

    private static void Header(StringBuilder s, EvidencePack pack)
    {
        s.Append("<header>\n");
        s.Append("<p class=\"eyebrow\">MiriTo Backup — evidence of backup and recovery</p>\n");
        // Encoding here means a machine name containing < or & prints as text instead of being
        // read as markup.
        s.Append($"<h1>{E(pack.Machine)}</h1>\n");
        // No format provider is passed, so the month names follow the current culture of the
        // process that renders the report.
        s.Append($"<p class=\"period\">{pack.FromUtc:d MMMM yyyy} to {pack.ToUtc:d MMMM yyyy}</p>\n");

        s.Append("<dl class=\"meta\">\n");
        // Meta encodes both the term and the value, so callers pass plain text.
        Meta(s, "Report", pack.ReportId);
        Meta(s, "Generated", $"{pack.GeneratedUtc:yyyy-MM-dd HH:mm} UTC");
        Meta(s, "Produced by", $"MiriTo Backup {E(pack.ProductVersion)}");
        Meta(s, "Databases in scope", pack.Databases.Count.ToString());
        s.Append("</dl>\n</header>\n");
    }

    private static void Summary(StringBuilder s, EvidencePack pack)
    {
        s.Append("<section><div class=\"tiles\">\n");
        Tile(s, "Backup runs", pack.TotalRuns.ToString(),
             $"{pack.TotalSucceeded} succeeded, {pack.TotalFailed} failed");
        // With no drills the detail reads "none in this period" instead of "0 passed, 0 failed".
        Tile(s, "Restores tested", pack.Drills.Count.ToString(),
             pack.Drills.Count == 0 ? "none in this period"
                                    : $"{pack.DrillsPassed} passed, {pack.DrillsFailed} failed");
        Tile(s, "Data written", ByteSize.Format(pack.TotalBytes), "across all jobs");
        // The count comes from Gaps, but the wording depends on the separate Clean flag on the
        // pack.
        Tile(s, "Exceptions", pack.Gaps.Count.ToString(),
             pack.Clean ? "none outstanding" : "listed in full below");
        s.Append("</div></section>\n");
    }

    private static void Controls(StringBuilder s, EvidencePack pack)
    {
        s.Append("<section>\n<h2>Control requirements</h2>\n");
        s.Append(
            "<p class=\"note\">Statuses below are derived from the records in this report, not asserted.\r\n" +
            "Clause references are a mapping aid to help locate the relevant evidence; whether a\r\n" +
            "control is satisfied is a determination for your auditor, not for this document.</p>");
        // The .scroll wrapper has overflow-x:auto and the table has a 640px minimum width. On a
        // narrow screen the table scrolls inside its box rather than squashing columns.
        s.Append("<div class=\"scroll\"><table>\n<thead><tr>");
        s.Append("<th>Requirement</th><th>Status</th><th>Evidence</th><th>Referenced by</th>");
        s.Append("</tr></thead>\n<tbody>\n");

        foreach (var f in pack.Controls)
        {
            s.Append($"<tr>");
            s.Append($"<td class=\"req\">{E(f.Requirement)}</td>");
            // Slug gives the CSS class and Label gives the visible word from the same status. Fail
            // becomes class "notmet", with no space so it stays a single class name, and text "not
            // met".
            s.Append($"<td><span class=\"pill {Slug(f.Status)}\">{Label(f.Status)}</span></td>");
            s.Append($"<td>{E(f.Evidence)}</td>");
            // Framework names are joined with a middle dot before encoding. An empty list gives an
            // empty cell.
            s.Append($"<td class=\"frameworks\">{E(string.Join(" · ", f.Frameworks))}</td>");
            s.Append("</tr>\n");
        }

        s.Append("</tbody></table></div>\n</section>\n");
    }

    private static void Drills(StringBuilder s, EvidencePack pack)
    {
        s.Append("<section>\n<h2>Restore tests</h2>\n");

        // With no drills, a critical-styled paragraph replaces the table and the method returns
        // early, closing the section itself.
        if (pack.Drills.Count == 0)
        {
            s.Append(
                "<p class=\"empty critical\">No restore was tested during this period. Nothing in this\r\n" +
                "report demonstrates that a backup can actually be restored — which is the specific\r\n" +
                "evidence most frameworks ask for.</p>");
            s.Append("</section>\n");
            return;
        }

        s.Append(
            "<p class=\"note\">Each row is a backup that was restored into a scratch database and then\r\n" +
            "discarded. This is the section that distinguishes a backup that exists from one that\r\n" +
            "works.</p>");
        s.Append("<div class=\"scroll\"><table>\n<thead><tr>");
        s.Append("<th>Date (UTC)</th><th>Job</th><th>Database</th><th>Result</th><th>Duration</th>");
        s.Append("</tr></thead>\n<tbody>\n");

        foreach (var d in pack.Drills)
        {
            s.Append("<tr>");
            // The value is printed exactly as stored with no conversion, so the UTC column heading
            // depends on WhenUtc already being UTC.
            s.Append($"<td class=\"num\">{d.WhenUtc:yyyy-MM-dd HH:mm}</td>");
            s.Append($"<td>{E(d.JobName)}</td>");
            s.Append($"<td>{E(d.Database)}</td>");
            s.Append($"<td><span class=\"pill {Slug(d.Result)}\">{Label(d.Result)}</span></td>");
            // Drill durations use Duration, not Span, so they never roll over into days. For
            // example, 30 hours shows as "30h 00m".
            s.Append($"<td class=\"num\">{Duration(d.Duration)}</td>");
            s.Append("</tr>\n");
        }

        s.Append("</tbody></table></div>\n</section>\n");
    }

    /// <summary>Age and durations as a human reads them, not raw seconds.</summary>
    private static string Span(TimeSpan span)
    {
        // The thresholds pick the largest unit under which the span falls. For example, 0.4s gives
        // "1s" because of the floor of 1, and 45.7s truncates to "45s". 125s gives "2m 05s", 3h07m
        // gives "3h 07m", and 50h gives "2d 02h". A negative span also lands in the first branch
        // and prints "1s".
        if (span < TimeSpan.FromMinutes(1)) return $"{Math.Max(1, (int)span.TotalSeconds)}s";
        if (span < TimeSpan.FromHours(1)) return $"{(int)span.TotalMinutes}m {span.Seconds:00}s";
        if (span < TimeSpan.FromDays(1)) return $"{(int)span.TotalHours}h {span.Minutes:00}m";
        return $"{(int)span.TotalDays}d {span.Hours:00}h";
    }

    private static void Databases(StringBuilder s, EvidencePack pack)
    {
        s.Append("<section>\n<h2>Recoverability by database</h2>\n");
        // With no databases the section closes inside this one append and the method returns
        // before any table markup is written.
        if (pack.Databases.Count == 0)
        {
            s.Append("<p class=\"empty critical\">No databases are selected for backup.</p></section>\n");
            return;
        }

        // One row per database.
        s.Append("<div class=\"scroll\"><table>\n<thead><tr>");
        s.Append("<th>Database</th><th>Server</th><th>Newest archive</th><th>Size</th>");
        s.Append("<th>Data at risk</th><th>Restore proven</th><th>Measured time</th>");
        s.Append("<th>Copies</th><th>Off machine</th><th>Encrypted</th><th>Delete-protected</th>");
        s.Append("</tr></thead>\n<tbody>\n");

        foreach (var db in pack.Databases)
        {
            s.Append("<tr>");
            s.Append($"<td class=\"req\">{E(db.Database)}</td>");
            s.Append($"<td>{E(db.Server)} <span class=\"dim\">{E(db.Engine)}</span></td>");

            // The "is { } when" pattern binds the non-null timestamp. A null value shows a red
            // "never" pill instead of a date.
            s.Append(db.LastGoodBackupUtc is { } when
                ? $"<td class=\"num\">{when:yyyy-MM-dd HH:mm}</td>"
                : "<td><span class=\"pill notmet\">never</span></td>");

            // The size is read only when a last good backup exists; otherwise a dash is shown
            // whatever LastGoodSizeBytes holds.
            s.Append($"<td class=\"num\">{(db.LastGoodBackupUtc is null ? "—" : ByteSize.Format(db.LastGoodSizeBytes))}</td>");

            // "Data at risk" is the exposure since the last good archive.
            s.Append(db.Exposure is null
                ? "<td><span class=\"pill notmet\">no archive</span></td>"
                : $"<td class=\"num\">{E(Span(db.Exposure.Value))}</td>");

            // This is a nested conditional. A drill date with any result other than Passed,
            // including Skipped, shows a red "failed" pill with that date. A passed drill shows
            // the plain date. No drill date shows "never".
            s.Append(db.LastDrillUtc is { } drill
                ? db.LastDrillResult != VerificationResult.Passed
                    ? $"<td><span class=\"pill notmet\">failed {db.LastDrillUtc:yyyy-MM-dd}</span></td>"
                    : $"<td class=\"num\">{db.LastDrillUtc:yyyy-MM-dd}</td>"
                : "<td><span class=\"pill notmet\">never</span></td>");

            // Measured or not — kept distinct, since an inferred restore speed presented
            // in the same style as a measured one would overstate what anyone observed.
            s.Append(db.MeasuredRestore is { } measured
                ? $"<td class=\"num\">{E(Span(measured))}<span class=\"dim\"> on {ByteSize.Format(db.MeasuredRestoreBytes)}</span></td>"
                : "<td><span class=\"pill partial\">not measured</span></td>");

            // Copies is printed as a raw integer, so it needs no encoding.
            s.Append($"<td class=\"num\">{db.Copies}</td>");
            // The test is <= 0, so zero or any negative count shows an amber "none" pill;
            // otherwise the count is printed.
            s.Append(db.OffMachineCopies <= 0
                ? "<td><span class=\"pill partial\">none</span></td>"
                : $"<td class=\"num\">{db.OffMachineCopies}</td>");

            // The cell prints the fixed text "AES-256" whenever Encrypted is true. Nothing here
            // reads an algorithm from the pack.
            s.Append(db.Encrypted
                ? "<td><span class=\"pill met\">AES-256</span></td>"
                : "<td><span class=\"pill partial\">no</span></td>");
            // Any mode other than None is shown by its enum member name, lower-cased, in a green
            // pill.
            s.Append(db.Immutability == ImmutabilityMode.None
                ? "<td><span class=\"pill partial\">no</span></td>"
                : $"<td><span class=\"pill met\">{E(db.Immutability.ToString().ToLowerInvariant())}</span></td>");

            s.Append("</tr>\n");
        }

        s.Append("</tbody></table></div>\n</section>\n");
    }

    private static void Activity(StringBuilder s, EvidencePack pack)
    {
        // This is the only section that disappears entirely. With no jobs there is no heading and
        // no table.
        if (pack.Jobs.Count == 0) return;

        // Totals alone are not evidence of monitoring — a job that has not run at all also
        // shows zeros everywhere. Each job is on its own row so an idle one is visible as
        // idle, and its configured restore-test schedule is stated alongside what it did.
        s.Append("<section>\n<h2>Backup activity</h2>\n");
        s.Append("<div class=\"scroll\"><table>\n<thead><tr>");
        s.Append("<th>Job</th><th>Succeeded</th><th>Warnings</th><th>Failed</th><th>Written</th>");
        s.Append("<th>Most recent</th><th>Retention</th><th>Restore tests</th>");
        s.Append("</tr></thead>\n<tbody>\n");

        foreach (var job in pack.Jobs)
        {
            s.Append("<tr>");
            s.Append($"<td class=\"req\">{E(job.JobName)}</td>");
            s.Append($"<td class=\"num\">{job.Succeeded}</td>");
            s.Append($"<td class=\"num\">{job.Warned}</td>");
            // A nonzero failure count is wrapped in strong so it stands out; zero is the literal
            // "0".
            s.Append($"<td class=\"num\">{(job.Failed > 0 ? $"<strong>{job.Failed}</strong>" : "0")}</td>");
            s.Append($"<td class=\"num\">{ByteSize.Format(job.BytesWritten)}</td>");
            // A job with no recorded run shows a dash instead of a date.
            s.Append($"<td class=\"num\">{(job.LastRunUtc is { } t ? $"{t:yyyy-MM-dd}" : "—")}</td>");
            s.Append($"<td>{E(job.Retention)}</td>");
            // With drills off the cell is an amber "off" pill. Otherwise it states the interval
            // and a proven fraction. The pill is green only when DatabasesTotal is above zero and
            // every database is proven. For example, "3 of 3" is green, while "2 of 3" and "0 of
            // 0" are amber.
            s.Append(!job.DrillsEnabled
                ? "<td><span class=\"pill partial\">off</span></td>"
                : $"<td>every {job.DrillEveryDays} days " +
                  $"<span class=\"{(job.DatabasesTotal > 0 && job.DatabasesProven == job.DatabasesTotal ? "pill met" : "pill partial")}\">" +
                  $"{job.DatabasesProven} of {job.DatabasesTotal} proven</span></td>");
            s.Append("</tr>\n");
        }

        s.Append("</tbody></table></div>\n</section>\n");
    }

    private static void Gaps(StringBuilder s, EvidencePack pack)
    {
        s.Append("<section>\n<h2>Exceptions</h2>\n");

        // Clean decides between the reassurance text and the list; the gap count is not consulted
        // here. The reassurance paragraph states every property at once.
        if (pack.Clean)
        {
            s.Append(
                "<p class=\"empty met\">No exceptions were found in this period. Every database in scope\r\n" +
                "has a recent archive, held off this machine, encrypted, and proven restorable.</p>");
            s.Append("</section>\n");
            return;
        }

        s.Append(
            "<p class=\"note\">Listed in full and deliberately. A report showing only successes tells a\r\n" +
            "reader nothing except that it was filtered.</p>");

        // OrderBy sorts by the enum's underlying values. It is a stable sort, so gaps of equal
        // level keep their order from the pack.
        foreach (var gap in pack.Gaps.OrderBy(g => g.Level))
        {
            // Slug maps Critical to "critical" and every other level to "warning". The stylesheet
            // defines .gap.critical but no .gap.warning, so non-critical gaps keep the base amber
            // left border.
            s.Append($"<div class=\"gap {Slug(gap.Level)}\">");
            s.Append($"<h3>{E(gap.Title)}</h3><p>{E(gap.Detail)}</p>");
            s.Append("</div>\n");
        }

        s.Append("</section>\n");
    }

    private static void Footer(StringBuilder s, EvidencePack pack)
    {
        s.Append("<footer>\n");
        // The report id is encoded before going into code, and the period and generation times are
        // repeated here so a printed last page still identifies the report.
        s.Append(
            $"<p><strong>About this report.</strong> It was produced by MiriTo Backup from its own\r\n" +
            "records of what it did. It states what was backed up, what was restored as a test, and\r\n" +
            "what was not. It is not a certificate of compliance and does not claim to be one — it is\r\n" +
            "the underlying evidence an assessor can examine.</p>\r\n" +
            $"<p><strong>Checking it.</strong> Report id <code>{E(pack.ReportId)}</code> is derived from\r\n" +
            "the content. Regenerating this period from the same records produces the same id; any\r\n" +
            "difference in the evidence produces a different one. Each stored archive additionally\r\n" +
            "carries its own SHA-256 in the run log, which can be checked against the file with\r\n" +
            "<code>Get-FileHash</code>.</p>\r\n" +
            $"<p class=\"dim\">Period {pack.FromUtc:yyyy-MM-dd} to {pack.ToUtc:yyyy-MM-dd} ·\r\n" +
            $"generated {pack.GeneratedUtc:yyyy-MM-dd HH:mm} UTC · {E(pack.Machine)}</p>");
        s.Append("</footer>\n");
    }

    // ---------- helpers ----------

    private static void Meta(StringBuilder s, string term, string value)
        => s.Append($"<div><dt>{E(term)}</dt><dd>{E(value)}</dd></div>\n");

    /// <summary>
    /// All three arguments are encoded, so callers pass plain text. That includes the
    /// already-formatted numbers and ByteSize strings.
    /// </summary>
    private static void Tile(StringBuilder s, string label, string value, string detail)
        => s.Append(
            $"<div class=\"tile\"><p class=\"tile-label\">{E(label)}</p>\r\n" +
            $"<p class=\"tile-value\">{E(value)}</p><p class=\"tile-detail\">{E(detail)}</p></div>");

    /// <summary>
    /// Unlike Span, the seconds branch rounds instead of flooring at 1. For example, 0.4s shows
    /// "0s" and 59.6s shows "60s", because that value is still under a minute. Hours are not rolled
    /// into days, so 26h shows "26h 00m".
    /// </summary>
    private static string Duration(TimeSpan span)
        => span.TotalMinutes < 1 ? $"{span.TotalSeconds:0}s"
         : span.TotalHours < 1   ? $"{(int)span.TotalMinutes}m {span.Seconds:00}s"
         :                         $"{(int)span.TotalHours}h {span.Minutes:00}m";

    /// <summary>
    /// Any ControlStatus value not listed falls through to "n/a".
    /// </summary>
    private static string Label(ControlStatus status) => status switch
    {
        ControlStatus.Pass       => "met",
        ControlStatus.Warning    => "partial",
        ControlStatus.Fail       => "not met",
        _                        => "n/a",
    };

    /// <summary>
    /// Any result other than Passed, Failed or Skipped reads "not run".
    /// </summary>
    private static string Label(VerificationResult result) => result switch
    {
        VerificationResult.Passed  => "passed",
        VerificationResult.Failed  => "failed",
        VerificationResult.Skipped => "skipped",
        _                          => "not run",
    };

    /// <summary>
    /// These strings are CSS class names and must stay in step with the .pill.met, .pill.partial,
    /// .pill.notmet and .pill.na rules in Style.
    /// </summary>
    private static string Slug(ControlStatus status) => status switch
    {
        ControlStatus.Pass       => "met",
        ControlStatus.Warning    => "partial",
        ControlStatus.Fail       => "notmet",
        _                        => "na",
    };

    /// <summary>
    /// Skipped and any unlisted result both map to "partial", so drill pills are never grey "na".
    /// </summary>
    private static string Slug(VerificationResult result) => result switch
    {
        VerificationResult.Passed => "met",
        VerificationResult.Failed => "notmet",
        _                         => "partial",
    };

    private static string Slug(GapLevel level) => level == GapLevel.Critical ? "critical" : "warning";

    /// <summary>
    /// Null becomes an empty string, so a missing value renders as an empty cell. HtmlEncode
    /// escapes &lt;, &gt;, &amp;, and both quote characters, so encoded values neither open tags
    /// nor end a quoted attribute.
    /// </summary>
    private static string E(string? value) => WebUtility.HtmlEncode(value ?? "");

    /// <summary>
    /// Colours are custom properties on :root. The dark-scheme media query only reassigns those
    /// variables, so every rule below works in both schemes. The print block forces black on white
    /// and keeps tiles, tables and gap boxes from splitting across pages.
    /// </summary>
    private static string Style() =>
"<style>\r\n" +
"  :root{\r\n" +
"    --bg:#fafafc; --surface:#fff; --ink:#17173a; --muted:#585874; --faint:#8a8aa4;\r\n" +
"    --line:#e3e3ee; --sunk:#f5f5fa; --indigo:#2a2986;\r\n" +
"    --met:#0f7a4d; --met-bg:#e7f5ee; --warn:#8a5a00; --warn-bg:#fdf4de;\r\n" +
"    --bad:#b3151d; --bad-bg:#fdecec;\r\n" +
"  }\r\n" +
"  @media (prefers-color-scheme: dark){\r\n" +
"    :root{\r\n" +
"      --bg:#0d0d1f; --surface:#14142b; --ink:#e9e9f4; --muted:#a6a6c2; --faint:#7a7a9e;\r\n" +
"      --line:#26264a; --sunk:#101026; --indigo:#a3a2ee;\r\n" +
"      --met:#3ecf8e; --met-bg:#11301f; --warn:#e0a83c; --warn-bg:#2a2213;\r\n" +
"      --bad:#ff7b81; --bad-bg:#2e1418;\r\n" +
"    }\r\n" +
"  }\r\n" +
"  *{box-sizing:border-box}\r\n" +
"  body{margin:0;padding:0 24px 64px;background:var(--bg);color:var(--ink);\r\n" +
"    font:16px/1.6 \"Segoe UI Variable Text\",\"Segoe UI\",system-ui,-apple-system,sans-serif;\r\n" +
"    max-width:1080px;margin-inline:auto;-webkit-font-smoothing:antialiased}\r\n" +
"  header{padding:44px 0 28px;border-bottom:2px solid var(--indigo)}\r\n" +
"  .eyebrow{margin:0 0 10px;font-size:12px;letter-spacing:.13em;text-transform:uppercase;color:var(--faint)}\r\n" +
"  h1{margin:0 0 6px;font-size:34px;line-height:1.15;letter-spacing:-.02em}\r\n" +
"  .period{margin:0;color:var(--muted);font-size:18px}\r\n" +
"  .meta{display:flex;flex-wrap:wrap;gap:10px 40px;margin:24px 0 0}\r\n" +
"  .meta div{margin:0}\r\n" +
"  .meta dt{font-size:11px;letter-spacing:.1em;text-transform:uppercase;color:var(--faint)}\r\n" +
"  .meta dd{margin:2px 0 0;font-variant-numeric:tabular-nums}\r\n" +
"  section{margin:40px 0 0}\r\n" +
"  h2{font-size:21px;letter-spacing:-.01em;margin:0 0 12px;padding-bottom:8px;border-bottom:1px solid var(--line)}\r\n" +
"  h3{font-size:16px;margin:0 0 4px}\r\n" +
"  .note{color:var(--muted);font-size:14.5px;margin:0 0 14px;max-width:78ch}\r\n" +
"  .dim{color:var(--faint)}\r\n" +
"  .tiles{display:grid;grid-template-columns:repeat(auto-fit,minmax(190px,1fr));gap:14px}\r\n" +
"  .tile{background:var(--surface);border:1px solid var(--line);border-radius:12px;padding:16px 18px}\r\n" +
"  .tile-label{margin:0;font-size:11px;letter-spacing:.1em;text-transform:uppercase;color:var(--faint)}\r\n" +
"  .tile-value{margin:6px 0 2px;font-size:28px;font-weight:600;font-variant-numeric:tabular-nums}\r\n" +
"  .tile-detail{margin:0;font-size:13.5px;color:var(--muted)}\r\n" +
"  .scroll{overflow-x:auto;border:1px solid var(--line);border-radius:12px;background:var(--surface)}\r\n" +
"  table{border-collapse:collapse;width:100%;min-width:640px;font-size:14.5px}\r\n" +
"  th,td{text-align:left;padding:11px 14px;border-bottom:1px solid var(--line);vertical-align:top}\r\n" +
"  thead th{font-size:10.5px;letter-spacing:.09em;text-transform:uppercase;color:var(--faint);\r\n" +
"    background:var(--sunk);font-weight:600;white-space:nowrap}\r\n" +
"  tbody tr:last-child td{border-bottom:none}\r\n" +
"  .req{font-weight:600}\r\n" +
"  .num{font-variant-numeric:tabular-nums;white-space:nowrap}\r\n" +
"  .frameworks{color:var(--muted);font-size:13px}\r\n" +
"  .pill{display:inline-block;padding:2px 9px;border-radius:20px;font-size:12px;font-weight:600;white-space:nowrap}\r\n" +
"  .pill.met{background:var(--met-bg);color:var(--met)}\r\n" +
"  .pill.partial{background:var(--warn-bg);color:var(--warn)}\r\n" +
"  .pill.notmet{background:var(--bad-bg);color:var(--bad)}\r\n" +
"  .pill.na{background:var(--sunk);color:var(--faint)}\r\n" +
"  .empty{padding:16px 18px;border-radius:12px;margin:0;font-size:15px}\r\n" +
"  .empty.met{background:var(--met-bg);color:var(--met)}\r\n" +
"  .empty.critical{background:var(--bad-bg);color:var(--bad)}\r\n" +
"  .gap{background:var(--surface);border:1px solid var(--line);border-left:3px solid var(--warn);\r\n" +
"    border-radius:10px;padding:14px 18px;margin:0 0 10px}\r\n" +
"  .gap.critical{border-left-color:var(--bad)}\r\n" +
"  .gap p{margin:0;color:var(--muted);font-size:14.5px}\r\n" +
"  footer{margin:48px 0 0;padding-top:20px;border-top:1px solid var(--line);\r\n" +
"    color:var(--muted);font-size:14px}\r\n" +
"  footer p{margin:0 0 10px;max-width:82ch}\r\n" +
"  code{font-family:\"Cascadia Mono\",Consolas,ui-monospace,monospace;font-size:13px;\r\n" +
"    background:var(--sunk);padding:1px 5px;border-radius:4px}\r\n" +
"  @media print{\r\n" +
"    body{background:#fff;color:#000;max-width:none;padding:0}\r\n" +
"    .tile,.scroll,.gap{break-inside:avoid}\r\n" +
"    section{break-inside:auto}\r\n" +
"    h2{break-after:avoid}\r\n" +
"  }\r\n" +
"</style>";
}
