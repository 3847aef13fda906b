using MiriTo.Contracts;
using MiriTo.Core.Security;
using MiriTo.Core.Storage;
using MiriTo.Engine.Destinations;
using MiriTo.Engine.Files;
using MiriTo.Engine.Providers;

namespace MiriTo.Engine.Verification;

/// <summary>
/// Checks in daylight what tonight's backup will need: that the job's server answers with the
/// databases it is set to back up and the right to back them up (or, for a file set, that its
/// sources are there), and that every enabled destination takes a write. The outcome is stored
/// in <see cref="ReadinessStore"/>, together with every database the server showed, which is what
/// the dashboard and the adoption of new databases read.
/// </summary>
public sealed class ReadinessRunner
{
    private readonly SecretStore _secrets;
    private readonly ReadinessStore _store;

    public ReadinessRunner(SecretStore secrets, ReadinessStore store)
    {
        _secrets = secrets;
        _store = store;
    }

    public async Task<ReadinessCheckDto> RunAsync(JobDto job, CancellationToken ct = default)
    {
        var check = new ReadinessCheckDto { JobId = job.Id, JobName = job.Name, WhenUtc = DateTime.UtcNow };

        if (job.IsFileJob)
            CheckSources(job, check);
        else
            await CheckServerAsync(job, check, ct).ConfigureAwait(false);

        foreach (var destination in job.Destinations.Where(d => d.Enabled))
            check.Destinations.Add(await ProbeAsync(destination, ct).ConfigureAwait(false));

        check.Ok = check.ConnectionOk && check.Missing.Count == 0 && check.NotBackupable.Count == 0
                   && check.Destinations.TrueForAll(d => d.Ok);
        await _store.SaveAsync(check, ct).ConfigureAwait(false);
        return check;
    }

    private async Task CheckServerAsync(JobDto job, ReadinessCheckDto check, CancellationToken ct)
    {
        TestConnectionResultDto result;
        try
        {
            result = await ProviderFactory.Create(job.Connection.Engine)
                .TestConnectionAsync(job.Connection, _secrets.Get("job", job.Id, "password") ?? "", ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception ex)
        {
            result = new TestConnectionResultDto { Success = false, Message = ex.Message };
        }

        check.Identity = result.Identity;
        check.ConnectionOk = result.Success;
        check.ConnectionMessage = result.Message;
        if (!result.Success) return;

        // Everything the server showed is remembered, not only what the job backs up: that is
        // what tells a job of three databases that the server now holds nine.
        await _store.SaveInventoryAsync(job.Id, job.Connection.Server, result.Databases, ct).ConfigureAwait(false);

        var seen = new Dictionary<string, DatabaseInfoDto>(StringComparer.OrdinalIgnoreCase);
        foreach (var database in result.Databases) seen.TryAdd(database.Name, database);
        foreach (var name in job.Databases)
        {
            if (!seen.TryGetValue(name, out var found)) check.Missing.Add(name);
            else if (!found.CanBackUp) check.NotBackupable.Add(name);
        }
    }

    private void CheckSources(JobDto job, ReadinessCheckDto check)
    {
        check.Identity = job.Files.ShareUser;
        try
        {
            // Sources on a share are reached with the set's own account, as the backup reaches them.
            using var shares = FileSetScanner.ConnectShares(job.Files, _secrets.Get("job", job.Id, "share-password"), (_, _) => { });
            var absent = job.Files.Sources.Where(s => !File.Exists(s) && !Directory.Exists(s)).ToList();
            check.ConnectionOk = job.Files.Sources.Count > 0 && absent.Count == 0;
            check.ConnectionMessage = job.Files.Sources.Count == 0 ? "No files or folders have been chosen."
                : absent.Count == 0 ? $"All {job.Files.Sources.Count} source(s) are present."
                : $"{string.Join(", ", absent)} could not be found.";
        }
        catch (Exception ex)
        {
            check.ConnectionOk = false;
            check.ConnectionMessage = ex.Message;
        }
    }

    private async Task<ReadinessDestinationDto> ProbeAsync(DestinationDto destination, CancellationToken ct)
    {
        var row = new ReadinessDestinationDto
        {
            Id = destination.Id,
            Label = destination.DisplayName,
            Target = CredentialRedaction.Redact(destination.Target),
        };
        try
        {
            var probe = await DestinationProbe.RunAsync(destination, _secrets.Get("dest", destination.Id, "secret"), ct).ConfigureAwait(false);
            row.Ok = probe.Success;
            row.Message = probe.Message;
            row.Remedy = probe.Remedy;
            row.FreeBytes = probe.FreeBytes;
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception ex)
        {
            row.Ok = false;
            row.Message = ex.Message;
        }
        return row;
    }
}
