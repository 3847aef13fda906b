using MiriTo.Contracts;
using MiriTo.Core.Analytics;
using MiriTo.Core.Security;
using MiriTo.Core.Storage;
using MiriTo.Core.Util;
using MiriTo.Engine.Destinations;

namespace MiriTo.Engine.Fleet;

/// <summary>
/// Reads the estate from a shared destination: lists the status documents other machines left in
/// <see cref="FleetStatus.Folder"/>, downloads each one, and hands them to
/// <see cref="FleetStatus.Assemble"/>, which judges what they say. Nothing here asks another
/// machine anything; it only lists and reads files.
/// </summary>
public sealed class FleetReader
{
    /// <summary>
    /// A status document is a few kilobytes. Anything far larger was not written by MiriTo, and is
    /// reported rather than read into memory.
    /// </summary>
    private const long MaxDocumentBytes = 4 * 1024 * 1024;

    private readonly SecretStore _secrets;

    public FleetReader(SecretStore secrets) => _secrets = secrets;

    public async Task<FleetReportDto> ReadAsync(DestinationDto destination, string thisMachine, CancellationToken ct)
    {
        var source = destination.DisplayName + " — " + CredentialRedaction.Redact(destination.Target);
        if (!ListingSupport.CanEnumerate(destination.Kind))
            return new FleetReportDto { ReadUtc = DateTime.UtcNow, Source = source, Problem = ListingSupport.Explain(destination.Kind) };

        var work = Path.Combine(Paths.TempFolder, "fleet-" + Guid.NewGuid().ToString("N"));
        try
        {
            await using var client = DestinationFactory.Create(destination, _secrets.Get("dest", destination.Id, "secret"));
            await client.ConnectAsync(ct).ConfigureAwait(false);
            if (client is not IListableDestination listable)
                return new FleetReportDto { ReadUtc = DateTime.UtcNow, Source = source, Problem = ListingSupport.Explain(destination.Kind) };

            var documents = new List<(string FileName, string Content)>();
            Directory.CreateDirectory(work);
            foreach (var file in await listable.ListAsync(FleetStatus.Folder, ct).ConfigureAwait(false))
            {
                // Names come from the listing; only the last segment is used, so a name cannot
                // lead the download, or the local copy, anywhere else.
                var name = file.Path.Replace('\\', '/').Split('/')[^1];
                if (!name.EndsWith(".json", StringComparison.OrdinalIgnoreCase)) continue;
                if (file.SizeBytes > MaxDocumentBytes)
                {
                    documents.Add((name, ""));
                    continue;
                }

                var local = Path.Combine(work, Guid.NewGuid().ToString("N") + ".json");
                await client.DownloadAsync(FleetStatus.Folder + "/" + name, local, null, ct).ConfigureAwait(false);
                documents.Add((name, await File.ReadAllTextAsync(local, ct).ConfigureAwait(false)));
                File.Delete(local);
            }

            return FleetStatus.Assemble(source, documents, thisMachine, DateTime.UtcNow);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception ex)
        {
            return new FleetReportDto
            {
                ReadUtc = DateTime.UtcNow,
                Source = source,
                Problem = "The status documents could not be read from " + source + ": " + ex.Message,
            };
        }
        finally
        {
            try { if (Directory.Exists(work)) Directory.Delete(work, recursive: true); } catch (Exception) { }
        }
    }
}
