using MiriTo.Contracts;
using MiriTo.Core.Archive;
using MiriTo.Core.Util;
using MiriTo.Core.Storage;
using MiriTo.Engine.Chain;
using MiriTo.Engine.Destinations;

namespace MiriTo.Engine.Pipeline;

/// <summary>
/// Brings a backup back onto a database.
/// </summary>
public sealed partial class RestoreRunner
{
    private readonly ArtifactStore _artifacts;
    private readonly SecretStore _secrets;
    private readonly SettingsStore _settingsStore;

    public RestoreRunner(ArtifactStore artifacts, SecretStore secrets, SettingsStore settingsStore)
    {
        _artifacts = artifacts;
        _secrets = secrets;
        _settingsStore = settingsStore;
    }

    /// <summary>A restore as one step of a drill: the drill, not the restore, decides how the run ends.</summary>
    public Task ExecuteAsync(JobDto job, RestoreRequestDto request, RunProgress progress, CancellationToken ct) => ExecuteAsync(job, request, progress, false, ct);

    /// <summary>
    /// the folder a restore works in: a folder of its own inside the job's staging path, so two
    /// restores of one job do not write over each other's files. While no staging path is set, or the
    /// run has no id, it is the shared work folder.
    /// </summary>
    internal static string RestoreFolderFor(string? stagingPath, string workFolder, string? runId)
    {
        // Trailing separators are removed so a path of only slashes counts as unset.
        var chosen = (stagingPath ?? "").Trim().TrimEnd('\\', '/');
        if (chosen.Length == 0) return workFolder;
        var id = (runId ?? "").Trim();
        // With the run id "42", the folder is staging\restore-42.
        return id.Length == 0 ? workFolder : Path.Combine(chosen, "restore-" + id);
    }

    /// <summary>
    /// the chain to restore: the one ending in the backup the request names, while that backup is
    /// still in the index, otherwise the database's chain at the requested point in time (now, when
    /// none is given).
    /// </summary>
    public RestoreChainDto ResolveChain(IReadOnlyList<ArtifactDto> catalogue, RestoreRequestDto request)
    {
        if (!string.IsNullOrEmpty(request.ArtifactId))
        {
            // An id no longer in the catalogue falls through to the point-in-time lookup, not to
            // an error.
            var chosen = catalogue.FirstOrDefault(a => a.Id == request.ArtifactId);
            if (chosen is not null) return BackupChainResolver.BuildFromArtifact(catalogue, chosen);
        }
        // Without a point in time the latest chain as of now is used.
        return BackupChainResolver.Build(catalogue, request.DatabaseName, request.PointInTimeUtc ?? DateTime.UtcNow);
    }

    /// <summary>
    /// connects to the destination holding the backup - the one it was recorded on when that is still
    /// enabled, otherwise the first enabled destination of the job.
    /// </summary>
    internal async Task<(DestinationDto Destination, IBackupDestination Client)> OpenSourceAsync(JobDto job, ArtifactDto artifact, CancellationToken ct)
    {
        // The destination the backup was recorded on sorts first, then kinds 0 to 2 by value, and
        // every other kind last.
        var candidates = job.Destinations
            .Where(d => d.Enabled)
            .OrderBy(d => d.Id == artifact.DestinationId ? 0 : 1)
            .ThenBy(d => (int)d.Kind is >= 0 and <= 2 ? (int)d.Kind : 3)
            .ToList();
        // The recorded destination is taken even when other enabled ones sort ahead by kind;
        // without it the first in sort order is used.
        var preferred = candidates.FirstOrDefault(d => d.Id == artifact.DestinationId) ?? candidates.FirstOrDefault();
        // Throws when the job has no enabled destination.
        if (preferred is null) throw new InvalidOperationException("This job has no destination to restore from.");

        // The secret is looked up by the chosen destination's id, which may differ from the one
        // the backup was recorded on.
        var client = DestinationFactory.Create(preferred, _secrets.Get("dest", preferred.Id, "secret"));
        await client.ConnectAsync(ct).ConfigureAwait(false);
        return (preferred, client);
    }

    /// <summary>
    /// the variables a restore's commands run with: the job, the database the restore writes to, the
    /// database the backup was taken from, the server and the restore mode, and the restore's outcome
    /// once it is known.
    /// </summary>
    internal static Dictionary<string, string> CommandEnvironment(JobDto job, RestoreRequestDto request, string target, ConnectionDto restoreConnection, string? outcome)
    {
        // The target can differ from the source database when a restore writes under a new name.
        var environment = new Dictionary<string, string>
        {
            ["MIRITO_JOB"] = job.Name,
            ["MIRITO_DATABASE"] = target,
            ["MIRITO_SOURCE_DATABASE"] = request.DatabaseName,
            ["MIRITO_SERVER"] = restoreConnection.Server,
            ["MIRITO_RESTORE_MODE"] = request.Mode.ToString(),
        };
        // absent when there is no outcome yet, so a command does not read a missing one as a failure.
        if (outcome is not null) environment["MIRITO_RESTORE_RESULT"] = outcome;
        return environment;
    }

    /// <summary>every password to try, this installation's first, then any imported with the
    /// destination the backup was recorded on or with the destination it is read from.</summary>
    internal List<string> PasswordsFor(string? ours, ArtifactDto artifact, DestinationDto source)
    {
        // This installation's password is always tried first, even when it is null.
        var all = new List<string> { ours! };
        // Distinct prevents a second lookup when the backup is read from the destination it was
        // recorded on.
        foreach (var destinationId in new[] { artifact.DestinationId, source.Id }.Distinct(StringComparer.Ordinal))
        {
            var imported = _secrets.Get("dest", destinationId, "imported-archive-password");
            // Empty and duplicate passwords are skipped, so none is tried twice.
            if (!string.IsNullOrEmpty(imported) && !all.Contains(imported)) all.Add(imported);
        }
        return all;
    }

    /// <summary>
    /// Reads an archive with each password in turn. When none of them opens it, the error says what
    /// was tried and where the right password can be found.
    /// </summary>
    internal static Task<string> ExtractWithAnyAsync(string archiveFile, string workFolder, IReadOnlyList<string> passwords, CancellationToken ct)
        => ExtractWithAnyAsync(archiveFile, workFolder, passwords, false, ct);

    internal static async Task<string> ExtractWithAnyAsync(string archiveFile, string workFolder, IReadOnlyList<string> passwords, bool requireEncrypted, CancellationToken ct)
    {
        // Only the last wrong-password error is kept and added to the final message.
        WrongArchivePasswordException? wrong = null;
        // Errors other than a wrong password end the loop at once and are not hidden by later
        // attempts.
        foreach (var password in passwords)
            try { return await ExtractAsync(archiveFile, workFolder, password, requireEncrypted, ct).ConfigureAwait(false); }
            catch (WrongArchivePasswordException ex) { wrong = ex; }

        // An empty password list also ends here, and the message then has no error added to it.
        throw new WrongArchivePasswordException(Path.GetFileName(archiveFile)
            + " was not written with this installation's archive password" + (passwords.Count > 1 ? " or the one imported with it" : "")
            + ". If it came from another server, find that server's archive password on its recovery sheet and enter it under Find existing backups. "
            + (wrong?.Message ?? ""));
    }

    static async Task<string> ExtractAsync(string archiveFile, string workFolder, string password, bool requireEncrypted, CancellationToken ct)
    {
        // Only the first entry is extracted, and the other entries are only checked for
        // encryption.
        using var reader = ZipArchiveReader.OpenFile(archiveFile);
        var entry = reader.Entries.FirstOrDefault()
                    ?? throw new InvalidDataException(Path.GetFileName(archiveFile) + " contains no entries.");
        // MiriTo writes every archive protected, so one recorded as encrypted that holds an unprotected
        // entry may have been replaced at the destination, and is refused rather than restored from.
        if (requireEncrypted && reader.Entries.FirstOrDefault(e => !e.Encrypted) is { } plain)
            throw new InvalidDataException(Path.GetFileName(archiveFile) + " is recorded as encrypted, but '" + plain.Name + "' inside it is not. MiriTo does not restore it: an unencrypted archive carries no proof of where it came from, and one that should be encrypted and is not may have been replaced on the destination. If it was genuinely written with encryption turned off, check the file's origin and restore it by hand with MiriTo Rescue.");

        // The entry name is passed through SafeFileName before it is joined, so an archive cannot
        // pick a path outside the work folder.
        var output = Path.Combine(workFolder, Paths.SafeFileName(entry.Name));
        // FileMode.Create overwrites a leftover file of the same name from an earlier attempt.
        await using var target = new FileStream(output, FileMode.Create, FileAccess.Write, FileShare.None, 65536);
        await reader.ExtractAsync(entry, password, target, null, ct).ConfigureAwait(false);
        return output;
    }

    static void TryDelete(string? path)
    {
        try { if (File.Exists(path)) File.Delete(path); } catch (IOException) { }
    }
}
