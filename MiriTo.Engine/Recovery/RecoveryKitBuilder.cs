using System.IO;
using MiriTo.Contracts;
using MiriTo.Core.Security;
using MiriTo.Engine.Chain;
using MiriTo.Engine.Files;

namespace MiriTo.Engine.Recovery;

/// <summary>
/// Assembles the restore instructions MiriTo leaves beside its backups, from data it already has:
/// the job, the catalogue of what was uploaded, and the backup chain worked out for each database.
/// </summary>
public static class RecoveryKitBuilder
{
    /// <summary>
    /// The folder MiriTo works in on the backup destination.
    /// </summary>
    public const string Folder = "_mirito";

    /// <summary>Where a database's kit sits under the destination root.</summary>
    public static string PathFor(string jobId)
        => Folder + "/recovery/" + Sanitise(jobId) + "-recovery.html";

    /// <summary>
    /// Builds the kit for a job from its backup history.
    /// </summary>
    /// <param name="catalogue">
    /// Every uploaded artifact for the job.
    /// </param>
    public static RecoveryKit Build(
        JobDto job,
        IReadOnlyList<ArtifactDto> catalogue,
        string machineName,
        string productVersion,
        bool encrypted,
        DateTime nowUtc,
        IReadOnlyList<FileManifest.SourceEntry>? fileLayout = null)
    {
        // One entry per distinct name, so a name listed both by the job and in the catalogue gives
        // one section, sorted without regard to case.
        var databases = new List<RecoveryDatabase>();

        // A database can appear in the catalogue even after the job has stopped listing it,
        // so both are covered.
        var names = catalogue.Select(a => a.DatabaseName)
            .Concat(job.Databases)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(n => n, StringComparer.OrdinalIgnoreCase);

        foreach (var name in names)
        {
            // The resolver decides which artifacts make up the chain and whether it is complete;
            // an empty Steps list is how a name with nothing restorable reaches the renderer and
            // CommandsFor.
            RestoreChainDto chain = BackupChainResolver.Build(catalogue, name, nowUtc);

            // Order is numbered from 1 in chain order, which is the order the files must be
            // restored in; the renderer and SqlServerCommands rely on the first step being the
            // full backup.
            databases.Add(new RecoveryDatabase(
                Name: name,
                LatestPointUtc: chain.LatestPoint,
                ChainComplete: chain.IsComplete,
                ChainProblem: chain.Problem,
                Steps: chain.Steps.Select((step, index) => new RecoveryStep(
                    Order: index + 1,
                    Kind: step.Kind,
                    WhenUtc: step.BackupFinishUtc ?? step.CreatedUtc,
                    FileName: FileNameOf(step.RemotePath),
                    SizeBytes: step.SizeBytes,
                    Sha256: step.Sha256,
                    Copies: CopiesOf(catalogue, step))).ToArray()));
        }

        // Only enabled destinations are listed, and each target passes through CredentialRedaction
        // before it is written into a page that sits beside the archives.
        var kit = new RecoveryKit(
            MachineName: machineName,
            GeneratedUtc: nowUtc,
            ProductVersion: productVersion,
            JobId: job.Id,
            JobName: job.Name,
            Engine: job.Connection.Engine,
            EngineLabel: job.EngineLabel,
            Server: job.Connection.Server,
            Encrypted: encrypted,
            Databases: databases,
            Destinations: job.Destinations.Where(d => d.Enabled)
                                          .Select(d => d.DisplayName + " — " + CredentialRedaction.Redact(d.Target))
                                          .ToArray())
        {
            // Where each source's files can be found inside the archive. Taken from the manifest
            // when one is at hand, because what was uploaded is what the folders are named after.
            FileSources = job.IsFileJob
                ? SourceFolders(job.Files.Sources, fileLayout)
                : new List<(string Source, string Folder)>(),
        };

        return kit;
    }

    /// <summary>
    /// Pairs each backup source with the folder its files are saved under.
    /// </summary>
    private static List<(string Source, string Folder)> SourceFolders(
        IReadOnlyList<string> sources,
        IReadOnlyList<FileManifest.SourceEntry>? layout)
    {
        // Folder names come from the manifest layout when one is given, so the names shown match
        // what is inside the uploaded archive.
        Dictionary<string, string> folders = FileSelection.EntryRootsFor(sources, layout);
        var byFolder = new List<(string Source, string Folder)>();
        byFolder.AddRange(sources.Select(s =>
        {
            string? key = FileSelection.SourceKey(s);

            // A source with no key, or whose key has no folder, gets an empty string; the renderer
            // shows that as a dash and skips it when picking a robocopy example.
            return (Source: s, Folder: key is not null && folders.TryGetValue(key, out string? folder)
                                       ? folder
                                       : "");
        }));
        return byFolder;
    }

    /// <summary>
    /// Where else a single archive was uploaded, matched by the identity recorded when it was
    /// made (a fresh upload) or by its content (a restored chain, whose artifact row is new even
    /// though the bytes are the ones at every destination).
    /// </summary>
    private static List<string> CopiesOf(IReadOnlyList<ArtifactDto> catalogue, ArtifactDto step)
    {
        var copies = new List<string>();
        // Rows must share the run and database, then match either by the same artifact id or by
        // the same non-empty SHA-256. The empty-hash guard stops every unhashed row of a run from
        // counting as a copy of every other.
        copies.AddRange(catalogue
            .Where(a => a.RunId == step.RunId
                        && string.Equals(a.DatabaseName, step.DatabaseName, StringComparison.OrdinalIgnoreCase)
                        && (a.Id == step.Id
                            || (!string.IsNullOrEmpty(step.Sha256)
                                && string.Equals(a.Sha256, step.Sha256, StringComparison.OrdinalIgnoreCase))))
            .OrderBy(a => a.DestinationLabel, StringComparer.OrdinalIgnoreCase)
            .Select(a => a.DestinationLabel + " — " + a.RemotePath));
        return copies;
    }

    /// <summary>
    /// The commands that restore one database from its files. The file names are real, so the
    /// reader can copy these without edits.
    /// </summary>
    public static IReadOnlyList<string> CommandsFor(DbEngine engine, RecoveryDatabase database, bool encrypted = true)
    {
        // Steps is assumed to be in restore order, with the full backup first.
        string name = database.Name;
        IReadOnlyList<RecoveryStep> steps = database.Steps;

        // With nothing restorable, one explanatory line is returned instead of commands, so the
        // page still shows a block under the restore heading.
        if (steps.Count == 0)
        {
            return new[] { engine == DbEngine.Files
                ? "There is no full backup of this file set, so there is nothing to restore."
                : "There is no complete chain for this database, so there is nothing to restore." };
        }

        // Every engine except SQL Server uses only the first step; only SQL Server gets a command
        // per file.
        return engine switch
        {
            DbEngine.Files         => new[]
            {
                "mirito-rescue open \"" + steps[0].FileName + "\" -o \"D:\\Restored\"",
                "7z x \"" + steps[0].FileName + "\" -o\"D:\\Restored\"" + (encrypted ? " -p<password>" : ""),
            },

            DbEngine.SqlServer
            or DbEngine.AzureSql   => SqlServerCommands(name, steps),
            DbEngine.MySql         => new[]
            {
                $"mysql --user=root --password --host=localhost --execute=\"CREATE DATABASE `{name}`\"",
                $"mysql --user=root --password --host=localhost {name} < \"{Inner(steps[0].FileName, ".sql")}\"",
            },

            DbEngine.PostgreSql
            or DbEngine.AmazonRds  => new[]
            {
                $"createdb --username=postgres \"{name}\"",
                $"pg_restore --username=postgres --dbname=\"{name}\" --no-owner \"{Inner(steps[0].FileName, ".dump")}\"",
            },

            DbEngine.Firebird      => new[]
            {
                $"gbak -c -user SYSDBA -password <password> \"{Inner(steps[0].FileName, ".fbk")}\" \"C:\\restored\\{name}.fdb\"",
            },

            _                      => new[] { "No restore commands are recorded for this engine." },
        };
    }

    /// <summary>
    /// SQL Server restores in order: the full backup with NORECOVERY, every differential and log on
    /// top with NORECOVERY, and the last of them with RECOVERY so the database comes online.
    /// </summary>
    private static List<string> SqlServerCommands(string database, IReadOnlyList<RecoveryStep> steps)
    {
        // For example, full, differential, log gives: RESTORE DATABASE WITH REPLACE, NORECOVERY;
        // RESTORE DATABASE WITH NORECOVERY; RESTORE LOG WITH RECOVERY.
        var commands = new List<string>();

        for (int i = 0; i < steps.Count; i++)
        {
            // Only the last file brings the database online. A chain of one full backup gets
            // REPLACE and RECOVERY on the same line.
            bool last = i == steps.Count - 1;
            string verb = steps[i].Kind == BackupKind.TransactionLog ? "RESTORE LOG" : "RESTORE DATABASE";
            // REPLACE goes on the first restore only, so it can overwrite an existing database of
            // the same name; the later files continue that restore.
            string replace = i == 0 ? "REPLACE, " : "";

            commands.Add($"{verb} [{database}] FROM DISK = '{Inner(steps[i].FileName, ".bak")}' " +
                         $"WITH {replace}{(last ? "RECOVERY" : "NORECOVERY")};");
        }

        return commands;
    }

    /// <summary>Replaces an archive's file name with the extension inside it.</summary>
    private static string Inner(string archiveName, string extension)
        => Path.ChangeExtension(archiveName, extension);

    /// <summary>
    /// Splits on both separators, so Windows and URL-style remote paths give the last segment. A
    /// path ending in a separator gives an empty name.
    /// </summary>
    private static string FileNameOf(string remotePath)
    {
        string[] parts = remotePath.Replace('\\', '/').Split('/');
        return parts[^1];
    }

    /// <summary>Removes characters that are not safe in a file name, including path separators.</summary>
    private static string Sanitise(string value)
    {
        // Path separators are in the invalid set, so a job id cannot place the kit outside the
        // recovery folder. The set depends on the OS the engine runs on.
        char[] invalid = Path.GetInvalidFileNameChars();
        var cleaned = new List<char>();
        cleaned.AddRange(value.Select(c => invalid.Contains(c) ? '-' : c));
        return new string(cleaned.ToArray());
    }
}
