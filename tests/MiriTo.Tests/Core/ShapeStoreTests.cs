using MiriTo.Contracts;
using MiriTo.Core.Analytics;
using MiriTo.Core.Storage;

namespace MiriTo.Tests.Core;

public class ShapeStoreTests
{
    private static BrarevelDatabase NewDatabase() =>
        new(Path.Combine(Directory.CreateTempSubdirectory("mirito-db-").FullName, "mirito.db"));

    [Fact]
    public async Task A_shape_is_found_by_the_next_backup_and_by_a_restore_point()
    {
        var shapes = new ShapeStore(NewDatabase());
        var taken = new DateTime(2026, 12, 1, 2, 0, 0, DateTimeKind.Utc);
        var shape = new DatabaseShape("sales", taken, 1000, 300, [new TableShape("orders", 500), new TableShape("log", 90, Approximate: true)]);
        await shapes.SaveAsync("j1", "r1", shape);

        var previous = shapes.Latest("j1", "sales", "r2");
        Assert.NotNull(previous);
        Assert.Equal(taken, previous.TakenUtc);
        Assert.Equal(300, previous.ArchiveBytes);
        Assert.Equal(shape.Tables, previous.Tables);
        Assert.Null(shapes.Latest("j1", "sales", "r1"));

        Assert.Null(shapes.AsOf("j1", "sales", taken.AddMinutes(-1)));
        Assert.Equal(taken, shapes.AsOf("j1", "sales", taken.AddHours(1))!.TakenUtc);
        Assert.Equal(taken, shapes.AsOf("j1", "sales", null)!.TakenUtc);
    }

    [Fact]
    public async Task Findings_of_a_run_come_back_at_their_level_in_order()
    {
        var db = NewDatabase();
        var shapes = new ShapeStore(db);
        await shapes.SaveFindingsAsync("r1", "j1", "sales",
            [new ShapeChange(ChangeLevel.Critical, "The table orders is gone", "d1"), new ShapeChange(ChangeLevel.Warning, "smaller", "d2")]);
        await shapes.SaveFindingsAsync("r1", "j1", "crm", [new ShapeChange(ChangeLevel.Warning, "emptied", "d3")]);

        var findings = shapes.ForRuns(["r1", "r2"]);
        Assert.False(findings.ContainsKey("r2"));
        var list = findings["r1"];
        Assert.Equal(["The table orders is gone", "smaller", "emptied"], list.Select(f => f.Headline));
        Assert.Equal([FindingLevel.Critical, FindingLevel.Warning, FindingLevel.Warning], list.Select(f => f.Level));
        Assert.Equal("crm", list[2].DatabaseName);
    }
}
