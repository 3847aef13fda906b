/*
 * Builds a recovery kit for one job from an unordered catalogue of one database's artifacts and
 * renders it to HTML. The test checks which artifacts become steps and in what order. It also
 * checks that each file's hash sits in that file's table row on the page.
 */
using MiriTo.Contracts;
using MiriTo.Engine.Recovery;

namespace MiriTo.Tests.Engine;

// The recovery page written beside the archives, for a catalogued chain.
public class RecoveryKitTests {
    /// <summary>
    /// The day sets the run id, size, file name and creation time; the destination defaults to d1.
    /// </summary>
    static ArtifactDto Artifact(string id, BackupKind kind, int day, string sha, string destination = "d1") => new() {
        Id = id, RunId = "r" + day, JobId = "j1", DestinationId = destination, DestinationLabel = "NAS " + destination,
        DatabaseName = "Sales", Kind = kind, SizeBytes = 1000 * day, Sha256 = sha,
        RemotePath = $"Sales/Sales_2026010{day}_020000_{kind.ToString().ToLowerInvariant()}.zip",
        CreatedUtc = new DateTime(2026, 1, day, 2, 0, 0, DateTimeKind.Utc),
    };

    [Fact]
    public void KitListsEveryStepInRestoreOrderWithItsHash() {
        var catalogue = new[] {
            Artifact("a4", BackupKind.TransactionLog, 4, "44aa"),
            Artifact("a1", BackupKind.Full, 1, "11aa"),
            Artifact("a1b", BackupKind.Full, 1, "11aa", "d2"),
            Artifact("a3", BackupKind.Differential, 3, "33aa"),
            Artifact("a2", BackupKind.Differential, 2, "22aa"),
            Artifact("a5", BackupKind.TransactionLog, 5, "55aa"),
        };
        var job = new JobDto { Id = "j1", Name = "Sales nightly", Databases = ["Sales"],
            Connection = new ConnectionDto { Engine = DbEngine.SqlServer, Server = "sql01" } };

        var kit = RecoveryKitBuilder.Build(job, catalogue, "HOST1", "4.2.1", true, new DateTime(2026, 1, 6, 0, 0, 0, DateTimeKind.Utc));
        var html = RecoveryKitRenderer.Render(kit);

        // Only the day-3 differential appears, not day 2's. The two fulls with hash 11aa, on d1
        // and d2, form one step with two copies.
        var steps = kit.Databases.Single().Steps;
        Assert.Equal(new[] { "11aa", "33aa", "44aa", "55aa" }, steps.Select(s => s.Sha256));
        Assert.Equal(new[] { 1, 2, 3, 4 }, steps.Select(s => s.Order));
        Assert.Equal(2, steps[0].Copies.Count);
        // In the page each file comes in that order, each followed by its own hash.
        var at = 0;
        foreach (var step in steps) {
            at = html.IndexOf(step.FileName, at, StringComparison.Ordinal);
            Assert.True(at >= 0, step.FileName + " is missing or out of order");
            // Each hash must lie after its file name and before the next </tr>, so in the same
            // row.
            Assert.InRange(html.IndexOf(step.Sha256, at, StringComparison.Ordinal), at, html.IndexOf("</tr>", at, StringComparison.Ordinal));
        }
        // The page is decoded so that escaped characters compare as plain text; the last log
        // step's command ends WITH RECOVERY.
        Assert.Contains("RESTORE LOG [Sales] FROM DISK = 'Sales_20260105_020000_transactionlog.bak' WITH RECOVERY;", System.Net.WebUtility.HtmlDecode(html));
    }
}
