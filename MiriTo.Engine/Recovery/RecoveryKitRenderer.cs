/*
 * Builds the recovery kit page as one HTML string. Render fills a single StringBuilder by calling
 * the section writers in a fixed order: header, password warning, per-database restore tables,
 * instructions for opening an archive by hand, and footer. Each writer appends markup directly and
 * passes every kit-supplied value through E before it reaches the page. The restore command lines
 * come from RecoveryKitBuilder.CommandsFor, so the commands printed here follow the same engine
 * and step data the builder produced. IsFileSet switches the wording between file sets and
 * databases throughout.
 */
using System.Net;
using System.Text;
using MiriTo.Contracts;
using MiriTo.Core.Util;

namespace MiriTo.Engine.Recovery;

/// <summary>
/// Renders a kit as one self-contained HTML page.
///
/// One file, no stylesheet link, no script, no font, no image. It has to survive being dropped on
/// the backup drive, opened a year later on a machine with no network and no MiriTo, and printed.
/// Anything it points at could be gone by then.
/// </summary>
public static class RecoveryKitRenderer
{
    public static string Render(RecoveryKit kit)
    {
        // The capacity is only a starting size; the builder grows past it if a kit has many
        // databases or steps.
        var html = new StringBuilder(24_000);

        html.Append("<!doctype html>\n<html lang=\"en\">\n<head>\n<meta charset=\"utf-8\">\n");
        html.Append("<meta name=\"viewport\" content=\"width=device-width,initial-scale=1\">\n");
        html.Append($"<title>Recovery kit — {E(kit.JobName)} — {E(kit.MachineName)}</title>\n");
        // The stylesheet is written inline into the head rather than linked, so the page keeps its
        // layout with no other file beside it.
        html.Append(Style());
        html.Append("</head>\n<body>\n");

        // The order of these calls is the order of the sections on the page; each writer only
        // appends and shares nothing but the builder and the kit.
        Header(html, kit);
        Password(html, kit);
        Databases(html, kit);
        Opening(html, kit);
        Footer(html, kit);

        html.Append("</body>\n</html>\n");
        return html.ToString();
    }

    private static void Header(StringBuilder s, RecoveryKit kit)
    {
        s.Append("<header>\n");
        s.Append("<p class=\"eyebrow\">MiriTo Backup — recovery kit</p>\n");
        s.Append($"<h1>{E(kit.JobName)}</h1>\n");
        // Only the noun changes between file sets and databases; the rest of the sentence is
        // shared.
        s.Append("<p class=\"lede\">Everything needed to restore " + (kit.IsFileSet ? "these files" : "these databases") + " on a machine that has never had MiriTo installed. " +
                 "Written automatically after every backup, and kept beside the archives it describes.</p>\n");

        s.Append("<dl class=\"meta\">\n");
        // Meta does not encode its value, so every value passed to it is encoded here first; the
        // formatted date and the fixed encryption wording contain nothing to escape.
        Meta(s, "Backed up from", E(kit.Server) + " (" + E(kit.EngineLabel) + ")");
        Meta(s, "Machine", E(kit.MachineName));
        Meta(s, "Written", $"{kit.GeneratedUtc:yyyy-MM-dd HH:mm} UTC");
        Meta(s, "By", "MiriTo Backup " + E(kit.ProductVersion));
        Meta(s, "Archives are", kit.Encrypted ? "AES-256 encrypted" : "not encrypted");
        s.Append("</dl>\n");

        // With no enabled destinations the whole paragraph is left out rather than shown empty.
        if (kit.Destinations.Count > 0)
        {
            s.Append("<p class=\"dests\"><b>Copies of these archives are kept at:</b> ");
            // Each destination is encoded on its own before joining, so the "; " separators stay
            // literal.
            s.Append(string.Join("; ", kit.Destinations.Select(E)));
            s.Append("</p>\n");
        }

        s.Append("</header>\n");
    }

    private static void Password(StringBuilder s, RecoveryKit kit)
    {
        // Unencrypted kits get no password section at all; the rest of the page still renders.
        if (!kit.Encrypted)
        {
            return;
        }

        s.Append("<section class=\"warn\">\n");
        s.Append("<h2>You will need the archive password, and it is not in this file</h2>\n");
        s.Append("<p>These archives are AES-256 encrypted. The password is <b>deliberately absent from this kit</b>: an encrypted backup stored next to its own password is an unencrypted backup with extra steps, and the reason encryption is on is that a stolen copy should be worthless.</p>\n");
        s.Append("<p>Where to find it, in order of likelihood:</p>\n<ul>\n");
        s.Append("<li>The printed or saved <b>archive password sheet</b>, produced from Settings &rarr; Reveal archive password when MiriTo was set up.</li>\n");
        // The machine name is the only kit value in this section and is encoded like every other.
        s.Append("<li>Any surviving installation of MiriTo Backup on <b>" + E(kit.MachineName) + "</b>, under Settings.</li>\n");
        s.Append("<li>Your password manager or IT documentation, filed under MiriTo or the machine name.</li>\n");
        s.Append("</ul>\n");
        s.Append("<p class=\"small\">The password is generated per machine and is not held by SolleRen or by anyone else. Nobody can recover it for you — which is the same property that means nobody else can read these archives.</p>\n");
        s.Append("</section>\n");
    }

    private static void Databases(StringBuilder s, RecoveryKit kit)
    {
        // One section wraps all databases, so the early return below must close it itself.
        s.Append(kit.IsFileSet ? "<section>\n<h2>File sets</h2>\n" : "<section>\n<h2>Databases</h2>\n");

        // An empty list means nothing was catalogued for the job; the section is closed here and
        // the per-database loop never runs.
        if (kit.Databases.Count == 0)
        {
            s.Append("<p>No archives have been written for this job yet.</p>\n</section>\n");
            return;
        }

        foreach (RecoveryDatabase database in kit.Databases)
        {
            s.Append("<article>\n");
            s.Append($"<h3>{E(database.Name)}</h3>\n");

            // A database with no steps gets only a problem line and no table or commands, because
            // CommandsFor would have nothing but a refusal to print.
            if (database.Steps.Count == 0)
            {
                s.Append(kit.IsFileSet
                    ? "<p class=\"bad\">No full backup of this file set exists. "
                    : "<p class=\"bad\">No restorable chain exists for this database. ");
                // When the resolver gave no reason, the fallback wording is used so the line never
                // ends after the opening sentence.
                s.Append(E(database.ChainProblem.Length > 0 ? database.ChainProblem : "Nothing has been catalogued for it."));
                s.Append("</p>\n</article>\n");
                continue;
            }

            s.Append(kit.IsFileSet ? "<p class=\"summary\">The files as they were at <b>" : "<p class=\"summary\">Restores to <b>");
            // A chain without a known latest point shows a dash instead of an empty bold.
            s.Append(database.LatestPointUtc is null ? "—" : $"{database.LatestPointUtc:yyyy-MM-dd HH:mm} UTC");
            s.Append($"</b> from {database.Steps.Count} file(s), {ByteSize.Format(database.TotalBytes)} in total.</p>\n");

            // A problem is shown above the table only when the chain is incomplete and a reason
            // was recorded, so a complete chain never shows a leftover message.
            if (!database.ChainComplete && database.ChainProblem.Length > 0)
            {
                s.Append($"<p class=\"bad\">{E(database.ChainProblem)}</p>\n");
            }

            // Column order here must match the order of cells appended for each row below.
            s.Append("<table>\n<thead><tr><th>Order</th><th>Kind</th><th>Taken</th><th>File</th><th>Size</th><th>SHA-256</th></tr></thead>\n<tbody>\n");
            foreach (RecoveryStep step in database.Steps)
            {
                s.Append("<tr>\n");
                s.Append($"<td class=\"num\">{step.Order}</td>\n");
                s.Append($"<td>{E(Describe(step.Kind))}</td>\n");
                s.Append($"<td class=\"num\">{step.WhenUtc:yyyy-MM-dd HH:mm}</td>\n");
                s.Append($"<td class=\"file\">{E(step.FileName)}");
                // Each copy is one "destination — remote path" line from the builder's CopiesOf,
                // displayed as a block under the file name.
                foreach (string copy in step.Copies)
                {
                    s.Append($"<span class=\"copy\">{E(copy)}</span>");
                }
                s.Append("</td>\n");
                s.Append($"<td class=\"num\">{ByteSize.Format(step.SizeBytes)}</td>\n");
                // An empty hash is shown as "not recorded" so the column is never blank.
                s.Append($"<td class=\"hash\">{E(step.Sha256.Length > 0 ? step.Sha256 : "not recorded")}</td>\n");
                s.Append("</tr>\n");
            }
            s.Append("</tbody>\n</table>\n");

            s.Append("<h4>Restore it</h4>\n<pre>");
            // Lines are HTML-encoded here, so CommandsFor returns plain text; a literal &lt; there
            // would show on the page as the raw entity.
            foreach (string line in RecoveryKitBuilder.CommandsFor(kit.Engine, database, kit.Encrypted))
            {
                s.Append(E(line)).Append('\n');
            }
            s.Append("</pre>\n");

            if (kit.IsFileSet)
            {
                // File-set notes repeat inside every article, since each file set's extraction
                // folders are described against the same restore folder.
                FileSetNotes(s, kit);
            }

            // A single-step chain has no order to get wrong, so the warning about sequence appears
            // only from two steps up.
            if (database.Steps.Count > 1)
            {
                s.Append("<p class=\"small\">The files must go back in the order shown. " +
                         "A differential or log restored before what it was built on will be refused, and the database left part-way through a restore looks broken until the last file is applied.</p>\n");
            }

            s.Append("</article>\n");
        }

        s.Append("</section>\n");
    }

    /// <summary>Where a file set's archives extract to, and how to put a folder back where it was.</summary>
    private static void FileSetNotes(StringBuilder s, RecoveryKit kit)
    {
        // The folder in this text must match the one CommandsFor puts in its file-set commands, or
        // the table below would point at a different place.
        s.Append("<p class=\"small\">Use either line, not both. <code>mirito-rescue</code> checks every file against the SHA-256 recorded when it was backed up, restores its modified time and recreates empty folders; 7-Zip takes the files out unchecked. Replace <code>D:\\Restored</code> with any empty folder.</p>\n");

        s.Append("<p>Each file comes out under a folder named after where it came from:</p>\n");

        if (kit.FileSources.Count > 0)
        {
            s.Append("<table>\n<thead><tr><th>Backed up from</th><th>Comes out as</th></tr></thead>\n<tbody>\n");
            foreach ((string source, string folder) in kit.FileSources)
            {
                // Folders in the layout use forward slashes and are shown as Windows paths; for
                // example a folder of "D/Data" becomes D:\Restored\D\Data, and an empty folder
                // shows a dash.
                string placed = folder.Length > 0 ? "D:\\Restored\\" + folder.Replace('/', '\\') : "—";
                s.Append($"<tr><td class=\"file\">{E(source)}</td><td class=\"file\">{E(placed)}</td></tr>\n");
            }
            s.Append("</tbody>\n</table>\n");
        }
        else
        {
            // Without a recorded layout, a fixed example of the naming rule is printed instead of
            // a table.
            s.Append("<p class=\"small\">D:\\Data comes out as D:\\Restored\\D\\Data, and a share such as \\\\nas\\docs as D:\\Restored\\UNC\\nas\\docs.</p>\n");
        }

        s.Append("<p class=\"small\">Beside them is <code>mirito-manifest.json</code>: every file with its size, modified time and SHA-256, and anything that could not be read when the backup ran. To put a folder back where it was, check the files first, then copy it over without replacing anything newer:</p>\n");
        (string Source, string Folder) first = kit.FileSources.FirstOrDefault(f => f.Item2.Length > 0);
        // The command falls back to the same D:\Data example as the text above, so the example and
        // the command agree.
        string extractedTo = first.Folder is { Length: > 0 } ? "D:\\Restored\\" + first.Folder.Replace('/', '\\') : "D:\\Restored\\D\\Data";
        string originallyAt = first.Folder is { Length: > 0 } ? first.Source : "D:\\Data";
        // /XO skips files older than the ones already at the destination, which is what keeps
        // newer files from being overwritten.
        s.Append($"<pre>robocopy \"{E(extractedTo)}\" \"{E(originallyAt)}\" /E /COPY:DAT /DCOPY:T /XO</pre>\n");
    }

    private static void Opening(StringBuilder s, RecoveryKit kit)
    {
        s.Append("<section>\n<h2>Opening an archive without MiriTo</h2>\n");
        // The paragraph is built across three appends and is closed only by the file-set or
        // database branch below.
        s.Append("<p>Every archive is an ordinary ZIP file");
        s.Append(kit.Encrypted ? ", encrypted with AES-256 in the WinZip AE-2 format. <b>7-Zip</b> and <b>WinRAR</b> both open it with the password. "
                               : ". Any unzipping tool opens it. ");
        s.Append(kit.IsFileSet
            ? "Inside are the files themselves, each under a folder named after where it came from, and a plain-text list of them — no MiriTo format, no container, nothing that needs this product to read.</p>\n"
            : "Inside is the database dump exactly as the engine produced it — no MiriTo format, no container, nothing that needs this product to read.</p>\n");

        // The first step's file name across all databases serves as the example archive; with no
        // steps at all a placeholder name is used.
        string example = kit.Databases.SelectMany(d => d.Steps).Select(c => c.FileName).FirstOrDefault() ?? "backup.zip";
        // This string is not passed through E, so the password placeholder is written as entities
        // directly; only the file name is encoded.
        s.Append("<pre>7z x \"" + E(example) + "\"" + (kit.IsFileSet ? " -o\"D:\\Restored\"" : "") + (kit.Encrypted ? " -p&lt;password&gt;" : "") + "</pre>\n");

        s.Append("<p class=\"small\">Check a file against the SHA-256 in the table above before restoring it, especially if it was copied from failing hardware: " +
                 "<code>certutil -hashfile &lt;file&gt; SHA256</code> on Windows, <code>sha256sum &lt;file&gt;</code> elsewhere.</p>\n");

        s.Append("<h3>Or use MiriTo Rescue</h3>\n");
        s.Append("<p>One executable. No install, no service, no .NET to put on first. It extracts an archive, checks one is intact, works out what is restorable in a " +
                 "folder of them, and recovers the archive password from the machine that made them.</p>\n");
        // Destinations are built as "name — target", so the text after the last separator is the
        // redacted target; with no destinations the scan points at the current folder.
        s.Append("<pre>mirito-rescue scan \"" + E(kit.Destinations.Count > 0 ? kit.Destinations[0].Split(" — ")[^1] : ".") + "\"\n"
               + "mirito-rescue open \"" + E(example) + "\"" + (kit.IsFileSet ? " -o \"D:\\Restored\"" : "") + "</pre>\n");
        s.Append("<p class=\"small\">Look for <code>mirito-rescue.exe</code> in the <code>" + RecoveryKitBuilder.Folder + "</code> folder beside these archives — MiriTo puts it there when that " +
                 "option is switched on. Otherwise it is at mirito.example/backup/download.</p>\n");
        s.Append("</section>\n");
    }

    private static void Footer(StringBuilder s, RecoveryKit kit)
    {
        s.Append("<footer>\n");
        s.Append($"<p>Recovery kit for job <b>{E(kit.JobName)}</b> on {E(kit.MachineName)}, rewritten after every backup. " +
                 $"This copy: {kit.GeneratedUtc:yyyy-MM-dd HH:mm} UTC.</p>\n");
        // Only the kind of content changes between file sets and databases.
        s.Append("<p>The archives it describes do not depend on MiriTo Backup, on this file, or on SolleRen continuing to exist. They are standard ZIP archives holding " +
                 (kit.IsFileSet ? "ordinary files" : "standard database dumps") + ", and they can be restored by hand with the commands above.</p>\n");
        s.Append("</footer>\n");
    }

    /// <summary>
    /// Any kind other than full or differential is labelled a transaction log, including kinds
    /// added later.
    /// </summary>
    private static string Describe(BackupKind kind) => kind switch
    {
        BackupKind.Full         => "Full",
        BackupKind.Differential => "Differential",
        _                       => "Transaction log",
    };

    /// <summary>
    /// The label is encoded here but the value is appended as given, so callers must pass value
    /// already encoded.
    /// </summary>
    private static void Meta(StringBuilder s, string label, string value)
        => s.Append($"<dt>{E(label)}</dt><dd>{value}</dd>\n");

    /// <summary>
    /// Null becomes an empty string, so a missing value leaves an empty element rather than
    /// failing.
    /// </summary>
    private static string E(string? value) => WebUtility.HtmlEncode(value ?? "");

    /// <summary>
    /// The print rules keep the password warning and each database article from splitting across
    /// pages.
    /// </summary>
    private static string Style() => """
        <style>
        :root { color-scheme: light; }
        * { box-sizing: border-box; }
        body { margin: 0; padding: 32px 24px 64px; background: #fff; color: #23272e;
               font: 15px/1.55 "Segoe UI", system-ui, -apple-system, Arial, sans-serif; }
        header, section, footer { max-width: 940px; margin: 0 auto; }
        .eyebrow { margin: 0; font-size: 12px; letter-spacing: .09em; text-transform: uppercase; color: #6c7480; }
        h1 { margin: 6px 0 10px; font-size: 30px; letter-spacing: -.01em; }
        h2 { margin: 34px 0 12px; font-size: 19px; }
        h3 { margin: 26px 0 6px; font-size: 17px; }
        h4 { margin: 18px 0 6px; font-size: 14px; color: #4b525c; }
        .lede { margin: 0 0 18px; max-width: 62ch; color: #4b525c; }
        .meta { display: grid; grid-template-columns: max-content 1fr; gap: 3px 16px; margin: 0 0 14px; font-size: 13.5px; }
        .meta dt { color: #6c7480; }
        .meta dd { margin: 0; }
        .dests { font-size: 13.5px; color: #4b525c; margin: 0 0 8px; }
        section { border-top: 1px solid #e6e8ec; padding-top: 4px; }
        article { padding: 4px 0 10px; }
        .warn { border: 1px solid #d9b23c; background: #fdf8ec; border-radius: 8px;
                padding: 14px 18px 18px; margin-top: 26px; }
        .warn h2 { margin-top: 4px; }
        .bad { color: #a8271a; font-weight: 600; }
        .summary { margin: 2px 0 10px; color: #4b525c; }
        table { border-collapse: collapse; width: 100%; font-size: 13px; }
        th, td { text-align: left; padding: 7px 10px; border-bottom: 1px solid #edeff2; vertical-align: top; }
        th { font-size: 11.5px; letter-spacing: .05em; text-transform: uppercase; color: #6c7480;
             border-bottom: 1px solid #d8dbe1; }
        .num { white-space: nowrap; font-variant-numeric: tabular-nums; }
        .file { font-family: Consolas, "SF Mono", monospace; font-size: 12px; word-break: break-all; }
        .copy { display: block; color: #6c7480; font-size: 11.5px; margin-top: 2px; }
        .hash { font-family: Consolas, "SF Mono", monospace; font-size: 10.5px; color: #6c7480; word-break: break-all; }
        pre { background: #f5f6f8; border: 1px solid #e6e8ec; border-radius: 6px; padding: 12px 14px;
              font-family: Consolas, "SF Mono", monospace; font-size: 12.5px; overflow-x: auto;
              white-space: pre-wrap; word-break: break-word; }
        code { font-family: Consolas, "SF Mono", monospace; font-size: 12px; background: #f5f6f8; padding: 1px 4px; border-radius: 3px; }
        .small { font-size: 12.5px; color: #6c7480; max-width: 72ch; }
        ul { max-width: 72ch; }
        footer { margin-top: 40px; border-top: 1px solid #e6e8ec; padding-top: 14px;
                 font-size: 12.5px; color: #6c7480; }
        @media print { body { padding: 0; } .warn { break-inside: avoid; } article { break-inside: avoid; } }
        </style>
        """;
}
