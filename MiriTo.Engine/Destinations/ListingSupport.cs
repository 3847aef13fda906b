using MiriTo.Contracts;

namespace MiriTo.Engine.Destinations;

/// <summary>
/// Which kinds can be listed: the ones whose class is an <see cref="IListableDestination"/>.
/// Finding and importing archives and the fleet view need a listing; cloud drives are written to
/// by path or id and are not listed.
/// </summary>
public static class ListingSupport
{
    public static bool CanEnumerate(DestinationKind kind) => kind is
        DestinationKind.LocalFolder or DestinationKind.NetworkShare or DestinationKind.Ftp or
        DestinationKind.AmazonS3 or DestinationKind.S3Compatible or DestinationKind.BackblazeB2 or
        DestinationKind.AzureBlob;

    /// <summary>Why the kind can or cannot be listed, for the operator.</summary>
    public static string Explain(DestinationKind kind) => CanEnumerate(kind)
        ? kind switch
        {
            DestinationKind.LocalFolder or DestinationKind.NetworkShare => "MiriTo can list this folder.",
            DestinationKind.Ftp => "MiriTo can list this FTP or SFTP site.",
            DestinationKind.AzureBlob => "MiriTo can list this container.",
            _ => "MiriTo can list this bucket.",
        }
        : $"MiriTo does not list {new DestinationDto { Kind = kind }.DisplayName}: it stores each archive there by its " +
          "path and reads back only what it wrote. Download the archives to a folder and point a local-folder " +
          "destination at it to search them.";
}
