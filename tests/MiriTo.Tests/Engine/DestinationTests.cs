/*
 * Exercises destination clients built by DestinationFactory against folders under a temporary
 * directory: storing, finding, listing, reading back and deleting an archive, refusing unwritable
 * or escaping paths, and the step-by-step report from DestinationProbe. Each test builds its own
 * client from a DestinationDto, connects it before use and disposes it asynchronously. The
 * temporary directory is created per test instance and removed, with everything in it, by Dispose.
 */
using MiriTo.Contracts;
using MiriTo.Engine.Destinations;

namespace MiriTo.Tests.Engine;

public sealed class DestinationTests : IDisposable
{
    /// <summary>
    /// Under xUnit each test case gets a new instance, so each test gets a fresh directory, which
    /// Dispose deletes recursively.
    /// </summary>
    private readonly string _work = Directory.CreateTempSubdirectory("mirito-dest-").FullName;

    public void Dispose() => Directory.Delete(_work, true);

    private string LocalFile(string name, string text)
    {
        var path = Path.Combine(_work, name);
        File.WriteAllText(path, text);
        return path;
    }

    [Fact]
    public async Task LocalFolderStoresListsReturnsAndDeletesAnArchive()
    {
        // Secondary adds a subfolder under Target, and the slashes of the remote path become
        // nested folders, so the upload below lands in dest/job1/crm/db/a.zip.
        var dto = new DestinationDto { Kind = DestinationKind.LocalFolder, Target = Path.Combine(_work, "dest"), Secondary = "job1" };
        await using var client = DestinationFactory.Create(dto, null);
        await client.ConnectAsync(default);

        var upload = await client.UploadAsync(LocalFile("a.zip", "archive"), "crm/db/a.zip", new UploadOptions(), default);
        // Seven, because the local file holds the seven ASCII characters of "archive".
        Assert.Equal(7, upload.Bytes);
        Assert.True(File.Exists(Path.Combine(_work, "dest", "job1", "crm", "db", "a.zip")));
        Assert.True(await client.ExistsAsync("crm/db/a.zip", default));

        // Listing is a separate interface that this client implements. The single result shows
        // that paths come back in the same relative, slash-separated form they were uploaded
        // under.
        var tree = await ((IListableDestination)client).ListTreeAsync(8, default);
        Assert.Equal("crm/db/a.zip", Assert.Single(tree).Path);

        var back = Path.Combine(_work, "back", "a.zip");
        // The folder "back" does not exist yet, and File.ReadAllText below would fail without it,
        // so the download must create it.
        await client.DownloadAsync("crm/db/a.zip", back, null, default);
        Assert.Equal("archive", File.ReadAllText(back));

        await client.DeleteAsync("crm/db/a.zip", default);
        Assert.False(await client.ExistsAsync("crm/db/a.zip", default));
    }

    [Fact]
    public async Task FolderThatCannotBeWrittenIsRefusedClearly()
    {
        // A file where the folder should be: no account can create the folder there.
        var blocked = LocalFile("blocked", "");
        var dto = new DestinationDto { Kind = DestinationKind.LocalFolder, Target = Path.Combine(blocked, "backups") };
        await using var client = DestinationFactory.Create(dto, null);
        // The failure must surface at ConnectAsync as an IOException whose message contains
        // "cannot use", before any upload is tried.
        var ex = await Assert.ThrowsAsync<IOException>(() => client.ConnectAsync(default));
        Assert.Contains("cannot use", ex.Message);
    }

    [Fact]
    public async Task PathOutsideTheFolderIsRefused()
    {
        // A network share destination pointed at a local folder is held to the same path rule;
        // "../escaped.zip" would resolve into _work itself, outside "share".
        var dto = new DestinationDto { Kind = DestinationKind.NetworkShare, Target = Path.Combine(_work, "share") };
        await using var client = DestinationFactory.Create(dto, null);
        await client.ConnectAsync(default);
        await Assert.ThrowsAsync<InvalidOperationException>(() =>
            client.UploadAsync(LocalFile("x.zip", "x"), "../escaped.zip", new UploadOptions(), default));
        // Checking the disk as well shows that the refusal came before any write.
        Assert.False(File.Exists(Path.Combine(_work, "escaped.zip")));
    }

    [Fact]
    public async Task ProbeOfAReachableFolderReportsEveryStepAndLeavesNothing()
    {
        var dto = new DestinationDto { Kind = DestinationKind.LocalFolder, Target = Path.Combine(_work, "probe") };
        // The probe takes the DestinationDto and a null secret, the same inputs
        // DestinationFactory.Create gets above.
        var result = await DestinationProbe.RunAsync(dto, null, default);

        Assert.True(result.Success, result.Message);
        // The steps must come in this order. The empty file listing afterwards shows the probe
        // removed what it wrote, while the folder itself may remain.
        Assert.Equal(["Connect", "Write", "Find", "Read back", "List", "Delete"], result.Steps.Select(s => s.Name));
        Assert.True(result.FreeBytes > 0);
        Assert.Empty(Directory.GetFiles(Path.Combine(_work, "probe"), "*", SearchOption.AllDirectories));
    }

    [Fact]
    public async Task ProbeOfAnUnreachableFolderSaysWhatToChange()
    {
        // The same trick as above: a path under an existing file can never become a folder.
        var dto = new DestinationDto { Kind = DestinationKind.LocalFolder, Target = Path.Combine(LocalFile("file", ""), "x") };
        var result = await DestinationProbe.RunAsync(dto, null, default);

        Assert.False(result.Success);
        // Exactly one step is reported and it failed, so nothing after the failing step runs.
        Assert.False(Assert.Single(result.Steps).Ok);
        Assert.Contains("service runs as", result.Remedy);
    }

    [Fact]
    public void ListingSupportAgreesWithTheClassesThatList()
    {
        foreach (var kind in Enum.GetValues<DestinationKind>())
        {
            // Target is not used to connect here; only the type of the created client and its
            // SupportsImmutability are compared.
            var client = DestinationFactory.Create(new DestinationDto { Kind = kind, Target = "https://h/b/p" }, null);
            // Keeps ListingSupport.CanEnumerate and DestinationFactory.SupportsImmutability in
            // step with what the client built for each enum value actually implements.
            Assert.Equal(ListingSupport.CanEnumerate(kind), client is IListableDestination);
            Assert.Equal(DestinationFactory.SupportsImmutability(kind), client.SupportsImmutability);
        }
    }
}
