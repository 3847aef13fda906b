using System.Security.Cryptography;
using MiriTo.Contracts;
using MiriTo.Core.Archive;
using MiriTo.Engine.Destinations;
using MiriTo.Core.Storage;
using MiriTo.Core.Util;
using MiriTo.Engine.Chain;
using MiriTo.Engine.Pipeline;

namespace MiriTo.Engine.Files;

/// <summary>
/// Gets a file set's files back out of a backup: a full one, or a differential on top of
/// the full it builds on. Each file is written to a .mirito-partial file first, checked
/// against the SHA-256 the manifest recorded for it, and only then moved into place.
///
/// Restoring to the original location puts them back where they came from, as long as the
/// job still backs that location up; files already there are left alone, kept when newer,
/// restored under a new name or overwritten, as the request says. Restoring into a folder
/// keeps the layout the backup has.
/// </summary>
public sealed class FileRestoreRunner(
    ArtifactStore artifacts,
    SecretStore secrets,
    SettingsStore settingsStore,
    RestoreRunner restores)
{
    /// <summary>
    /// <paramref name="Restored"/> is how many files were written; <paramref name="Kept"/> how
    /// many were left because the same-named file must not be touched.
    /// </summary>
    public sealed record Outcome(int Restored, int Kept, int Failed, long Bytes, ArtifactDto Artifact, int Steps);

    private readonly ArtifactStore _artifacts = artifacts;
    private readonly SecretStore _secrets = secrets;
    private readonly SettingsStore _settingsStore = settingsStore;
    private readonly RestoreRunner _restores = restores;

    const string PartialSuffix = ".mirito-partial";

    public async Task ExecuteAsync(JobDto job, FileRestoreRequestDto request, RunProgress progress, CancellationToken ct) =>
        await RunAsync(job, request, progress, true, null, null, ct).ConfigureAwait(false);

    /// <summary>
    /// <paramref name="finishRun"/> is false when this is one step of a larger restore, so
    /// that step does not close the run; <paramref name="sampleBytes"/> picks a bounded number
    /// of files for the drill. <paramref name="drillFolder"/> is the test disk: everything the
    /// restore produces goes into it, and nothing goes near a live location, whatever the
    /// request asks for.
    /// </summary>
    public async Task<Outcome> RunAsync(JobDto job, FileRestoreRequestDto request, RunProgress progress,
        bool finishRun, long? sampleBytes, string? drillFolder, CancellationToken ct)
    {
        string workFolder = "";
        var readers = new List<ZipArchiveReader>();
        try
        {
            if (!job.IsFileJob)
                throw new InvalidOperationException($"\"{job.Name}\" backs up databases, not files.");

            // A mirror keeps its files as ordinary files on the destination, in the folder
            // its job is named for. That is what it is for — the other half can open them
            // with an ordinary program. The one case that wants MiriTo is a file the mirror
            // has since replaced or removed, and that one is the recycle folder on that half.
            // Saying this, rather than going on to find no backup, is the difference between
            // a clear answer and a message that sounds like the backup was lost.
            if (job.Files.IsMirror && Choose(job, new FileRestoreRequestDto()) == null)
                throw new InvalidOperationException(
                    $"\"{job.Name}\" is a mirror: its files are on the destination as ordinary files, in the folder {job.Files.Name}. " +
                    "Copy back what you need from there, or from its _mirito-recycle folder for a file " +
                    "the mirror has since replaced or removed.");

            var target = drillFolder ?? ValidateTarget(request);
            var artifact = Choose(job, request) ?? throw new InvalidOperationException(
                $"No backup of \"{job.Files.Name}\" was found to restore from.");

            // The chain this differential builds on.
            var chain = BackupChainResolver.BuildFromArtifact(_artifacts.ForJob(job.Id), artifact);
            if (!chain.IsComplete || chain.Steps.Count == 0)
                throw new InvalidOperationException(chain.Problem.Length > 0 ? chain.Problem
                    : "The full backup this differential builds on is no longer catalogued, so it cannot be restored.");

            // The full is named only when the chain has more than one link.
            progress.Log(LogLevel.Info,
                $"Restoring from the {BackupRunner.Describe(artifact.Kind)} backup of {artifact.CreatedUtc.ToLocalTime():g}" +
                (chain.Steps.Count <= 1 ? "" : $" and the full of {chain.Steps[0].CreatedUtc.ToLocalTime():g}") +
                (drillFolder != null ? "" : request.ToOriginalLocation ? " to the original locations" : $" into {target}"));

            var settings = _settingsStore.Get();
            workFolder = Path.Combine(Path.IsPathFullyQualified(settings.TempFolder) ? settings.TempFolder : Paths.TempFolder,
                $"restore-{progress.Run.Id}");
            Directory.CreateDirectory(workFolder);

            // Each link in the chain: passwords differ if the archives were sealed at
            // different times, so each is tried on its own and the one that opened wins.
            string? basePassword = null, tipPassword = null;
            FileManifest? manifest = null;
            for (var i = 0; i < chain.Steps.Count; i++)
            {
                // The chain's reads share 2–40% of the bar, split evenly by step: with two steps
                // the full takes 2–21% and the differential 21–40%. Integer division keeps each
                // step's end equal to the next step's start.
                var (link, candidates) = await OpenAsync(job, chain.Steps[i], workFolder, progress,
                    2 + i * 38 / chain.Steps.Count, 2 + (i + 1) * 38 / chain.Steps.Count,
                    sampleBytes != null, ct).ConfigureAwait(false);
                readers.Add(link);

                var (links, password) = await OpenManifestAsync(link, candidates, ct).ConfigureAwait(false);
                // Only the last link's manifest is kept, because it lists every file and marks
                // which ones live in the full. The full contributes only the password that opened
                // it.
                if (i == chain.Steps.Count - 1) { manifest = links; tipPassword = password; }
                else basePassword = password;
            }
            var tip = readers[^1];
            // A lone full is the tip itself, so the base reader is set only when the chain has two
            // or more links.
            var baseReader = readers.Count > 1 ? readers[0] : null;

            var files = Select(manifest!, request.Include);
            if (sampleBytes is { } budget)
                files = Sample(files, budget, progress.Run.Id);

            if (files.Count == 0)
                throw new InvalidOperationException(request.Include.Count == 0
                    ? "The backup holds no files."
                    : "Nothing in the backup matches what was asked for: " + string.Join(", ", request.Include));

            // This is checked up front, rather than letting each base file fail separately.
            if (files.Any(f => f.InBase) && baseReader == null)
                throw new InvalidDataException("This differential names files in its full backup, but the full could not be found.");

            using var shares = request.ToOriginalLocation && drillFolder == null
                ? FileSetScanner.ConnectShares(job.Files, _secrets.Get("job", job.Id, "share-password"), (l, m) => progress.Log(l, m))
                : null;

            // The floor of 1 keeps the percentage below from dividing by zero when every selected
            // file is empty.
            var totalBytes = Math.Max(1, files.Sum(f => f.Size));
            long done = 0;
            int restored = 0, kept = 0, failed = 0;
            // A drill writes only into its own folder, and its files get no permissions.
            var permissions = request.RestorePermissions && drillFolder == null
                && manifest!.Permissions is { Count: > 0 };
            var written = new List<(string Path, string Root, FileManifest.FileEntry File)>();
            var tipEntries = FileArchiveVerifier.EntriesByName(tip);
            var baseEntries = baseReader == null ? null : FileArchiveVerifier.EntriesByName(baseReader);
            // A drill places every file under its own folder, whatever the request says about the
            // original location.
            var placement = drillFolder != null ? new FileRestoreRequestDto { TargetFolder = drillFolder } : request;
            // What the job backs up now, so that nothing is written back over a location it
            // no longer backs up — even when the manifest being restored from still names
            // one from before the job changed.
            var configuredSources = job.Files.Sources;
            foreach (var file in files)
            {
                ct.ThrowIfCancellationRequested();
                // An entry with no safe destination counts as failed, and the rest of the restore
                // goes on.
                var destination = DestinationFor(manifest!, file.Entry, placement, target, configuredSources, out var root, out var problem);
                if (destination == null)
                {
                    failed++;
                    progress.Log(LogLevel.Warning, $"{file.Entry}: not restored — {problem ?? "it has nowhere safe to go"}.");
                    continue;
                }

                var (link, map, pass) = file.InBase
                    ? (baseReader, baseEntries, basePassword)
                    : (tip, tipEntries, tipPassword);

                if (link == null || map == null || !map.TryGetValue(file.Entry, out var entry))
                {
                    failed++;
                    progress.Log(LogLevel.Warning, $"{file.Entry}: not restored — it is not in the backup it is listed in.");
                    continue;
                }

                try
                {
                    var path = await RestoreOneAsync(link, entry, file, pass, destination, root, request.Conflicts, ct).ConfigureAwait(false);
                    if (path == null) kept++;
                    else
                    {
                        restored++;
                        // Paths are collected only when permissions will be applied to them
                        // afterwards.
                        if (permissions) written.Add((path, root, file));
                    }
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException)
                {
                    failed++;
                    progress.Log(LogLevel.Warning, $"{destination}: not restored — {ex.Message.Trim()}");
                }

                // Kept and failed files count too, so the bar reaches 95% and Bytes covers
                // everything that was looked at, not just what was written.
                done += file.Size;
                // File writing fills 40–95%. For example, 300 of 1,000 bytes gives 40 + 55 * 300 /
                // 1000 = 56. The multiply is done in long so large byte counts don't overflow int.
                progress.SetPercent(40 + (int)(55L * done / totalBytes));
            }

            // Empty folders are recreated too. Skipped for a drill — a drill proves the
            // files, and a folder of zero bytes proves nothing.
            if (drillFolder == null)
                foreach (var folder in manifest!.Folders.Where(f => Selected(f, IncludeFor(manifest, request.Include))))
                {
                    // Uses the request rather than the drill placement. That is fine here because
                    // this loop never runs for a drill.
                    var destination = DestinationFor(manifest, folder, request, target, configuredSources, out var root, out _);
                    if (destination == null)
                        continue;
                    var link = LinkProblem(root, destination);
                    if (link != null)
                    {
                        failed++;
                        progress.Log(LogLevel.Warning, $"{destination}: not restored — {link}.");
                        continue;
                    }
                    try { Directory.CreateDirectory(destination); }
                    catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                    {
                        failed++;
                        progress.Log(LogLevel.Warning, $"{destination}: not restored — {ex.Message.Trim()}");
                    }
                }

            // Permissions go on after everything else in the restore: laying one on a folder
            // can shut the very next write out of it, so the files go in while their folders
            // are still writeable.
            if (permissions)
            {
                progress.Log(LogLevel.Info, "Restoring permissions");
                var applier = ApplyPermissions(manifest!, written, request, target, configuredSources, ct);
                var summary = applier.Summary();
                if (summary != null)
                    progress.Log(applier.Failed > 0 ? LogLevel.Warning : LogLevel.Info, summary);
            }
            else if (request.RestorePermissions && drillFolder == null)
                progress.Log(LogLevel.Info,
                    "This backup holds no permissions (it was made before 4.11.2, or they could not be read), " +
                    "so the files have the permissions of the folders they were restored into.");

            var message = $"{restored:N0} file{(restored == 1 ? "" : "s")} restored" +
                (kept > 0 ? $", {kept:N0} left as they were because they already exist" : "") +
                (failed > 0 ? $", {failed:N0} could not be restored (listed above)" : "") + ".";

            if (finishRun)
            {
                progress.SetPercent(100);
                progress.Complete(failed > 0 ? RunStatus.Warning : RunStatus.Succeeded);
                progress.Log(failed > 0 ? LogLevel.Warning : LogLevel.Success, message);
            }
            else
                progress.Log(LogLevel.Info, message);

            return new Outcome(restored, kept, failed, done, artifact, chain.Steps.Count);
        }
        catch (OperationCanceledException)
        {
            if (finishRun)
            {
                progress.Complete(RunStatus.Cancelled);
                // Partial files are removed by RestoreOneAsync, so cancelling leaves only whole
                // files behind.
                progress.Log(LogLevel.Warning, "Restore cancelled. Files already restored stay; none is left half-written.");
            }
            throw;
        }
        catch (Exception ex)
        {
            if (finishRun)
            {
                progress.Complete(RunStatus.Failed);
                progress.Log(LogLevel.Error, $"FAILED: {ex.Message}");
            }
            throw;
        }
        finally
        {
            foreach (var link in readers) link.Dispose();
            // An empty workFolder means the failure came before the folder was created, so there
            // is nothing to delete.
            try { if (workFolder.Length > 0 && Directory.Exists(workFolder)) Directory.Delete(workFolder, true); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        }
    }

    /// <summary>
    /// The file manifest of a file backup — for browsing the backup without restoring anything.
    /// </summary>
    public async Task<FileManifest> ManifestForAsync(JobDto job, string? artifactId, CancellationToken ct,
        RunProgress? progress = null)
    {
        if (!job.IsFileJob)
            throw new InvalidOperationException($"\"{job.Name}\" backs up databases, not files.");

        var artifact = Choose(job, new FileRestoreRequestDto { ArtifactId = artifactId })
            ?? throw new InvalidOperationException($"No backup of \"{job.Files.Name}\" was found.");

        // Reading the whole backup back is slow to do twice for the same backup, and it
        // happens on a browse.
        if (await FileIndexCache.LoadAsync(job.Id, FileIndexCache.KeyFor(artifact), ct).ConfigureAwait(false) is { } cached)
            return cached;

        var settings = _settingsStore.Get();
        var workFolder = Path.Combine(Path.IsPathFullyQualified(settings.TempFolder) ? settings.TempFolder : Paths.TempFolder,
            $"browse-{Guid.NewGuid():N}");
        Directory.CreateDirectory(workFolder);
        try
        {
            // A browse is not a restore: it opens this one backup, without its chain.
            progress ??= new RunProgress(new RunDto { Id = "browse", JobId = job.Id });
            // A browse reads in place when the destination allows ranged reads, instead of
            // downloading the whole archive.
            var (reader, passwords) = await OpenAsync(job, artifact, workFolder, progress, 0, 100, true, ct).ConfigureAwait(false);
            using (reader)
            {
                var (manifest, _) = await OpenManifestAsync(reader, passwords, ct).ConfigureAwait(false);

                // The next browse of the same backup comes off disk.
                await FileIndexCache.SaveAsync(job.Id, FileIndexCache.KeyFor(artifact), manifest, ct).ConfigureAwait(false);
                return manifest;
            }
        }
        finally
        {
            try { Directory.Delete(workFolder, true); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        }
    }

    /// <summary>
    /// Gets and opens one file backup: downloads it, or reads it where it lies when that
    /// destination supports ranged reads — so a browse of a cold backup does not wait for
    /// the whole archive to arrive. The reader owns the connection in that case.
    /// </summary>
    private async Task<(ZipArchiveReader Reader, List<string> Passwords)> OpenAsync(
        JobDto job, ArtifactDto artifact, string workFolder, RunProgress progress, int fromPercent, int toPercent, bool inPlace, CancellationToken ct)
    {
        var remoteName = Path.GetFileName(artifact.RemotePath);
        var tempPath = Path.Combine(workFolder, remoteName);

        var (destination, sink) = await _restores.OpenSourceAsync(job, artifact, ct).ConfigureAwait(false);

        if (inPlace && sink is IRangeReadableDestination readable)
        {
            Stream? stream = null;
            ZipArchiveReader reader;
            try
            {
                progress.Log(LogLevel.Info, $"Reading {remoteName} in place on {destination.DisplayName}");
                stream = await readable.OpenReadAsync(artifact.RemotePath, ct).ConfigureAwait(false);

                if (artifact.SizeBytes > 0 && stream.Length != artifact.SizeBytes)
                    throw new InvalidDataException(
                        $"{remoteName} on {destination.DisplayName} is {stream.Length:N0} bytes, and the backup " +
                        $"MiriTo uploaded was {artifact.SizeBytes:N0} — it is not the same file, so it was not read.");

                // From here the reader owns both the stream and the connection, and disposing it
                // releases them.
                reader = new ZipArchiveReader(new ConnectionOwningStream(stream, sink), false);
            }
            catch
            {
                // No reader exists yet to own them, so the stream and connection are released
                // here.
                if (stream != null) await stream.DisposeAsync().ConfigureAwait(false);
                await sink.DisposeAsync();
                throw;
            }

            string inPlacePassword;
            try
            {
                inPlacePassword = await _settingsStore.GetOrCreateArchivePasswordAsync(ct).ConfigureAwait(false);
            }
            catch
            {
                // The reader now owns the stream and connection, so disposing it is enough.
                reader.Dispose();
                throw;
            }

            var inPlacePasswords = artifact.Encrypted
                ? _restores.PasswordsFor(inPlacePassword, artifact, destination)
                : new List<string> { null! };
            // Checked before the reader is returned. On refusal RefusePlanted disposes the reader
            // itself.
            RefusePlanted(reader, artifact);
            return (reader, inPlacePasswords);
        }

        List<string> passwords;
        try
        {
            progress.Log(LogLevel.Info, $"Downloading {remoteName} from {destination.DisplayName} ({ByteSize.Format(artifact.SizeBytes)})");
            await sink.DownloadAsync(artifact.RemotePath, tempPath, progress.Slice(artifact.SizeBytes, fromPercent, toPercent), ct).ConfigureAwait(false);
            var password = await _settingsStore.GetOrCreateArchivePasswordAsync(ct).ConfigureAwait(false);
            passwords = artifact.Encrypted
                ? _restores.PasswordsFor(password, artifact, destination)
                : new List<string> { null! };
        }
        finally
        {
            // The connection is released whether or not the download worked. The downloaded copy
            // is read from the work folder afterwards.
            await sink.DisposeAsync();
        }

        var checksum = await BackupRunner.ComputeSha256Async(tempPath, ct).ConfigureAwait(false);
        // An artifact with no recorded checksum is not checked.
        if (!string.IsNullOrEmpty(artifact.Sha256) && !checksum.Equals(artifact.Sha256, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException($"Checksum mismatch on {remoteName} — the copy on the destination is not what MiriTo uploaded.");

        var opened = ZipArchiveReader.OpenFile(tempPath);
        RefusePlanted(opened, artifact);
        return (opened, passwords);
    }

    /// <summary>
    /// The archive is recorded as encrypted yet one of its files is not. A real backup never
    /// has this shape; an unencrypted file in an encrypted archive is a planted one. The
    /// restore refuses instead of extracting it.
    /// </summary>
    static void RefusePlanted(ZipArchiveReader reader, ArtifactDto artifact)
    {
        if (!artifact.Encrypted) return;
        var clear = reader.Entries.FirstOrDefault(e => !e.Encrypted);
        if (clear != null)
        {
            reader.Dispose();
            throw new InvalidDataException(
                $"This backup is recorded as encrypted, but '{clear.Name}' inside it is not. It was not restored: " +
                "an unencrypted file in an encrypted backup is what a planted archive looks like.");
        }
    }

    /// <summary>
    /// A random sample of files covering about <paramref name="budget"/> bytes, for the
    /// drill. The seed is the run, so the same run always samples the same files.
    /// </summary>
    internal static List<FileManifest.FileEntry> Sample(List<FileManifest.FileEntry> files, long budget, string seed)
    {
        // Returns the caller's own list, not a copy, when everything fits.
        if (files.Sum(f => f.Size) <= budget) return files;

        var rng = new Random(StableHash(seed));
        var picked = new List<FileManifest.FileEntry>();
        long total = 0;
        // The shuffle order is fixed by the seed, so the same run id always picks the same files.
        foreach (var file in files.OrderBy(_ => rng.Next()))
        {
            // The first file is always taken, even if it alone is over budget, so a sample is
            // never empty. A later file that doesn't fit is skipped, but smaller ones after it are
            // still tried.
            if (total + file.Size > budget && picked.Count > 0) continue;
            picked.Add(file);
            total += file.Size;
        }

        // A differential sample must still exercise the chain's base, or it proves less
        // than the drill it is standing in for.
        if (files.Any(f => f.InBase) && !picked.Any(f => f.InBase))
            picked.Add(files.Where(f => f.InBase).MinBy(f => f.Size)!);
        if (files.Any(f => !f.InBase) && !picked.Any(f => !f.InBase))
            picked.Add(files.Where(f => !f.InBase).MinBy(f => f.Size)!);
        return picked;
    }

    static int StableHash(string text)
    {
        unchecked
        {
            int h = 17;
            // string.GetHashCode is randomised per process in .NET, so this hand-rolled hash keeps
            // a run's sample the same across restarts. For "ab": 17 * 31 + 97 = 624, then 624 * 31
            // + 98 = 19442. Overflow wraps on purpose.
            foreach (var ch in text) h = h * 31 + ch;
            return h;
        }
    }

    /// <summary>
    /// The folder a restore writes under, or "" for restoring to the locations the
    /// files came from.
    /// </summary>
    public static string ValidateTarget(FileRestoreRequestDto request)
    {
        if (request.ToOriginalLocation) return "";

        var target = request.TargetFolder.Trim().Trim('"');
        if (target.Length == 0 || !Path.IsPathFullyQualified(target))
            throw new InvalidOperationException("Choose the folder to restore into, as a full path such as D:\\Restored.");

        var full = Path.GetFullPath(target).TrimEnd('\\', Path.DirectorySeparatorChar);
        var protectedRoot = Path.GetFullPath(Paths.Root).TrimEnd('\\', Path.DirectorySeparatorChar);
        // The prefix includes a backslash so that a sibling folder whose name merely starts the
        // same is not refused.
        if (full.Equals(protectedRoot, StringComparison.OrdinalIgnoreCase)
            || full.StartsWith(protectedRoot + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("Files cannot be restored into MiriTo's own data folder. Choose another folder.");

        return full;
    }

    /// <summary>
    /// The backup to restore from: the one asked for, or the job's own newest full or
    /// differential backup.
    /// </summary>
    ArtifactDto? Choose(JobDto job, FileRestoreRequestDto request)
    {
        var backups = _artifacts.ForDatabase(job.Id, job.Files.Name);
        // An explicitly named backup is returned whatever its kind. Only the automatic pick is
        // limited to full and differential backups.
        if (!string.IsNullOrEmpty(request.ArtifactId))
            return backups.FirstOrDefault(a => a.Id == request.ArtifactId);
        return backups
            .Where(a => a.Kind is BackupKind.Full or BackupKind.Differential)
            .OrderByDescending(a => a.CreatedUtc)
            .FirstOrDefault();
    }

    private static async Task<(FileManifest Manifest, string Password)> OpenManifestAsync(
        ZipArchiveReader reader, IReadOnlyList<string?> passwords, CancellationToken ct)
    {
        Exception? last = null;
        foreach (var password in passwords)
            try { return (await FileArchiveVerifier.ReadManifestAsync(reader, password, ct).ConfigureAwait(false), password!); }
            catch (WrongArchivePasswordException ex) { last = ex; }
        throw new CryptographicException(
            "None of the archive passwords on this machine opens this backup. If it was made by another installation, import it with Find backups and enter that installation's password.", last);
    }

    /// <summary>
    /// The files that match the selection — the whole backup when nothing is named.
    /// Selection works on the manifest's Entry; a folder selects everything under it, and a
    /// selection with "*" or "?" is a pattern.
    /// </summary>
    internal static List<FileManifest.FileEntry> Select(FileManifest manifest, IReadOnlyList<string> include)
    {
        var wanted = IncludeFor(manifest, include);
        return manifest.Files.Where(f => Selected(f.Entry, wanted)).ToList();
    }

    /// <summary>
    /// The selection as it names files in the archive itself — what the manifest's own
    /// names are. A selection taken off the browse screen is in the original paths.
    /// </summary>
    internal static IReadOnlyList<string> IncludeFor(FileManifest manifest, IReadOnlyList<string> include)
    {
        // An empty selection means the whole backup and is passed through unchanged.
        if (include.Count == 0) return include;
        return [.. include.Select(manifest.ToEntryPath)];
    }

    internal static bool Selected(string entry, IReadOnlyList<string> include)
    {
        if (include.Count == 0) return true;
        foreach (var raw in include)
        {
            // Backslashes and outer slashes are normalised to match the manifest's "/"-separated
            // entries. A blank selection line is ignored rather than matching everything.
            var pattern = raw.Trim().Replace('\\', '/').Trim('/');
            if (pattern.Length == 0) continue;

            if (pattern.IndexOfAny(['*', '?']) < 0)
            {
                // A folder selects itself and everything under it.
                if (entry.Equals(pattern, StringComparison.OrdinalIgnoreCase)
                    || entry.StartsWith(pattern + "/", StringComparison.OrdinalIgnoreCase))
                    return true;
                continue;
            }

            var regex = FileSelection.ToRegex(pattern);
            // A pattern that matches a folder selects what is in it as well.
            for (var at = (string?)entry; !string.IsNullOrEmpty(at); at = Parent(at))
                if (regex.IsMatch(at)) return true;
        }
        return false;
    }

    private static string? Parent(string path)
    {
        var slash = path.LastIndexOf('/');
        return slash < 0 ? null : path[..slash];
    }

    /// <summary>
    /// Where a backup entry lands: the original location recorded in the manifest, or a
    /// path inside the restore folder built from the entry's name.
    /// </summary>
    internal static string? DestinationFor(FileManifest manifest, string entry,
        FileRestoreRequestDto request, string target, IEnumerable<string> configuredSources)
        => DestinationFor(manifest, entry, request, target, configuredSources, out _, out _);

    /// <summary>
    /// Where a backup entry lands, and where that path begins — the root the link check is
    /// stopped at. Restoring in place, that is the folder the entry came from.
    /// </summary>
    internal static string? DestinationFor(FileManifest manifest, string entry,
        FileRestoreRequestDto request, string target, IEnumerable<string> configuredSources,
        out string root, out string? problem)
    {
        root = target;
        problem = null;

        // A name that is not a safe path is refused before it goes anywhere.
        if (!FileManifest.IsSafeEntry(entry))
        {
            problem = "its name in the backup is not a safe path (an empty, \".\" or \"..\" part, a drive, or a device name)";
            return null;
        }

        if (request.ToOriginalLocation)
        {
            var source = manifest.SourceOf(entry);
            if (source == null)
            {
                problem = "the backup's file list names no source it came from";
                return null;
            }

            // The manifest records where a set came from; the job decides which of those
            // still exist, and a file is not written back to a location the job no longer
            // backs up — however old this backup is. The paths are compared by SourceKey,
            // so another spelling of the same folder still matches.
            var here = SourceKey(source.Path);
            if (here == null || !configuredSources.Select(SourceKey).Contains(here, StringComparer.OrdinalIgnoreCase))
            {
                problem = $"it came from {source.Path}, which is not one of this job's sources now, so it is not written back there. Restore it into a folder instead.";
                return null;
            }

            var original = manifest.OriginalPathOf(entry);
            if (original == null)
            {
                problem = $"its name in the backup does not resolve to a path inside {source.Path}";
                return null;
            }

            // The root is the source itself, or for a single file the folder it is in.
            root = source.IsFile ? Path.GetDirectoryName(Path.GetFullPath(source.Path)) ?? source.Path : source.Path;
            return original;
        }

        // The trailing backslash is part of the prefix test, so a path in D:\Restored2 is not
        // taken as being inside D:\Restored.
        var build = target.TrimEnd('\\', Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        string[] parts = [build, .. entry.Split('/')];
        var full = Path.GetFullPath(Path.Combine(parts));
        // GetFullPath has already collapsed any "..", so this check catches an entry that climbs
        // out of the chosen folder.
        if (full.StartsWith(target.TrimEnd('\\', Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
            return full;
        problem = "its name in the backup does not resolve to a path inside the folder chosen";
        return null;
    }

    /// <summary>
    /// How a source path compares with another: its full path without a trailing backslash,
    /// or null when it is not a usable path. A bare drive such as "C:" is taken as its root.
    /// </summary>
    internal static string? SourceKey(string path)
    {
        var trimmed = path.Trim().Trim('"');
        if (trimmed.Length == 0) return null;

        // On its own, "C:" means the current folder on that drive. The backslash turns it into the
        // drive's root.
        if (trimmed.Length == 2 && trimmed[1] == ':') trimmed += '\\';
        try { return OperatingSystem.IsWindows() ? Path.GetFullPath(trimmed).TrimEnd('\\') : Path.TrimEndingDirectorySeparator(Path.GetFullPath(trimmed)); }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
        { return null; }
    }

    /// <summary>
    /// The first link between a restore's root and what it would write there — null when
    /// the path is clear back to the root.
    /// </summary>
    private static string? LinkProblem(string root, string path)
    {
        var found = ReparsePoints.FirstLinkBetween(root, path, false);
        return found == null ? null : $"{found} is a link to another location";
    }

    // --------------------------------------------------------------------- permissions

    /// <summary>
    /// Puts back the permissions the manifest recorded for what was written: each file's own,
    /// then each selected folder's own, from the top down. A path with a link between it and
    /// its root is refused rather than changed.
    /// </summary>
    static FilePermissions.Applier ApplyPermissions(FileManifest manifest,
        List<(string Path, string Root, FileManifest.FileEntry File)> written,
        FileRestoreRequestDto request, string target, IReadOnlyList<string> configuredSources, CancellationToken ct)
    {
        using var applier = new FilePermissions.Applier();
        var wanted = IncludeFor(manifest, request.Include);

        foreach (var (path, root, file) in written)
        {
            ct.ThrowIfCancellationRequested();
            var recorded = manifest.PermissionAt(file.Permissions);
            if (recorded == null) continue;

            // The same rule the files were written to: no link between the root and the
            // path is followed.
            var link = LinkProblem(root, path);
            if (link != null) applier.Refuse(path, link);
            else applier.Apply(path, false, recorded);
        }

        // Folders go in order of depth, fewest slashes first. For example, "a" (0) is done before
        // "a/b" (1), so a parent's permissions are applied before its children's.
        foreach (var (entry, index) in (manifest.FolderPermissions ?? new Dictionary<string, int>()).OrderBy(f => f.Key.Count(c => c == '/')))
        {
            ct.ThrowIfCancellationRequested();
            if (!Selected(entry, wanted)) continue;
            var recorded = manifest.PermissionAt(index);
            if (recorded == null) continue;

            var folder = DestinationFor(manifest, entry, request, target, configuredSources, out var root, out _);
            if (folder == null || !Directory.Exists(folder)) continue;

            var link = LinkProblem(root, folder);
            if (link != null) applier.Refuse(folder, link);
            else applier.Apply(folder, true, recorded);
        }
        return applier;
    }

    static async Task<string?> RestoreOneAsync(ZipArchiveReader reader, ZipEntryInfo entry, FileManifest.FileEntry file,
        string? password, string destination, string root, FileConflictMode conflicts, CancellationToken ct)
    {
        var link = LinkProblem(root, destination);
        // Thrown as IOException, so the caller counts it as one failed file and the restore goes
        // on.
        if (link != null) throw new IOException(link);

        var finalPath = destination;
        if (File.Exists(destination))
        {
            switch (conflicts)
            {
                case FileConflictMode.Skip:
                    return null;
                // If the existing file is older, this guard fails and the switch falls to default,
                // so the backup's copy overwrites it. An existing file with the same or a newer
                // time is kept.
                case FileConflictMode.OverwriteIfOlder when File.GetLastWriteTimeUtc(destination) >= file.ModifiedUtc:
                    return null;
                case FileConflictMode.KeepBoth:
                    finalPath = FreeName(destination);
                    // The free name is checked again, since it is a different path from the one
                    // checked above.
                    var path = LinkProblem(root, finalPath);
                    if (path != null) throw new IOException(path);
                    break;
                default:
                    // Overwrite: the archive's copy wins.
                    break;
            }
        }

        Directory.CreateDirectory(Path.GetDirectoryName(finalPath)!);

        var partial = finalPath + PartialSuffix;
        try
        {
            await using (var output = new FileStream(partial, FileMode.Create, FileAccess.Write, FileShare.None, 65536, FileOptions.Asynchronous))
            {
                // Hashed on the way out, and compared with what the manifest recorded.
                await using var hashing = new FileArchiveVerifier.HashingSink();
                await reader.ExtractAsync(entry, password, new TeeStream(output, hashing), null, ct).ConfigureAwait(false);

                // Length and hash are both checked. The comparison ignores case, so upper- or
                // lower-case hex in the manifest both match.
                if (hashing.Length != file.Size || !hashing.Hex().Equals(file.Sha256, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidDataException("the copy in the backup does not match its recorded SHA-256");
            }

            // A read-only file already there would refuse the move over it.
            if (File.Exists(finalPath))
                File.SetAttributes(finalPath, File.GetAttributes(finalPath) & ~FileAttributes.ReadOnly);
            // The file only appears under its real name after it has passed the hash check.
            File.Move(partial, finalPath, overwrite: true);
            File.SetLastWriteTimeUtc(finalPath, file.ModifiedUtc);

            // Restored after the content — setting the attributes first would leave the
            // file read-only and the write above would fail.
            var attributes = (FileAttributes)(file.Attributes & (int)(FileAttributes.Hidden | FileAttributes.ReadOnly | FileAttributes.Archive));
            if (attributes != 0) File.SetAttributes(finalPath, File.GetAttributes(finalPath) | attributes);
            return finalPath;
        }
        finally
        {
            // Any failure, including cancellation or a hash mismatch, removes the partial file.
            // After a successful move there is nothing left here to delete.
            if (File.Exists(partial)) File.Delete(partial);
        }
    }

    internal static string FreeName(string path)
    {
        var folder = Path.GetDirectoryName(path)!;
        var name = Path.GetFileNameWithoutExtension(path);
        var extension = Path.GetExtension(path);
        for (var n = 1; ; n++)
        {
            // Tries "name (restored).ext", then "name (restored 2).ext", "name (restored 3).ext",
            // and so on, until one is free.
            var candidate = Path.Combine(folder, $"{name} (restored{(n == 1 ? "" : " " + n)}){extension}");
            if (!File.Exists(candidate)) return candidate;
        }
    }

    /// <summary>Writes to two streams — the file being restored, and the hash of what was written.</summary>
    sealed class TeeStream(Stream first, Stream second) : Stream
    {
        private readonly Stream _first = first, _second = second;

        public override void Write(byte[] buffer, int offset, int count)
        {
            _first.Write(buffer, offset, count);
            _second.Write(buffer, offset, count);
        }

        public override async ValueTask WriteAsync(ReadOnlyMemory<byte> buffer, CancellationToken ct = default)
        {
            await _first.WriteAsync(buffer, ct).ConfigureAwait(false);
            await _second.WriteAsync(buffer, ct).ConfigureAwait(false);
        }

        public override Task WriteAsync(byte[] buffer, int offset, int count, CancellationToken ct) =>
            WriteAsync(buffer.AsMemory(offset, count), ct).AsTask();

        public override void Flush() => _first.Flush();
        public override Task FlushAsync(CancellationToken ct) => _first.FlushAsync(ct);

        public override bool CanRead => false;
        public override bool CanSeek => false;
        public override bool CanWrite => true;
        public override long Length => throw new NotSupportedException();
        public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
        public override int Read(byte[] buffer, int offset, int count) => throw new NotSupportedException();
        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();
    }
}
