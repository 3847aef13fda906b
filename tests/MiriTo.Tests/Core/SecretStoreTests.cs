using MiriTo.Contracts;
using MiriTo.Core.Storage;

namespace MiriTo.Tests.Core;

public class SecretStoreTests
{
    private static BrarevelDatabase NewDatabase() =>
        new(Path.Combine(Directory.CreateTempSubdirectory("mirito-db-").FullName, "mirito.db"));

    [Fact]
    public async Task A_secret_is_set_read_replaced_and_deleted()
    {
        var secrets = new SecretStore(NewDatabase());

        await secrets.SetAsync("job", "j1", "password", "first");
        Assert.Equal("first", secrets.Get("job", "j1", "password"));
        Assert.True(secrets.Has("job", "j1", "password"));
        Assert.Null(secrets.Get("job", "j2", "password"));

        await secrets.SetAsync("job", "j1", "password", "second");
        Assert.Equal("second", secrets.Get("job", "j1", "password"));

        // JobStore passes "" for "remove", KnownHosts passes null: both delete.
        await secrets.SetAsync("job", "j1", "password", "");
        Assert.False(secrets.Has("job", "j1", "password"));
        await secrets.SetAsync("dest", "d1", "secret", "s");
        await secrets.SetAsync("dest", "d1", "secret", null);
        Assert.Null(secrets.Get("dest", "d1", "secret"));
    }

    [Fact]
    public async Task Deleting_a_job_purges_its_secrets_and_its_destinations_but_no_others()
    {
        var db = NewDatabase();
        var secrets = new SecretStore(db);
        var jobs = new JobStore(db, secrets);
        var job = new JobDto { Name = "sales", Connection = { Password = "pw" }, Files = { SharePassword = "share" } };
        job.Destinations.Add(new DestinationDto { Kind = DestinationKind.AmazonS3, Secret = "key" });
        var other = new JobDto { Name = "other", Connection = { Password = "kept" } };
        await jobs.SaveAsync(job);
        await jobs.SaveAsync(other);
        var destinationId = job.Destinations[0].Id;
        Assert.True(jobs.Get(job.Id)!.Connection.HasStoredPassword);

        await jobs.DeleteAsync(job.Id);

        Assert.False(secrets.Has("job", job.Id, "password"));
        Assert.False(secrets.Has("job", job.Id, "share-password"));
        Assert.False(secrets.Has("dest", destinationId, "secret"));
        Assert.Equal("kept", secrets.Get("job", other.Id, "password"));
    }
}
