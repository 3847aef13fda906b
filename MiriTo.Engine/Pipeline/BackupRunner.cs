/*
 * Backs up one database, or one file set, per call and records the result in the artifact
 * catalogue. BackupOneAsync asks the provider for a backup, packs it into a zip in the work folder
 * and re-reads it. It then compares the data's shape and file list with the last run, uploads the
 * archive to each destination and writes one catalogue row per stored copy. MirrorAsync is the
 * file-set path that copies into folders instead of building archives. The catalogue in _artifacts
 * is shared by naming, differential bases, pinning, retention, the recovery kit and fleet status,
 * so the order matters: the archive is verified before upload, and rows are added before the file
 * index is pruned against them.
 */
using System.Security.Cryptography;
using System.Text;
using MiriTo.Contracts;
using MiriTo.Core.Analytics;
using MiriTo.Core.Archive;
using MiriTo.Core.Storage;
using MiriTo.Core.Util;
using MiriTo.Engine.Destinations;
using MiriTo.Engine.Files;
using MiriTo.Engine.Providers;
using MiriTo.Engine.Recovery;
using MiriTo.Engine.Retention;
using MiriTo.Engine.Scheduling;
using Microsoft.Data.SqlClient;

namespace MiriTo.Engine.Pipeline;

/// <summary>
/// Backs up one database at a time: streams the engine's backup into a zip
/// archive (optionally AES-256), verifies it, fans it out to every configured
/// destination, and applies retention per destination.
///
/// Upload failures on one destination never fail the run while another
/// succeeded.
/// </summary>
public sealed partial class BackupRunner(
    JobStore jobs, ArtifactStore artifacts, SecretStore secrets, SettingsStore settingsStore, ShapeStore shapes, RunStore runStore, DrillStore drillStore)
{
    /// <summary>
    /// Every store arrives through the primary constructor and is kept only in these fields; the
    /// methods below read and write them with no locking of their own.
    /// </summary>
    private readonly JobStore _jobs = jobs;
    private readonly ArtifactStore _artifacts = artifacts;
    private readonly SecretStore _secrets = secrets;
    private readonly SettingsStore _settingsStore = settingsStore;
    private readonly ShapeStore _shapes = shapes;
    private readonly RunStore _runStore = runStore;
    private readonly DrillStore _drillStore = drillStore;

    // Read only where it is used, so a save in Settings takes effect on the next run.
    public Func<long> FileSetByteLimit { get; set; } = () => long.MaxValue;
    /// <summary>
    /// Defaults to on; when it returns false, BackupOneAsync skips InspectFilesAsync, and the value
    /// is also handed to FileMirror.RunAsync.
    /// </summary>
    public Func<bool> FileChangeAlerts { get; set; } = () => true;

    /// <summary>
    /// Runs the whole pipeline for one database and reports the archive size, whether anything was
    /// worth a warning, and how many destinations hold a copy. The progress range
    /// sliceStart..sliceEnd is split into three parts: the first half covers building the archive,
    /// two points cover the build's end, and the rest is divided among the uploads. It throws when
    /// the provider gives nothing, verification fails or no destination stores the archive.
    /// Warnings and upload failures on some destinations only set the warning flag.
    /// </summary>
    private async Task<DatabaseResult> BackupOneAsync(
        JobDto job, IBackupProvider provider, string connectionPassword, string database, BackupKind kind,
        string workFolder, string? archivePassword, SettingsDto settings,
        List<(DestinationDto Config, IBackupDestination Client)> destinations, RunProgress progress,
        int sliceStart, int sliceEnd, CancellationToken ct)
    {
        // Collects every non-fatal problem of this database: a changed backup kind, provider
        // warnings, entry problems, inconclusive verification, findings and failed uploads.
        var warned = false;
        // The midpoint of the slice. For example, sliceStart 10 and sliceEnd 50 give 10 + 40 / 2 =
        // 30, so entry writing reports from 10 to 32 and uploads start at 32.
        var archiveStart = sliceStart + (sliceEnd - sliceStart) / 2;

        // A differential of a file set needs the file list of the full it builds on.
        FileBaseInfo? fileBase = null;
        // Only file-set differentials need a base here; database differentials rely on the
        // engine's own chain, passed below as ChainCheckpoint.
        if (job.IsFileJob && kind == BackupKind.Differential)
        {
            // Null means either no full with a checkpoint is catalogued or its file list is not
            // cached on this machine; both cases downgrade the run to a full backup.
            fileBase = await FileBaseForAsync(job, database, ct).ConfigureAwait(false);
            if (fileBase is null)
            {
                progress.Log(LogLevel.Warning, database + ": there is no full backup this machine holds a file list for, so this run takes a full backup instead.");
                kind = BackupKind.Full;
            }
        }

        progress.Log(LogLevel.Info, $"Backing up {database} ({Describe(kind).ToUpperInvariant()})");
        // ChainCheckpoint comes from the last catalogued artifact of this job and database,
        // whatever its kind or destination; it is null on a first backup.
        var context = new BackupContext
        {
            Connection = job.Connection,
            Password = connectionPassword,
            DatabaseName = database,
            Kind = kind,
            WorkFolder = workFolder,
            Log = progress.Log,
            Progress = new Progress<long>(_ => { }),
            Job = job,
            ExcludedRoots = job.IsFileJob ? ExcludedRootsFor(job, workFolder, settings) : Array.Empty<string>(),
            FileSetByteLimit = FileSetByteLimit(),
            RunId = progress.Run.Id,
            FileBase = fileBase,
            ChainCheckpoint = _artifacts.ForDatabase(job.Id, database).LastOrDefault()?.CheckpointLsn,
        };

        // The shape is read before the backup is taken. It may be null, and InspectShapeAsync then
        // does nothing.
        var shape = await ShapeReader.ReadAsync(job.Connection, connectionPassword, database, ct).ConfigureAwait(false);
        // This call sits outside the try, so if the provider throws there is no output and the
        // finally below has nothing to clean up.
        var output = await provider.BackupAsync(context, ct).ConfigureAwait(false);
        try
        {
            // The kind the engine actually took is what the archive is named and catalogued as.
            if (output.Kind != kind)
            {
                warned = true;
                progress.Log(LogLevel.Warning, $"{database}: a {Describe(kind)} backup could not be taken, so this is a {Describe(output.Kind)} backup.");
                kind = output.Kind;
            }
            warned |= output.Warnings.Count > 0;
            progress.SetPercent(archiveStart);
            // A provider must hand back either a finished staged file or a callback that writes
            // entries straight into the zip; having neither is fatal for this database.
            if (output.StagedFile is null && output.WriteEntries is null)
                throw new InvalidOperationException($"The {job.EngineLabel} provider produced no backup file for {database}.");

            // One local timestamp is used for both the archive name and the remote folder layout,
            // so the two always agree.
            var startedLocal = DateTime.Now;
            // The name is checked against this database's existing catalogued names so that two
            // runs in the same second do not produce the same remote file.
            var archiveName = UniqueArchiveName(job, database, kind, _artifacts.ForDatabase(job.Id, database), startedLocal);
            var archivePath = Path.Combine(workFolder, archiveName);
            progress.Log(LogLevel.Info, settings.EncryptArchives
                ? $"Compressing archive (zip {settings.Compression}, AES-256)"
                : $"Compressing archive (zip {settings.Compression})");
            // With a callback there is no staged file to measure, so the provider's own
            // uncompressed count is used for the ratio and for progress.
            var rawBytes = output.StagedFile is null ? output.UncompressedBytes : new FileInfo(output.StagedFile).Length;

            // The archive stream is closed at the end of this block, before its length is read,
            // before it is hashed and before verification reopens it.
            await using (var archiveStream = new FileStream(archivePath, FileMode.Create, FileAccess.Write, FileShare.None, 65536))
            {
                var writer = new ZipArchiveWriter(archiveStream, settings.Compression, settings.EncryptArchives ? archivePassword : null, true);
                if (output.WriteEntries is not null)
                {
                    try
                    {
                        // Math.Max keeps the progress total at least 1 when the provider reports
                        // zero uncompressed bytes. Each problem the callback returns becomes a
                        // warning line, and the backup carries on.
                        var problems = await output.WriteEntries(writer, progress.Slice(Math.Max(1L, rawBytes), sliceStart, archiveStart + 2), ct).ConfigureAwait(false);
                        foreach (var problem in problems)
                        {
                            progress.Log(LogLevel.Warning, database + ": " + problem);
                            warned = true;
                        }
                    }
                    finally
                    {
                        // The provider's resources are released as soon as the entries are
                        // written, in the finally so that a failed write releases them too.
                        output.Resources?.Dispose();
                    }
                }
                else
                {
                    await using var staged = new FileStream(output.StagedFile!, FileMode.Open, FileAccess.Read, FileShare.Read, 65536, FileOptions.SequentialScan);
                    // A staged backup becomes a single entry, named by the provider's suggestion
                    // or, failing that, by the staged file's own name.
                    await writer.AddEntryAsync(
                        string.IsNullOrEmpty(output.SuggestedEntryName) ? Path.GetFileName(output.StagedFile) : output.SuggestedEntryName,
                        staged, DateTime.Now, false, progress.Slice(rawBytes, archiveStart, archiveStart + 2), ct).ConfigureAwait(false);
                }

                // The server-objects script is only attempted for SQL Server and Azure SQL; if
                // capture fails or finds nothing, the archive simply has no server-objects.sql
                // entry.
                if (job.BackupServerObjects && job.Connection.Engine is DbEngine.SqlServer or DbEngine.AzureSql)
                {
                    var script = await CaptureServerObjectsAsync(job, connectionPassword, progress, ct).ConfigureAwait(false);
                    if (script is not null)
                    {
                        await using var scriptStream = new MemoryStream(Encoding.UTF8.GetBytes(script));
                        await writer.AddEntryAsync("server-objects.sql", scriptStream, DateTime.Now, false, null, ct).ConfigureAwait(false);
                    }
                }

                // The zip has to be finished inside the using block, so the central directory is
                // written before the stream closes.
                await writer.FinishAsync(ct).ConfigureAwait(false);
            }

            var archiveBytes = new FileInfo(archivePath).Length;
            // The ratio is the archive size as a percent of the raw size, for example 40 MB from
            // 100 MB logs as 40%. A zero raw size is shown as 100% rather than dividing by zero.
            var ratio = rawBytes > 0 ? 100d * archiveBytes / rawBytes : 100d;
            progress.Log(LogLevel.Info,
                $"Archive built: {archiveName} — {ByteSize.Format(archiveBytes)} " +
                $"(from {ByteSize.Format(rawBytes)}, {ratio:0}% of original{(settings.EncryptArchives ? ", AES-256 encrypted" : "")})");
            progress.Log(LogLevel.Trace, "Staged at " + archivePath);

            // A failed verification throws, so nothing is uploaded or catalogued. An inconclusive
            // one only sets the warning flag.
            if (job.VerifyAfterBackup)
            {
                var (verification, detail) = await VerifyAsync(
                    provider, job, connectionPassword, output, archivePath, settings.EncryptArchives ? archivePassword : null, progress, ct).ConfigureAwait(false);
                progress.Run.Verification = verification;
                if (verification == VerificationResult.Failed)
                    throw new InvalidOperationException("Backup verification failed: " + detail);
                if (verification == VerificationResult.Inconclusive)
                    warned = true;
            }

            // Both checks return true only when they find changes, and a check that cannot run
            // reports false, so a broken check never fails the backup.
            warned |= await InspectShapeAsync(job, database, shape, rawBytes, archiveBytes, progress, ct).ConfigureAwait(false);
            if (output.FileManifest is not null && FileChangeAlerts())
                warned |= await InspectFilesAsync(job, database, output.FileManifest, progress, ct).ConfigureAwait(false);

            // The staged file is deleted only after VerifyAsync, because provider-level
            // verification may read it. The finally block calls TryDelete again, which finds
            // nothing and does nothing when the file is already gone.
            TryDelete(output.StagedFile, progress);
            // The hash is computed once from the local archive and the same value is recorded for
            // every destination's row.
            var sha256 = await ComputeSha256Async(archivePath, ct).ConfigureAwait(false);
            var layout = new LayoutValues(
                job.Name, database, Environment.MachineName,
                RemoteLayout.ServerFolderName(job.Connection.Server), RemoteLayout.EngineFolderName(job.Connection.Engine), kind, startedLocal);

            var uploadStart = archiveStart + 2;
            // The remaining progress is split evenly among destinations. From 32 to 50 with two
            // destinations, each gets 9 points, so the ticks are 41 and then 50. With no
            // destinations, the divisor becomes 1 so there is no division by zero.
            var sliceWidth = Math.Max(1, (sliceEnd - uploadStart) / Math.Max(1, destinations.Count));
            var percent = uploadStart;
            var storedOn = 0;
            foreach (var (config, client) in destinations)
            {
                // Cancellation is checked between destinations; a cancel during an upload is
                // rethrown past the catch below.
                ct.ThrowIfCancellationRequested();
                progress.Log(LogLevel.Info, "Uploading to " + config.DisplayName + " — " + client.Describe());
                var options = new UploadOptions
                {
                    Immutability = client.SupportsImmutability ? config.Immutability : ImmutabilityMode.None,
                    ImmutableDays = config.ImmutableDays,
                    ThrottleMbps = settings.UploadThrottleMbps,
                    Progress = progress.Slice(archiveBytes, percent, percent + sliceWidth),
                    Log = progress.Log,
                };
                var remotePath = RemoteLayout.RemotePath(config.FolderLayout, layout, archiveName);
                // Each destination has its own try, so one failing upload is logged and the loop
                // moves on to the next.
                try
                {
                    var upload = await client.UploadAsync(archivePath, remotePath, options, ct).ConfigureAwait(false);
                    // A catalogue row is added only after a successful upload, one per
                    // destination, using the path and byte count the destination reports back.
                    await _artifacts.AddAsync(new ArtifactDto
                    {
                        Id = Guid.NewGuid().ToString("N"),
                        RunId = progress.Run.Id,
                        JobId = job.Id,
                        DestinationId = config.Id,
                        DestinationLabel = config.DisplayName,
                        DatabaseName = database,
                        Kind = kind,
                        RemotePath = upload.RemotePath,
                        SizeBytes = upload.Bytes,
                        Sha256 = sha256,
                        CreatedUtc = DateTime.UtcNow,
                        ImmutableUntilUtc = upload.ImmutableUntilUtc,
                        FirstLsn = output.FirstLsn,
                        LastLsn = output.LastLsn,
                        // A file-set differential names the full it was taken against, so its chain cannot pick another.
                        DifferentialBaseLsn = output.DifferentialBaseLsn ?? (kind == BackupKind.Differential ? fileBase?.CheckpointLsn : null),
                        CheckpointLsn = output.CheckpointLsn,
                        BackupStartUtc = output.BackupStartUtc,
                        BackupFinishUtc = output.BackupFinishUtc,
                        Encrypted = settings.EncryptArchives,
                    }, ct).ConfigureAwait(false);

                    progress.Log(LogLevel.Success,
                        $"Backup stored: {client.Describe().TrimEnd('/')}/{upload.RemotePath} " +
                        $"({ByteSize.Format(upload.Bytes)})" +
                        (upload.ImmutableUntilUtc is { } until ? $", immutable until {until.ToLocalTime():g}" : ""));
                    progress.Log(LogLevel.Trace, "SHA-256 " + sha256);
                    // Counts only destinations where both the upload and the catalogue row
                    // succeeded.
                    storedOn++;
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    warned = true;
                    progress.Log(LogLevel.Error, $"{config.DisplayName} FAILED ({client.Describe()}/{remotePath}): {Describe(ex)}");
                }

                percent += sliceWidth;
                progress.SetPercent(percent);
            }

            // This also throws when the destination list is empty, because storedOn then equals
            // zero.
            if (storedOn == 0)
                throw new InvalidOperationException(
                    $"{database} was backed up and verified, but the archive could not be stored on any " +
                    $"of the {destinations.Count} destination{(destinations.Count == 1 ? "" : "s")} listed above. Nothing was kept.");
            if (storedOn < destinations.Count)
                progress.Log(LogLevel.Warning,
                    $"{database}: stored on {storedOn} of {destinations.Count} destinations. The copies that did succeed are complete and restorable.");

            // The file list is cached only once at least one copy is catalogued, so later
            // differentials and change checks can find it by this run's artifacts.
            if (output.FileManifest is not null)
                await KeepFileIndexAsync(job, database, output.FileManifest, progress, ct).ConfigureAwait(false);

            // The local archive is removed only on this success path; when an exception escapes,
            // it stays in the work folder.
            TryDelete(archivePath, progress);
            return new DatabaseResult(archiveBytes, warned, storedOn);
        }
        finally
        {
            // Runs on every exit after the provider call, so the staged file and the provider's
            // resources are released even when the archive, verification or uploads fail.
            TryDelete(output.StagedFile, progress);
            output.Resources?.Dispose();
        }
    }

    /// <summary>
    /// Copies a file set directly into folder or share destinations instead of building an archive.
    /// Destinations of any other kind are reported as errors and skipped, and the run fails only
    /// when none can take a mirror. Findings from the mirror are logged and stored the same way as
    /// archive findings.
    /// </summary>
    private async Task<DatabaseResult> MirrorAsync(
        JobDto job, string sharePassword, string workFolder, SettingsDto settings,
        List<(DestinationDto Config, IBackupDestination Client)> destinations, RunProgress progress,
        int sliceStart, int sliceEnd, CancellationToken ct)
    {
        var warned = false;
        var targets = new List<(string Name, string Target)>();
        foreach (var (config, _) in destinations)
        {
            // Unsupported destinations are logged at error level but do not stop the mirror to the
            // others.
            if (FileMirror.Supports(config.Kind))
                targets.Add((config.DisplayName, config.Target));
            else
            {
                warned = true;
                progress.Log(LogLevel.Error,
                    config.DisplayName + ": a mirror is kept in a folder or on a share, so nothing was written here. Remove this destination, or switch the job to zip archives.");
            }
        }

        if (targets.Count == 0)
            throw new InvalidOperationException("A mirror needs a local folder or network share destination, and this job has none.");

        progress.Log(LogLevel.Info, "Mirroring " + job.Files.Name + (job.Files.MirrorKeepDays > 0
            ? $" (replaced and removed files kept {job.Files.MirrorKeepDays} days)"
            : " (plain mirror)"));

        // The mirror reports 0..100, scaled into this database's slice. For example, slice 10..50
        // at 50% gives 10 + 40 × 50 / 100 = 30.
        var result = await FileMirror.RunAsync(
            job, sharePassword, targets, ExcludedRootsFor(job, workFolder, settings), FileSetByteLimit(), FileChangeAlerts(),
            progress.Log, p => progress.SetPercent(sliceStart + (sliceEnd - sliceStart) * p / 100), ct, progress.Run.Id).ConfigureAwait(false);

        foreach (var change in result.Changes)
        {
            var critical = change.Level == ChangeLevel.Critical;
            // A mirror holds back overwrites and removals instead of pinning an earlier archive,
            // so for critical changes the sentence about retention is swapped for one describing
            // what the mirror did.
            var detail = critical
                ? change.Detail.Replace(
                    "The previous backup is being held back from retention until you release it.",
                    "Nothing on the mirror was overwritten or removed; new files were still copied.")
                : change.Detail;
            progress.Log(critical ? LogLevel.Error : LogLevel.Warning, $"{job.Files.Name}: {change.Headline}. {detail}");
            progress.Run.Findings.Add(new RunFindingDto
            {
                DatabaseName = job.Files.Name,
                Level = critical ? FindingLevel.Critical : FindingLevel.Warning,
                Headline = change.Headline,
                Detail = detail,
            });
        }

        // Findings are saved only when there are changes.
        if (result.Changes.Count > 0)
            await _shapes.SaveFindingsAsync(progress.Run.Id, job.Id, job.Files.Name, result.Changes, ct).ConfigureAwait(false);
        if (result.Held)
            progress.Log(LogLevel.Warning, $"{result.HeldBack:N0} overwrites and removals were held back.");

        progress.Log(LogLevel.Info, result.CopiedBytes > 0 ? ByteSize.Format(result.CopiedBytes) + " copied" : "Nothing copied");
        // StoredOn is the number of mirror targets attempted, not a count of confirmed copies. Any
        // held-back change, change finding or mirror problem marks the run as warned.
        return new DatabaseResult(
            result.CopiedBytes,
            warned || result.Held || result.Changes.Count > 0 || result.Problems.Count > 0,
            targets.Count);
    }

    /// <summary>
    /// Picks the newest full artifact with a checkpoint LSN, across all destinations, and loads the
    /// file list cached for it. It returns null when no such full exists or its list is not on this
    /// machine.
    /// </summary>
    private async Task<FileBaseInfo?> FileBaseForAsync(JobDto job, string database, CancellationToken ct)
    {
        var full = _artifacts.ForDatabase(job.Id, database)
            .Where(a => a.Kind == BackupKind.Full && !string.IsNullOrEmpty(a.CheckpointLsn))
            .OrderByDescending(a => a.CreatedUtc)
            .FirstOrDefault();
        if (full is null)
            return null;

        var manifest = await FileIndexCache.LoadAsync(job.Id, FileIndexCache.KeyFor(full), ct).ConfigureAwait(false);
        return manifest is null
            ? null
            : new FileBaseInfo(manifest, full.CheckpointLsn, Path.GetFileName(full.RemotePath), full.CreatedUtc);
    }

    /// <summary>
    /// Compares this backup's file list with the one cached for the newest artifact from another
    /// run. It returns true only when differences were found and recorded. When there is no earlier
    /// artifact or no cached list for it, it returns false without comparing.
    /// </summary>
    private async Task<bool> InspectFilesAsync(JobDto job, string database, FileManifest current, RunProgress progress, CancellationToken ct)
    {
        try
        {
            var previousArtifact = _artifacts.ForDatabase(job.Id, database)
                .Where(a => a.RunId != progress.Run.Id)
                .OrderByDescending(a => a.CreatedUtc)
                .FirstOrDefault();
            if (previousArtifact is null)
                return false;

            var previous = await FileIndexCache.LoadAsync(job.Id, FileIndexCache.KeyFor(previousArtifact), ct).ConfigureAwait(false);
            if (previous is null)
                return false;

            var changes = FileSetChanges.Compare(previous, current);
            if (changes.Count == 0)
            {
                progress.Log(LogLevel.Trace, $"{database}: consistent with the previous backup ({current.Files.Count:N0} files).");
                return false;
            }

            foreach (var change in changes)
            {
                progress.Log(change.Level == ChangeLevel.Critical ? LogLevel.Error : LogLevel.Warning, $"{database}: {change.Headline}. {change.Detail}");
                progress.Run.Findings.Add(new RunFindingDto
                {
                    DatabaseName = database,
                    Level = change.Level == ChangeLevel.Critical ? FindingLevel.Critical : FindingLevel.Warning,
                    Headline = change.Headline,
                    Detail = change.Detail,
                });
            }

            await _shapes.SaveFindingsAsync(progress.Run.Id, job.Id, database, changes, ct).ConfigureAwait(false);
            // When the comparer judges a change serious enough, the previous copies are held back
            // from retention so data from before the change survives.
            if (ShapeComparer.ShouldPinPreviousBackup(changes))
                await PinPreviousBackupsAsync(job, database, progress, changes, ct).ConfigureAwait(false);
            return true;
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception ex)
        {
            progress.Log(LogLevel.Warning, database + ": the file-change check could not run — " + Describe(ex) + ". The backup itself is unaffected.");
            return false;
        }
    }

    /// <summary>
    /// Caches this run's file list under the run id, then prunes the cache down to lists still
    /// referenced by a catalogued artifact of the job, plus this run's own. Only file-system errors
    /// are caught; others propagate to the caller.
    /// </summary>
    private async Task KeepFileIndexAsync(JobDto job, string database, FileManifest manifest, RunProgress progress, CancellationToken ct)
    {
        try
        {
            await FileIndexCache.SaveAsync(job.Id, progress.Run.Id, manifest, ct).ConfigureAwait(false);
            // The run id is appended because the catalogue keys might not yet produce this run's
            // key, and without it the list just saved could be pruned.
            FileIndexCache.Prune(job.Id, FileIndexCache.KeysFor(_artifacts.ForJob(job.Id)).Append(progress.Run.Id));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            progress.Log(LogLevel.Warning,
                database + ": the file list could not be kept on this machine (" + ex.Message + "). The backup is complete; the next differential will be a full backup instead.");
        }
    }

    /// <summary>
    /// Lists the folders a file job must never read: Paths.Root, the work folder, any configured
    /// temp folder, and every local-folder or network-share destination target. This keeps a file
    /// set from picking up its own staging area or its earlier archives. Blank destination targets
    /// are skipped.
    /// </summary>
    public static IReadOnlyList<string> ExcludedRootsFor(JobDto job, string workFolder, SettingsDto settings)
    {
        var roots = new List<string> { Paths.Root, workFolder };
        if (!string.IsNullOrWhiteSpace(settings.TempFolder))
            roots.Add(settings.TempFolder);
        roots.AddRange(job.Destinations
            .Where(d => (d.Kind is DestinationKind.LocalFolder or DestinationKind.NetworkShare) && !string.IsNullOrWhiteSpace(d.Target))
            .Select(d => d.Target));
        return roots;
    }

    /// <summary>
    /// Stamps the shape with this run's raw and archive sizes, compares it with the latest earlier
    /// shape for the database, and returns true only when changes were found.
    /// </summary>
    private async Task<bool> InspectShapeAsync(
        JobDto job, string database, DatabaseShape? shape, long rawBytes, long archiveBytes, RunProgress progress, CancellationToken ct)
    {
        if (shape is null)
            return false;

        try
        {
            var current = shape with { RawBytes = rawBytes, ArchiveBytes = archiveBytes };
            var previous = _shapes.Latest(job.Id, database, progress.Run.Id);
            var changes = ShapeComparer.Compare(previous, current);
            // The current shape is saved before the changes are examined, so the next run has a
            // baseline even when nothing changed or this is the first run.
            await _shapes.SaveAsync(job.Id, progress.Run.Id, current, ct).ConfigureAwait(false);

            if (changes.Count == 0)
            {
                progress.Log(LogLevel.Trace, previous is null
                    ? $"{database}: first recorded shape — {current.Tables.Count} tables, {current.TotalRows:N0} rows. Nothing to compare against yet."
                    : $"{database}: {current.Tables.Count} tables, {current.TotalRows:N0} rows — consistent with the previous backup.");
                return false;
            }

            foreach (var change in changes)
            {
                progress.Log(change.Level == ChangeLevel.Critical ? LogLevel.Error : LogLevel.Warning, $"{database}: {change.Headline}. {change.Detail}");
                progress.Run.Findings.Add(new RunFindingDto
                {
                    DatabaseName = database,
                    Level = change.Level == ChangeLevel.Critical ? FindingLevel.Critical : FindingLevel.Warning,
                    Headline = change.Headline,
                    Detail = change.Detail,
                });
            }

            await _shapes.SaveFindingsAsync(progress.Run.Id, job.Id, database, changes, ct).ConfigureAwait(false);
            if (ShapeComparer.ShouldPinPreviousBackup(changes))
                await PinPreviousBackupsAsync(job, database, progress, changes, ct).ConfigureAwait(false);
            return true;
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception ex)
        {
            progress.Log(LogLevel.Warning, database + ": the data-change check could not run — " + Describe(ex) + ". The backup itself is unaffected.");
            return false;
        }
    }

    /// <summary>
    /// Pins, on each destination, the newest earlier unpinned copy of this database, with a reason
    /// naming the first critical change and today's local date.
    /// </summary>
    private async Task PinPreviousBackupsAsync(
        JobDto job, string database, RunProgress progress, IReadOnlyList<ShapeChange> changes, CancellationToken ct)
    {
        // First with a predicate throws if no change is critical; the callers reach this only
        // after ShouldPinPreviousBackup.
        var headline = changes.First(c => c.Level == ChangeLevel.Critical).Headline;
        var reason = $"kept because the backup of {database} taken on {DateTime.Now:d MMM yyyy} found: {headline}";

        // The newest earlier copy on each destination.
        var previous = _artifacts.ForDatabase(job.Id, database)
            .Where(a => a.RunId != progress.Run.Id && !a.Pinned)
            .GroupBy(a => a.DestinationId, StringComparer.Ordinal)
            .Select(g => g.OrderByDescending(a => a.CreatedUtc).First())
            .ToList();

        // When nothing earlier exists, only a warning is logged and nothing is pinned.
        if (previous.Count == 0)
        {
            progress.Log(LogLevel.Warning,
                database + ": there is no earlier backup to hold back — this is the only copy, and it is a copy of the data as it is now.");
            return;
        }

        foreach (var artifact in previous)
        {
            await _artifacts.PinAsync(artifact.Id, reason, ct).ConfigureAwait(false);
            progress.Log(LogLevel.Success,
                $"Held back from retention: {artifact.DestinationLabel} — {Path.GetFileName(artifact.RemotePath)} from {artifact.CreatedUtc.ToLocalTime():g}. " +
                "It will not be deleted until you release it.");
        }
    }

    /// <summary>
    /// Verifies in two stages. The zip is reopened and its entry checksums checked; if that fails,
    /// the result is Failed. The archive or backup file is then checked by the provider's own
    /// means; if that stage throws, the result is Inconclusive. Cancellation passes through both
    /// stages.
    /// </summary>
    private static async Task<(VerificationResult Result, string Detail)> VerifyAsync(
        IBackupProvider provider, JobDto job, string connectionPassword, BackupOutput output,
        string archivePath, string? archivePassword, RunProgress progress, CancellationToken ct)
    {
        progress.Log(LogLevel.Info, "Verifying checksums");
        try
        {
            using var reader = ZipArchiveReader.OpenFile(archivePath);
            await reader.VerifyAsync(archivePassword, ct).ConfigureAwait(false);
            progress.Log(LogLevel.Trace, "Archive re-read successfully; all entry checksums match.");
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            return (VerificationResult.Failed, "the archive could not be re-read (" + ex.Message + ")");
        }

        try
        {
            // A provider that wrote entries supplies its own archive check; otherwise the provider
            // is asked to verify the staged file, which is why that file must still exist here.
            var (result, detail) = output.VerifyArchive is not null
                ? await output.VerifyArchive(archivePath, archivePassword, ct).ConfigureAwait(false)
                : await provider.VerifyBackupFileAsync(job.Connection, connectionPassword, output.StagedFile, progress.Log, ct).ConfigureAwait(false);
            progress.Log(result == VerificationResult.Passed ? LogLevel.Success : LogLevel.Warning, detail);
            return (result, detail);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            progress.Log(LogLevel.Warning, "Engine-level verification could not run: " + ex.Message);
            return (VerificationResult.Inconclusive, ex.Message);
        }
    }

    /// <summary>
    /// Builds a name of the form database_yyyyMMdd_HHmmss_suffix.zip from the sanitised database
    /// name. Names already used by existing artifacts, taken from the last segment of their remote
    /// paths and compared without regard to case, are avoided by trying _2, _3 and so on. The
    /// search stops once a free name is found or n reaches 1000.
    /// </summary>
    internal static string UniqueArchiveName(
        JobDto job, string database, BackupKind kind, IReadOnlyList<ArtifactDto>? existing, DateTime nowLocal)
    {
        var stem = $"{Paths.SafeFileName(database)}_{nowLocal:yyyyMMdd_HHmmss}_{Suffix(kind)}";
        var taken = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var artifact in existing ?? Array.Empty<ArtifactDto>())
        {
            // Backslashes are converted first so Windows-style and slash-style remote paths both
            // yield their file name.
            var parts = artifact.RemotePath.Replace('\\', '/').Split('/');
            var name = parts[^1];
            if (name.Length > 0)
                taken.Add(name);
        }

        var candidate = stem + ".zip";
        for (var n = 2; taken.Contains(candidate) && n < 1000; n++)
            candidate = $"{stem}_{n}.zip";
        return candidate;
    }

    /// <summary>
    /// Writes an HTML-style recovery page listing the job's catalogued archives to each live
    /// destination and, if enabled, copies the rescue executable beside it. Any failure apart from
    /// a requested cancellation is logged and leaves the backup untouched.
    /// </summary>
    private async Task WriteRecoveryKitAsync(
        JobDto job, List<(DestinationDto Config, IBackupDestination Client)> live, SettingsDto settings, RunProgress progress, CancellationToken ct)
    {
        if (!settings.WriteRecoveryKit)
            return;

        try
        {
            var catalogue = _artifacts.ForJob(job.Id);
            IReadOnlyList<FileManifest.SourceEntry>? sources = null;
            if (job.IsFileJob)
            {
                // For a file job, the source list comes from the cached file list of the newest
                // catalogued artifact; if there is none or it is not cached, sources stays null.
                var latest = catalogue.OrderByDescending(a => a.CreatedUtc).FirstOrDefault();
                if (latest is not null)
                    sources = (await FileIndexCache.LoadAsync(job.Id, FileIndexCache.KeyFor(latest), ct).ConfigureAwait(false))?.Sources;
            }

            var kit = RecoveryKitBuilder.Build(job, catalogue, Environment.MachineName, settings.Version, settings.EncryptArchives, DateTime.UtcNow, sources);
            var page = RecoveryKitRenderer.Render(kit);
            var path = RecoveryKitBuilder.PathFor(job.Id);

            var written = 0;
            foreach (var (_, client) in live)
            {
                // Only writes that report success are counted, so the log line appears only when
                // at least one destination received the kit.
                if (await DestinationSidecar.WriteAsync(client, path, page, progress.Log, ct).ConfigureAwait(false))
                    written++;
            }

            if (written > 0)
                progress.Log(LogLevel.Info, $"Recovery kit written to {written} destination(s) as {path} — " + (job.IsFileJob
                    ? "it lists every archive of this file set, with hashes and how to get the files back without MiriTo."
                    : "it lists every archive in each database's chain, in restore order, with hashes and restore commands."));

            if (settings.CopyRescueToDestinations)
            {
                // The rescue executable is taken from a Rescue folder next to the running
                // application.
                var rescue = Path.Combine(AppContext.BaseDirectory, "Rescue", "mirito-rescue.exe");
                foreach (var (_, client) in live)
                    await DestinationSidecar.CopyRescueAsync(client, rescue, progress.Log, ct).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception ex)
        {
            progress.Log(LogLevel.Warning, "The recovery kit could not be produced (" + Describe(ex) + "). The backup itself is unaffected.");
        }
    }

    /// <summary>
    /// Builds a machine-wide status snapshot of jobs, recent runs, artifacts, drills and next
    /// scheduled times, and writes it as JSON to every live destination that supports listing.
    /// Failures other than a requested cancellation are logged as warnings.
    /// </summary>
    private async Task PublishFleetStatusAsync(
        List<(DestinationDto Config, IBackupDestination Client)> live, SettingsDto settings, RunProgress progress, CancellationToken ct)
    {
        if (!settings.PublishFleetStatus)
            return;

        try
        {
            var allJobs = _jobs.GetAll();
            var status = FleetStatus.Build(
                Environment.MachineName,
                settings.Version,
                allJobs,
                // This run as it stands, not its stored row, which is written without being awaited.
                [.. _runStore.GetHistory(null, 500).Where(r => r.Id != progress.Run.Id), progress.Run],
                [.. allJobs.SelectMany(j => _artifacts.ForJob(j.Id))],
                _drillStore.All(),
                allJobs.ToDictionary(j => j.Id, DateTime? (JobDto j) =>
                {
                    // A disabled job, or one whose schedule has no next occurrence, maps to null;
                    // otherwise its next local time is converted to UTC.
                    if (!j.Enabled)
                        return null;
                    var next = ScheduleCalculator.Next(j.Schedule, DateTime.Now);
                    return next?.WhenLocal.ToUniversalTime();
                }),
                settings.FleetIncludeDatabaseNames,
                DateTime.UtcNow);

            var path = FleetStatus.PathFor(status.MachineName);
            var json = IpcJson.Serialize(status);
            foreach (var (config, client) in live)
            {
                // Destinations that cannot enumerate files are skipped.
                if (ListingSupport.CanEnumerate(config.Kind))
                    await DestinationSidecar.WriteAsync(client, path, json, progress.Log, ct).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception ex)
        {
            progress.Log(LogLevel.Warning, "This machine's fleet status could not be published (" + Describe(ex) + "). The backup itself is unaffected.");
        }
    }

    /// <summary>
    /// Applies the retention plan to each destination in turn and returns true when any deletion
    /// failed for a reason other than immutability.
    /// </summary>
    private async Task<bool> ApplyRetentionAsync(
        JobDto job, List<(DestinationDto Config, IBackupDestination Client)> destinations, RunProgress progress, CancellationToken ct)
    {
        var warned = false;
        foreach (var (config, client) in destinations)
        {
            var stored = _artifacts.ForDestination(config.Id);
            // The plan sees only artifacts catalogued for this destination, along with the job's
            // retention for it and its append-only flag.
            var decisions = RetentionPlanner.Plan(stored, job.RetentionFor(config), config.AppendOnly, DateTime.UtcNow);
            var doomed = decisions.Where(d => !d.Keep).ToList();
            if (doomed.Count == 0)
            {
                progress.Log(LogLevel.Trace, $"{config.DisplayName}: {decisions.Count} archives kept, none expired.");
            }
            else
            {
                foreach (var decision in doomed)
                {
                    ct.ThrowIfCancellationRequested();
                    try
                    {
                        // The remote copy is deleted before the row is marked deleted; if the
                        // delete throws, the row stays as it is and will be planned again next
                        // run.
                        await client.DeleteAsync(decision.Artifact.RemotePath, ct).ConfigureAwait(false);
                        await _artifacts.MarkDeletedAsync(decision.Artifact.Id, ct).ConfigureAwait(false);
                        progress.Log(LogLevel.Trace, $"{config.DisplayName}: removed {Path.GetFileName(decision.Artifact.RemotePath)} ({decision.Reason})");
                    }
                    catch (ImmutableObjectException ex)
                    {
                        // An object still under immutability is expected to resist deletion, so it
                        // is logged at trace level and does not count as a warning.
                        progress.Log(LogLevel.Trace, ex.Message);
                    }
                    catch (Exception ex) when (ex is not OperationCanceledException)
                    {
                        warned = true;
                        progress.Log(LogLevel.Warning, $"{config.DisplayName}: could not remove {Path.GetFileName(decision.Artifact.RemotePath)} — {ex.Message}");
                    }
                }

                progress.Log(LogLevel.Info, $"{config.DisplayName}: {decisions.Count(d => d.Keep)} archives kept, {doomed.Count} expired.");
            }
        }
        return warned;
    }

    /// <summary>
    /// Returns the SHA-256 of the file as 64 lowercase hex characters, reading it sequentially.
    /// </summary>
    public static async Task<string> ComputeSha256Async(string path, CancellationToken ct)
    {
        await using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 65536, FileOptions.SequentialScan);
        var hash = await SHA256.HashDataAsync(stream, ct).ConfigureAwait(false);
        return Convert.ToHexString(hash).ToLowerInvariant();
    }

    /// <summary>
    /// Opens a separate connection with the job's credentials and scripts server-level objects. It
    /// returns null when there is nothing to capture or when capture fails; skipped items are
    /// logged as warnings.
    /// </summary>
    private static async Task<string?> CaptureServerObjectsAsync(JobDto job, string password, RunProgress progress, CancellationToken ct)
    {
        try
        {
            progress.Log(LogLevel.Info, "Capturing server-level objects (logins, roles, linked servers, Agent jobs)");
            await using var connection = new SqlConnection(SqlServerProvider.BuildConnectionString(job.Connection, password, null));
            await connection.OpenAsync(ct).ConfigureAwait(false);
            var captured = await ServerObjectsScripter.CaptureAsync(connection, ct).ConfigureAwait(false);
            if (captured.Empty && captured.Skipped.Count == 0)
            {
                progress.Log(LogLevel.Info, "No server-level objects to capture.");
                return null;
            }

            if (captured.Captured.Count > 0)
                progress.Log(LogLevel.Info, "Captured " + string.Join(", ", captured.Captured) + " to server-objects.sql");
            foreach (var skipped in captured.Skipped)
                progress.Log(LogLevel.Warning, "Not captured: " + skipped);
            return captured.Script;
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception ex)
        {
            progress.Log(LogLevel.Warning, "Server-level objects could not be captured: " + ex.Message);
            return null;
        }
    }

    /// <summary>
    /// Deletes a file if it exists, logging file-system errors at trace level; a null or empty path
    /// does nothing, so it can be called twice on the same path.
    /// </summary>
    private static void TryDelete(string? path, RunProgress progress)
    {
        if (string.IsNullOrEmpty(path))
            return;

        try
        {
            if (File.Exists(path))
                File.Delete(path);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            progress.Log(LogLevel.Trace, "Could not remove " + Path.GetFileName(path) + ": " + ex.Message);
        }
    }

    /// <summary>
    /// Recursively deletes a folder if it exists; only IOException is caught, and it is logged at
    /// trace level.
    /// </summary>
    private static void TryCleanUp(string folder, RunProgress progress)
    {
        try
        {
            if (Directory.Exists(folder))
                Directory.Delete(folder, true);
        }
        catch (IOException ex)
        {
            progress.Log(LogLevel.Trace, "Temp folder left behind: " + ex.Message);
        }
    }

    /// <summary>
    /// Joins the distinct messages down the inner-exception chain, skipping AggregateException
    /// wrappers and stopping at four. For example, an outer "Upload failed" with inner "Timeout"
    /// gives "Upload failed → Timeout". When every message is blank, it gives the exception's type
    /// name instead.
    /// </summary>
    internal static string Describe(Exception ex)
    {
        var messages = new List<string>();
        for (var e = ex; e is not null; e = e.InnerException)
        {
            if (e is AggregateException)
                continue;
            var message = e.Message.Trim();
            if (message.Length > 0 && !messages.Contains(message))
                messages.Add(message);
            if (messages.Count >= 4)
                break;
        }
        return messages.Count != 0 ? string.Join(" → ", messages) : ex.GetType().Name;
    }

    /// <summary>
    /// Full, and any kind not listed, reads as "full".
    /// </summary>
    internal static string Describe(BackupKind kind) => kind switch
    {
        BackupKind.Differential => "differential",
        BackupKind.TransactionLog => "transaction log",
        _ => "full",
    };

    /// <summary>
    /// Used in archive names; as with Describe, any unlisted kind falls back to "full".
    /// </summary>
    internal static string Suffix(BackupKind kind) => kind switch
    {
        BackupKind.Differential => "diff",
        BackupKind.TransactionLog => "log",
        _ => "full",
    };

    /// <summary>
    /// Reports one database's outcome: archive bytes (copied bytes for a mirror), whether anything
    /// warranted a warning, and how many destinations hold the result.
    /// </summary>
    private sealed record DatabaseResult(long ArchiveBytes, bool HadWarning, int StoredOn);
}
