using MiriTo.Contracts;
using MiriTo.Engine.Destinations;

namespace MiriTo.Tests.Engine;

/// <summary>A test that needs a stand-in which tests/run.sh starts and names in an environment variable.</summary>
public sealed class StandInFactAttribute : FactAttribute
{
    public StandInFactAttribute(string variable)
    {
        if (string.IsNullOrEmpty(Environment.GetEnvironmentVariable(variable)))
            Skip = $"{variable} is not set: tests/run.sh starts the stand-in and sets it.";
    }
}

/// <summary>The same, for a theory.</summary>
public sealed class StandInTheoryAttribute : TheoryAttribute
{
    public StandInTheoryAttribute(string variable)
    {
        if (string.IsNullOrEmpty(Environment.GetEnvironmentVariable(variable)))
            Skip = $"{variable} is not set: tests/run.sh starts the stand-in and sets it.";
    }
}

/// <summary>
/// The S3 family against s3rver, and the cloud drives against stubs/cloud_api.py, through
/// DestinationFactory.Create as a backup uses them.
/// </summary>
public sealed class RemoteDestinationTests : IDisposable
{
    private readonly string _work = Directory.CreateTempSubdirectory("mirito-remote-").FullName;

    public void Dispose() => Directory.Delete(_work, true);

    /// <summary>A file larger than one chunk or part of every provider, so sessions are used.</summary>
    private string BigFile()
    {
        var path = Path.Combine(_work, "big.zip");
        var data = new byte[21 * 1024 * 1024 + 7];
        new Random(7).NextBytes(data);
        File.WriteAllBytes(path, data);
        return path;
    }

    private async Task RoundTripAsync(IBackupDestination client)
    {
        await client.ConnectAsync(default);
        var local = BigFile();
        var upload = await client.UploadAsync(local, "job/db/a.zip", new UploadOptions(), default);
        Assert.Equal(new FileInfo(local).Length, upload.Bytes);
        Assert.True(await client.ExistsAsync("job/db/a.zip", default));
        if (client is IListableDestination listable)
            Assert.Contains(await listable.ListTreeAsync(8, default), f => f.Path == "job/db/a.zip" && f.SizeBytes == upload.Bytes);

        var back = Path.Combine(_work, "back.zip");
        await client.DownloadAsync("job/db/a.zip", back, null, default);
        Assert.Equal(File.ReadAllBytes(local), File.ReadAllBytes(back));

        await client.DeleteAsync("job/db/a.zip", default);
        Assert.False(await client.ExistsAsync("job/db/a.zip", default));
    }

    [StandInTheory("MIRITO_TEST_S3")]
    [InlineData(DestinationKind.AmazonS3)]
    [InlineData(DestinationKind.S3Compatible)]
    [InlineData(DestinationKind.BackblazeB2)]
    public async Task S3FamilyStoresReturnsAndDeletesAnArchive(DestinationKind kind)
    {
        var dto = new DestinationDto
        {
            Kind = kind, Target = $"{Environment.GetEnvironmentVariable("MIRITO_TEST_S3")}/{kind}-{Guid.NewGuid():N}",
            Secondary = "S3RVER", Region = "us-east-1",
        };
        await using var client = DestinationFactory.Create(dto, "S3RVER");
        await RoundTripAsync(client);
    }

    [StandInTheory("MIRITO_CLOUD_API")]
    [InlineData(DestinationKind.GoogleDrive)]
    [InlineData(DestinationKind.Dropbox)]
    [InlineData(DestinationKind.OneDrive)]
    [InlineData(DestinationKind.OneDriveBusiness)]
    [InlineData(DestinationKind.Box)]
    [InlineData(DestinationKind.YandexDisk)]
    public async Task CloudDriveStoresReturnsAndDeletesAnArchive(DestinationKind kind)
    {
        var dto = new DestinationDto { Kind = kind, Target = $"/MiriTo/{Guid.NewGuid():N}" };
        var secret = new MiriTo.Engine.Destinations.OAuth.CloudCredential { ClientId = "app", RefreshToken = "granted" }.ToJson();
        await using var client = DestinationFactory.Create(dto, secret);
        await RoundTripAsync(client);
    }

    [StandInFact("MIRITO_CLOUD_API")]
    public async Task WithdrawnSignInIsRefusedWithWhatToDo()
    {
        var dto = new DestinationDto { Kind = DestinationKind.Box, Target = "/MiriTo" };
        var secret = new MiriTo.Engine.Destinations.OAuth.CloudCredential { ClientId = "app", RefreshToken = "revoked" }.ToJson();
        await using var client = DestinationFactory.Create(dto, secret);
        var ex = await Assert.ThrowsAsync<InvalidOperationException>(() => client.ConnectAsync(default));
        Assert.Contains("Sign in again", ex.Message);
    }
}
