/*
 * Serves an unsigned update manifest from a loopback HTTP server and points MIRITO_UPDATE_FEED at
 * it. Both UpdateChecker.CheckAsync and UpdateService.DownloadAndInstallAsync must refuse it, with
 * nothing recorded in settings. IsNewer is checked separately on pairs of versions.
 */
using System.Text;
using MiriTo.Core.Storage;
using MiriTo.Engine.Notifications;
using MiriTo.Engine.Updates;

namespace MiriTo.Tests.Engine;

// The update check against a feed on this machine. No manifest here carries the release key's
// signature, so every one is refused: that refusal is what is tested.
public class UpdateTests {
    static string Unsigned() {
        // URL-safe base64 with the padding dropped: + and / become - and _.
        static string B64(string s) => Convert.ToBase64String(Encoding.UTF8.GetBytes(s)).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        var payload = B64("""{"typ":"update","version":"99.0.0","issued":"2030-01-01T00:00:00Z","packages":{"setup":{"url":"https://127.0.0.1/setup.exe","sha256":"00","size":1}}}""");
        // Three dot-separated parts: the fixed prefix, the JSON payload and a last part made of 64
        // 'x' characters.
        return "LEOU1." + payload + "." + B64(new string('x', 64));
    }

    [Fact]
    public async Task UnsignedManifestIsRefusedAndNothingIsRecordedOrInstalled() {
        var root = Directory.CreateTempSubdirectory("mirito-update-").FullName;
        var db = new BrarevelDatabase(Path.Combine(root, "mirito.db"));
        var settings = new SettingsStore(db, new SecretStore(db));
        // In the $$ raw string, {{…}} is the interpolation, so the JSON's own braces stay literal.
        var (port, _) = LoopbackServers.Http($$"""{"version":"99.0.0","manifest":"{{Unsigned()}}"}""");
        Environment.SetEnvironmentVariable("MIRITO_UPDATE_FEED", $"http://127.0.0.1:{port}/v1/backup/updates");
        try {
            var result = await new UpdateChecker(settings).CheckAsync(CancellationToken.None);

            Assert.StartsWith("Could not verify", result!.Message);
            Assert.False(result.Available);
            // Nothing of the refused answer is stored: neither the version nor the time of the
            // check.
            Assert.Null(settings.Get().LatestVersion);
            Assert.Null(settings.Get().LastUpdateCheckUtc);

            // An install asked for afterwards checks again, meets the same refusal, and does nothing.
            var (port2, _) = LoopbackServers.Http($$"""{"version":"99.0.0","manifest":"{{Unsigned()}}"}""");
            Environment.SetEnvironmentVariable("MIRITO_UPDATE_FEED", $"http://127.0.0.1:{port2}/v1/backup/updates");
            var (installing, message) = await new UpdateService().DownloadAndInstallAsync();
            Assert.False(installing);
            Assert.StartsWith("Could not verify", message);
        }
        finally {
            // Cleared in finally so later tests in this process do not inherit this feed.
            Environment.SetEnvironmentVariable("MIRITO_UPDATE_FEED", null);
            Directory.Delete(root, recursive: true);
        }
    }

    [Theory]
    [InlineData("4.3", "4.2.1.0", true)]
    [InlineData("4.2", "4.2.0.0", false)]
    [InlineData("4.3.0-beta", "4.2.9", true)]
    [InlineData("not a version", "1.0", false)]
    public void IsNewerComparesWholeVersions(string candidate, string installed, bool newer) =>
        Assert.Equal(newer, UpdateChecker.IsNewer(candidate, installed));
}
