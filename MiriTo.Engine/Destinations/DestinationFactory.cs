using MiriTo.Contracts;

namespace MiriTo.Engine.Destinations;

/// <summary>Maps each <see cref="DestinationKind"/> to the class that stores backups there.</summary>
public static class DestinationFactory
{
    /// <summary>A destination for the configuration, not yet connected.</summary>
    public static IBackupDestination Create(DestinationDto destination, string? secret) => destination.Kind switch
    {
        DestinationKind.LocalFolder or DestinationKind.NetworkShare => new FolderDestination(destination, secret),
        DestinationKind.Ftp => new FtpDestination(destination, secret),
        DestinationKind.AmazonS3 or DestinationKind.S3Compatible or DestinationKind.BackblazeB2 => new S3Destination(destination, secret),
        DestinationKind.AzureBlob => new AzureBlobDestination(destination, secret),
        DestinationKind.GoogleDrive => new GoogleDriveDestination(destination, secret ?? ""),
        DestinationKind.Dropbox => new DropboxDestination(destination, secret ?? ""),
        DestinationKind.OneDrive or DestinationKind.OneDriveBusiness => new OneDriveDestination(destination, secret ?? ""),
        DestinationKind.Box => new BoxDestination(destination, secret ?? ""),
        DestinationKind.YandexDisk => new YandexDiskDestination(destination, secret ?? ""),
        _ => throw new NotSupportedException($"MiriTo has no way to store backups on a destination of kind {destination.Kind}."),
    };

    /// <summary>The two to four letters on the kind's tile.</summary>
    public static string Badge(DestinationKind kind) => kind switch
    {
        DestinationKind.LocalFolder => "DIR",
        DestinationKind.NetworkShare => "UNC",
        DestinationKind.Ftp => "FTP",
        DestinationKind.AmazonS3 => "S3",
        DestinationKind.S3Compatible => "S3C",
        DestinationKind.AzureBlob => "AZ",
        DestinationKind.GoogleDrive => "GD",
        DestinationKind.Dropbox => "DBX",
        DestinationKind.OneDrive => "OD",
        DestinationKind.OneDriveBusiness => "ODB",
        DestinationKind.Box => "BOX",
        DestinationKind.BackblazeB2 => "B2",
        DestinationKind.YandexDisk => "YD",
        _ => "?",
    };

    /// <summary>
    /// Whether uploads of the kind can be made immutable: Object Lock on the S3 family, a
    /// version-level WORM policy on Azure Blob. Agrees with each class's SupportsImmutability.
    /// </summary>
    public static bool SupportsImmutability(DestinationKind kind) => kind is
        DestinationKind.AmazonS3 or DestinationKind.S3Compatible or DestinationKind.BackblazeB2 or DestinationKind.AzureBlob;
}
