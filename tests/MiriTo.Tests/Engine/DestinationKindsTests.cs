using System.Net.Sockets;
using System.Text.RegularExpressions;
using MiriTo.Contracts;
using MiriTo.Engine.Destinations;
using MiriTo.Engine.Destinations.OAuth;

namespace MiriTo.Tests.Engine;

/// <summary>
/// Each destination kind against its stand-in (README, "Stand-ins"; tests/run.sh starts them and
/// names them in environment variables), through DestinationFactory.Create as a backup uses it.
/// </summary>
public sealed class DestinationKindsTests : IDisposable
{
    private readonly string _work = Directory.CreateTempSubdirectory("mirito-kinds-").FullName;

    public void Dispose() => Directory.Delete(_work, true);

    /// <summary>
    /// The stand-in's address, once something answers there; otherwise the test fails at once
    /// saying what to start, instead of waiting out a client's retries.
    /// </summary>
    private static async Task<string> StandInAsync(string variable)
    {
        var value = Environment.GetEnvironmentVariable(variable);
        if (string.IsNullOrEmpty(value))
            Assert.Fail($"{variable} is not set: run tests/run.sh, which starts this kind's stand-in and sets it.");
        var endpoint = Regex.Match(value, "BlobEndpoint=([^;]+)") is { Success: true } blob ? blob.Groups[1].Value : value;
        var uri = new Uri(endpoint);
        using var probe = new TcpClient();
        using var wait = new CancellationTokenSource(TimeSpan.FromSeconds(3));
        try
        {
            await probe.ConnectAsync(uri.Host, uri.Port, wait.Token);
        }
        catch (Exception e) when (e is SocketException or OperationCanceledException)
        {
            Assert.Fail($"Nothing answers at {uri.Host}:{uri.Port} ({variable}): run tests/run.sh, which starts this kind's stand-in.");
        }
        return value;
    }

    /// <summary>
    /// A small archive goes up in one request; a large one, past every class's chunk or part size
    /// (Box starts sessions at 20 MiB), in a session or multipart upload.
    /// </summary>
    private async Task StoresListsReturnsAndDeletesAsync(DestinationDto dto, string? secret)
    {
        await using var destination = DestinationFactory.Create(dto, secret);
        await destination.ConnectAsync(default);
        foreach (var size in new[] { 4096, 21 * 1024 * 1024 + 7 })
        {
            var local = Path.Combine(_work, $"{size}.zip");
            var data = new byte[size];
            new Random(size).NextBytes(data);
            File.WriteAllBytes(local, data);
            var remote = $"job/db/{size}.zip";

            Assert.Equal(size, (await destination.UploadAsync(local, remote, new UploadOptions(), default)).Bytes);
            Assert.True(await destination.ExistsAsync(remote, default));
            if (destination is IListableDestination listable)
                Assert.Contains(await listable.ListTreeAsync(8, default), f => f.Path == remote && f.SizeBytes == size);

            var back = Path.Combine(_work, "back", $"{size}.zip");
            await destination.DownloadAsync(remote, back, null, default);
            Assert.Equal(data, File.ReadAllBytes(back));

            await destination.DeleteAsync(remote, default);
            Assert.False(await destination.ExistsAsync(remote, default));
        }
    }

    [Theory]
    [InlineData("MIRITO_TEST_FTP", "backup", "mirito-ftp")]
    [InlineData("MIRITO_TEST_FTPS", "backup", "mirito-ftp")]
    [InlineData("MIRITO_TEST_SFTP", "mirito-sftp", "mirito-sftp")]
    public async Task Ftp_ftps_and_sftp_store_list_return_and_delete_an_archive(string variable, string user, string password)
    {
        var site = await StandInAsync(variable);
        var dto = new DestinationDto { Kind = DestinationKind.Ftp, Target = $"{site}/{Guid.NewGuid():N}", Secondary = user };
        await StoresListsReturnsAndDeletesAsync(dto, password);
    }

    [Fact]
    public async Task Azure_blob_stores_lists_returns_and_deletes_an_archive()
    {
        var connection = await StandInAsync("MIRITO_TEST_AZURE");
        var dto = new DestinationDto { Kind = DestinationKind.AzureBlob, Target = $"c{Guid.NewGuid():N}/site1" };
        await StoresListsReturnsAndDeletesAsync(dto, connection);
    }

    [Theory]
    [InlineData(DestinationKind.AmazonS3)]
    [InlineData(DestinationKind.S3Compatible)]
    [InlineData(DestinationKind.BackblazeB2)]
    public async Task S3_family_stores_lists_returns_and_deletes_an_archive(DestinationKind kind)
    {
        var bucket = await StandInAsync("MIRITO_TEST_S3");
        var dto = new DestinationDto { Kind = kind, Target = $"{bucket}/{Guid.NewGuid():N}", Secondary = "S3RVER", Region = "us-east-1" };
        await StoresListsReturnsAndDeletesAsync(dto, "S3RVER");
    }

    [Theory]
    [InlineData(DestinationKind.GoogleDrive)]
    [InlineData(DestinationKind.Dropbox)]
    [InlineData(DestinationKind.OneDrive)]
    [InlineData(DestinationKind.OneDriveBusiness)]
    [InlineData(DestinationKind.Box)]
    [InlineData(DestinationKind.YandexDisk)]
    public async Task Cloud_drive_stores_returns_and_deletes_an_archive(DestinationKind kind)
    {
        await StandInAsync("MIRITO_CLOUD_API");
        var dto = new DestinationDto { Kind = kind, Target = $"/MiriTo/{Guid.NewGuid():N}" };
        await StoresListsReturnsAndDeletesAsync(dto, new CloudCredential { ClientId = "app", RefreshToken = "granted" }.ToJson());
    }
}
