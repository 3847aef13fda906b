using System.Diagnostics;
using System.IO.Compression;
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json.Serialization;
using MiriTo.Core.Diagnostics;
using MiriTo.Core.Licensing;
using MiriTo.Core.Updates;
using MiriTo.Engine.Notifications;

namespace MiriTo.Engine.Updates;

/// <summary>
/// Looks for a new version of MiriTo Backup and, where it can, installs it.
///
/// There are two ways an installation can take an update. It can take it <b>in place</b>, where
/// the signed manifest carries a package for this flavour and the updater replaces the staged
/// files. It can also take it through the <b>installer</b>, which upgrades the installation on
/// its ordinary path. The manifest is checked by <see cref="UpdateManifest.Verify"/>, and every
/// download is checked against the hash that manifest publishes. See <see cref="RouteFor(UpdateManifest, UpdateEligibility)"/>.
/// </summary>
public sealed class UpdateService
{
    // MIRITO_UPDATE_FEED points the check at another feed, such as a file server on this machine;
    // its manifests must still verify against the embedded key.
    private static string FeedUrl => Environment.GetEnvironmentVariable("MIRITO_UPDATE_FEED") is { Length: > 0 } feed
        ? feed : "https://license.mirito.app/v1/backup/updates";

    private readonly HttpClient _http;

    /// <summary>
    /// The end of the account's update coverage, as last passed to <see cref="CheckAsync(DateTimeOffset?, CancellationToken)"/>.
    /// A version whose downloads are not covered is reported as not installable, distinctly
    /// from an error, because the fix is renewing support and not retrying.
    /// </summary>
    private DateTimeOffset? _updatesUntil;

    /// <summary>
    /// Where <see cref="ManifestFreshness"/> records the newest manifest accepted; null for
    /// its default location.
    /// </summary>
    internal string? FreshnessPath { get; init; }

    public UpdateService(HttpClient? http = null)
    {
        // The ten-minute default applies to the whole shared client, which fetches installers and
        // packages as well as the feed.
        _http = http ?? new HttpClient { Timeout = TimeSpan.FromMinutes(10) };
    }

    // The user agent InstallContext reports for this installation.
    private static string Agent => InstallContext.UserAgent;

    /// <summary>Issues a download request as its own message, so headers are free to vary per route.</summary>
    private async Task<HttpResponseMessage> SendAsync(
        string url, HttpCompletionOption completion, CancellationToken ct)
    {
        // A fresh request per call means headers set here stay on this message and never reach the
        // shared client's defaults.
        using var request = new HttpRequestMessage(HttpMethod.Get, url);
        request.Headers.UserAgent.ParseAdd(Agent);
        return await _http.SendAsync(request, completion, ct).ConfigureAwait(false);
    }

    /// <summary>The manifest from the last check, so an install acts on what was seen.</summary>
    public UpdateManifest? LastManifest { get; private set; }

    /// <summary>The route the last check decided on, for the window to put in front of the user.</summary>
    public UpdateRoute PlannedRoute =>
        LastManifest is { } m ? RouteFor(m, InstallContext.Eligibility()) : UpdateRoute.None;

    /// <summary>Checks the update feed for this account. Never throws for network trouble.</summary>
    public Task<UpdateCheckResult> CheckAsync(CancellationToken ct = default) =>
        CheckAsync(null, ct);

    /// <summary>
    /// Checks the update feed for this account. It is told when the account's updates stop
    /// being covered by support. A new version past that date is then reported as needing
    /// renewal, rather than offered for a download that would be refused
    /// (<see cref="UpdatesPeriod"/>). Null means the account states no end date.
    /// </summary>
    public async Task<UpdateCheckResult> CheckAsync(
        DateTimeOffset? updatesUntil, CancellationToken ct = default)
    {
        // Kept so an install that must re-check, or re-tests coverage, uses the same end date as
        // the last check.
        _updatesUntil = updatesUntil;
        var eligibility = InstallContext.Eligibility();
        try
        {
            Feed? feed;
            UpdateManifest? manifest;
            using (var response = await SendAsync(FeedUrl,
                       HttpCompletionOption.ResponseContentRead, ct).ConfigureAwait(false))
            {
                response.EnsureSuccessStatusCode();
                feed = await response.Content.ReadFromJsonAsync<Feed>(ct).ConfigureAwait(false);
                // A null result means the signature did not verify; the feed's own version is then
                // only reported, never acted on.
                manifest = UpdateManifest.Verify(feed?.Manifest);
            }

            if (manifest is null)
            {
                return new UpdateCheckResult(false, feed?.Version, null, false, eligibility,
                    "Could not verify the update information, so nothing will be installed. "
                    + "Download updates from mirito.app/backup instead.");
            }

            // A signature says who wrote a manifest, not when. A genuine one replayed later
            // would report "no new version", so it is refused before anyone is offered an
            // installer by it (ManifestFreshness).
            if (!ManifestFreshness.Accept(manifest, FreshnessPath))
            {
                AppLog.Warn($"Update manifest rejected: issued {manifest.Issued:O}, "
                    + "older than one already accepted.");
                return new UpdateCheckResult(false, manifest.Version, null, false, eligibility,
                    "The update information received is older than information this "
                    + "computer has already seen, so it was not trusted. Check for updates "
                    + "again later, or visit mirito.app/backup.");
            }

            // Only a manifest that passed both the signature and the freshness check is recorded,
            // so an install never acts on anything less.
            LastManifest = manifest;

            var current = InstallContext.CurrentVersion;
            if (!IsNewer(manifest.Version, current))
                return new UpdateCheckResult(false, manifest.Version, manifest.Notes, false,
                    eligibility, $"MiriTo Backup {current} is up to date.");

            // When the installed version is below the manifest's minimum, the release is reported
            // as not available here, though Mandatory is still passed on for display.
            if (IsNewer(manifest.MinVersion, current))
                return new UpdateCheckResult(false, manifest.Version, manifest.Notes,
                    manifest.Mandatory, eligibility,
                    $"Version {manifest.Version} cannot be installed over {current}. "
                    + "Download and install it manually — your jobs and history will be kept.");

            // Checked before a download is offered, so that taking one does not end in a
            // refusal.
            var notCovered = NotCoveredMessage(manifest, updatesUntil);
            // Available but not installable: this tells the window that the remedy is renewal, not
            // an error or a retry.
            if (notCovered is not null)
                return new UpdateCheckResult(true, manifest.Version, manifest.Notes,
                    manifest.Mandatory, eligibility, notCovered) { CanInstall = false };

            // Nothing installs itself: the check only reports, and an install waits to be
            // asked for.
            return new UpdateCheckResult(true, manifest.Version, manifest.Notes,
                manifest.Mandatory, eligibility, $"MiriTo Backup {manifest.Version} is available.")
            { CanInstall = RouteFor(manifest, eligibility) != UpdateRoute.None };
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException
                                        or NotSupportedException)
        {
            // Logged at debug level only; the returned message is what the user sees.
            AppLog.Debug("Update check failed: " + ex.Message);
            return new UpdateCheckResult(false, null, null, false, eligibility,
                "Could not reach the update service. This does not affect your backups.");
        }
    }

    /// <summary>
    /// Why the downloads of a new version are no longer covered, when they are not. Null
    /// when <see cref="UpdatesPeriod.Covers(DateTimeOffset?, DateOnly?)"/> covers the release,
    /// when the account states no end date, or when the release date cannot be read.
    /// </summary>
    internal static string? NotCoveredMessage(UpdateManifest manifest, DateTimeOffset? updatesUntil)
    {
        // With no end date stated, every release counts as covered.
        if (updatesUntil is not { } untilAt) return null;

        // Only the exact yyyy-MM-dd form is read; any other release text is treated as covered
        // instead of blocking the update.
        if (!DateOnly.TryParseExact(manifest.Released, "yyyy-MM-dd",
                System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.None, out var released))
            return null;

        if (UpdatesPeriod.Covers(untilAt, released))
            return null;

        // A manifest with no version is named by an empty string in the message.
        return UpdatesPeriod.NotCovered(manifest.Version ?? "", released, untilAt);
    }

    /// <summary>
    /// How a verified manifest should be acted on, given where this copy was installed.
    /// </summary>
    /// <remarks>
    /// The update goes in place when two things hold. First, the installation is already in
    /// the current layout, or it is a writable package that the installer does not manage.
    /// Second, the manifest carries a package for this flavour. Otherwise the installer is
    /// used, where it can run and the manifest names one. Nothing is installed before the
    /// route is known.
    /// </remarks>
    public static UpdateRoute RouteFor(UpdateManifest manifest, UpdateEligibility eligibility) =>
        RouteFor(manifest, eligibility, InstallContext.Flavour, InstallContext.InstallerManaged);

    /// <summary>The same decision, with every input explicit.</summary>
    public static UpdateRoute RouteFor(UpdateManifest manifest, UpdateEligibility eligibility,
        string flavour, bool installerManaged)
    {
        // A writable package qualifies for in-place only when the installer does not also manage
        // it.
        bool inPlaceWhole = eligibility == UpdateEligibility.WritablePackage
                            && !installerManaged;
        // In-place wins whenever both routes are open; the installer is the fallback, and None
        // means neither applies.
        return (eligibility == UpdateEligibility.AlreadyCurrentLayout || inPlaceWhole)
               && manifest.PackageFor(flavour) is not null
            ? UpdateRoute.InPlace
            : InstallContext.CanRunInstaller(eligibility) && manifest.Setup is not null
                ? UpdateRoute.Installer
                : UpdateRoute.None;
    }

    /// <summary>
    /// Fetches and installs the version named by the last check, through the route this
    /// copy can take. Returns whether the process should stop for the update to take
    /// effect, and a message either way.
    /// </summary>
    /// <remarks>
    /// The checksum is the only thing authenticating the download beyond TLS, and it comes
    /// from the signed manifest. The download is checked against it before anything is
    /// started.
    /// </remarks>
    public async Task<(bool Installing, string Message)> DownloadAndInstallAsync(
        IProgress<UpdateProgress>? progress = null, CancellationToken ct = default)
    {
        // Eligibility is read again at install time rather than taken from the check.
        var eligibility = InstallContext.Eligibility();

        // A client that already knows what is there does not ask twice.
        var manifest = LastManifest;
        if (manifest is null)
        {
            // The stored end date is passed on, so this implicit check applies the same coverage
            // rule as an explicit one.
            var checked_ = await CheckAsync(_updatesUntil, ct).ConfigureAwait(false);
            if (!checked_.Available)
                return (false, checked_.Message ?? "No update is available.");
            manifest = LastManifest;
        }

        // Guards the case where a check reports availability yet leaves no manifest recorded.
        if (manifest is null)
            return (false, "No verified update information is available.");

        // The version rules of the check are applied again, since a recorded manifest may be
        // one the check reported as up to date or not installable here.
        var current = InstallContext.CurrentVersion;
        if (!IsNewer(manifest.Version, current))
            return (false, $"MiriTo Backup {current} is up to date.");
        if (IsNewer(manifest.MinVersion, current))
            return (false, $"Version {manifest.Version} cannot be installed over {current}. "
                + "Download and install it manually — your jobs and history will be kept.");

        // Checked again at the point of installing, against the end date the last check
        // was given.
        var notCovered = NotCoveredMessage(manifest, _updatesUntil);
        // Re-tested here because a manifest can be installed without a fresh check.
        if (notCovered is not null)
            return (false, notCovered);

        // The route is recomputed from the same inputs as PlannedRoute, so the user is offered
        // what will actually run.
        return RouteFor(manifest, eligibility) switch
        {
            UpdateRoute.InPlace => await InPlaceAsync(manifest, progress, ct).ConfigureAwait(false),
            UpdateRoute.Installer =>
                await RunInstallerAsync(manifest, progress, ct).ConfigureAwait(false),
            _ => (false, InstallContext.Explain(eligibility) is { Length: > 0 } reason
                ? reason
                : $"Version {manifest.Version} is available, but not as an update this installation "
                  + "can apply. Download it from mirito.app/backup — your jobs, schedules and "
                  + "history will be kept."),
        };
    }

    /// <summary>
    /// Downloads the installer, proves its hash against the signed manifest, and starts it
    /// on its ordinary path with no arguments, which upgrades the existing installation.
    /// </summary>
    /// <remarks>
    /// The file is held open from its proof until the installer has been started, and only
    /// reads are shared. It therefore cannot be swapped between the two. This is the same
    /// shape as <see cref="InPlaceAsync"/>.
    /// </remarks>
    private async Task<(bool, string)> RunInstallerAsync(
        UpdateManifest manifest, IProgress<UpdateProgress>? progress, CancellationToken ct)
    {
        // Non-null because RouteFor picks Installer only when Setup is present.
        var setup = manifest.Setup!;
        // A unique folder per attempt, so the CreateNew in DownloadAsync never meets a file left
        // by an earlier attempt.
        var work = Path.Combine(Path.GetTempPath(), $"MiriToUpdate-{Guid.NewGuid():N}");
        Directory.CreateDirectory(work);
        var exe = Path.Combine(work, $"MiriToBackup-{manifest.Version}-setup.exe");

        try
        {
            progress?.Report(new UpdateProgress("Downloading", 0, $"MiriTo Backup {manifest.Version}"));
            await DownloadAsync(setup, exe, progress, ct).ConfigureAwait(false);

            progress?.Report(new UpdateProgress("Verifying", 0, "Checking the download"));
            // The await using keeps the verified handle open until this method returns, which is
            // after Process.Start below.
            await using var verified = await OpenVerifiedAsync(exe, setup.Sha256, ct).ConfigureAwait(false);
            if (verified is null)
            {
                Discard(work);
                return (false, "The downloaded installer did not match its published checksum, "
                    + "so it was discarded and not run. Nothing was changed.");
            }

            progress?.Report(new UpdateProgress("Starting the installer", 100, "Waiting for approval"));
            // Shell execution lets Windows raise the elevation prompt; a refusal arrives as the
            // Win32Exception caught next.
            Process.Start(new ProcessStartInfo(exe) { UseShellExecute = true });

            return (true,
                $"Installing MiriTo Backup {manifest.Version}. This console will close so the "
                + "installer can replace it — your backups and schedules keep running.");
        }
        catch (System.ComponentModel.Win32Exception ex) when (ex.NativeErrorCode == 1223)
        {
            // Code 1223 is the refused administrator prompt, as in InPlaceAsync.
            Discard(work);
            return (false, "The update was cancelled. Nothing was changed.");
        }
        catch (Exception ex)
        {
            AppLog.Warn("Installer update failed: " + ex.Message);
            Discard(work);
            return (false, $"The update could not be started, and nothing was changed. {Explain(ex)}");
        }
    }

    /// <summary>
    /// A status code is shown when the response had one, for example "(HTTP 404)".
    /// </summary>
    private static string Explain(Exception ex) => ex switch
    {
        HttpRequestException h
            => $"The download could not be fetched{(h.StatusCode is { } c ? $" (HTTP {(int)c})" : "")}. "
               + "Try again, or download it from mirito.app/backup.",
        TaskCanceledException => "The download timed out. Try again, or download it from mirito.app/backup.",
        _ => ex.Message,
    };

    private static void Discard(string folder)
    {
        // Best effort: a folder still in use is left behind instead of failing the update.
        try { Directory.Delete(folder, recursive: true); } catch (Exception) { }
    }

    private async Task<(bool Installing, string Message)> InPlaceAsync(
        UpdateManifest manifest, IProgress<UpdateProgress>? progress, CancellationToken ct)
    {
        // Non-null because RouteFor picks InPlace only when a package exists for this flavour.
        var package = manifest.PackageFor(InstallContext.Flavour)!;
        var work = Path.Combine(Path.GetTempPath(), $"MiriToUpdate-{Guid.NewGuid():N}");
        Directory.CreateDirectory(work);
        var archive = Path.Combine(work, "package.zip");

        try
        {
            progress?.Report(new UpdateProgress("Downloading", 0, $"MiriTo Backup {manifest.Version}"));
            await DownloadAsync(package, archive, progress, ct).ConfigureAwait(false);

            progress?.Report(new UpdateProgress("Verifying", 0, "Checking the download"));
            var staged = Path.Combine(work, "staged");
            // Unpacked from the stream that was proved, so there is no name to swap after
            // the check.
            bool accepted;
            await using (var verified = await OpenVerifiedAsync(archive, package.Sha256, ct).ConfigureAwait(false))
            {
                accepted = verified is not null;
                if (verified is not null)
                {
                    progress?.Report(new UpdateProgress("Preparing", 0, "Unpacking"));
                    // ZipArchive reads from the current position, so the stream is put back at its
                    // start.
                    verified.Position = 0;
                    // leaveOpen, because the enclosing await using owns the verified stream.
                    using var zip = new ZipArchive(verified, ZipArchiveMode.Read, leaveOpen: true);
                    // Extraction into a fresh folder; it throws if an entry would overwrite an
                    // existing file.
                    zip.ExtractToDirectory(staged);
                }
            }
            if (!accepted)
            {
                Discard(work);
                return (false, "The downloaded file did not match its published checksum, so it "
                    + "was discarded. Nothing was changed. Try again, or download it manually.");
            }

            // All three executables must be present before anything is launched; a partial package
            // changes nothing.
            foreach (var required in new[] { "MiriTo.App.exe", "MiriTo.Agent.exe", "MiriTo.Updater.exe" })
            {
                if (!File.Exists(Path.Combine(staged, required)))
                {
                    Discard(work);
                    return (false, "The update package was incomplete, so it was discarded. "
                        + "Nothing was changed.");
                }
            }

            progress?.Report(new UpdateProgress("Installing", 100, "Restarting to finish"));
            var launch = LaunchUpdater(staged, manifest.Version);
            // On failure the staged files are removed and the updater's own message is returned
            // unchanged.
            if (!launch.Started)
            {
                Discard(work);
                return launch;
            }
            return (true, $"Installing MiriTo Backup {manifest.Version}. The application will restart.");
        }
        catch (System.ComponentModel.Win32Exception ex) when (ex.NativeErrorCode == 1223)
        {
            // The administrator prompt was refused.
            Discard(work);
            return (false, "The update was cancelled. Nothing was changed.");
        }
        catch (Exception ex)
        {
            AppLog.Warn("Update failed: " + ex.Message);
            Discard(work);
            return (false, $"The update could not be installed, and nothing was changed. {Explain(ex)}");
        }
    }

    /// <summary>
    /// Writes one release asset to <paramref name="target"/>, streaming it and reporting
    /// progress. This is the installer on the installer route and the archive on the
    /// in-place one.
    /// </summary>
    internal async Task DownloadAsync(
        UpdatePackage package, string target,
        IProgress<UpdateProgress>? progress, CancellationToken ct)
    {
        using var response = await SendAsync(package.Url,
            HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();

        // A size of zero or less means none was published, and then no bound is applied.
        var limit = package.Size;
        var offered = response.Content.Headers.ContentLength;
        // Refused from the headers alone, before any body is read.
        if (limit > 0 && offered is > 0 && offered > limit)
            throw new InvalidDataException(
                $"The server offered {offered} bytes for a file published as {limit}, so it was not downloaded.");

        // Progress uses the server's length when given, otherwise the published size.
        var total = offered ?? package.Size;

        await using var source = await response.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
        // CreateNew makes this fail rather than write into a file that already exists.
        await using var destination = new FileStream(target, FileMode.CreateNew,
            FileAccess.Write, FileShare.None);

        var buffer = new byte[81920];
        long done = 0;
        int lastReported = -1;
        while (await source.ReadAsync(buffer, ct).ConfigureAwait(false) is var read && read > 0)
        {
            // Bounded as it is written, not after it has all been taken. The file is
            // abandoned the moment it passes the size it was published with.
            if (limit > 0 && done + read > limit)
                throw new InvalidDataException(
                    $"The download ran past the published size of {limit} bytes, so it was "
                    + "abandoned.");

            await destination.WriteAsync(buffer.AsMemory(0, read), ct).ConfigureAwait(false);
            done += read;
            if (total > 0)
            {
                // For example, 50 MB done of 200 MB gives 25; a report goes out only when the
                // whole percentage changes, so there are about 101 at most.
                var pct = (int)(done * 100 / total);
                if (pct != lastReported)
                {
                    lastReported = pct;
                    progress?.Report(new UpdateProgress("Downloading", pct,
                        $"{done / 1024 / 1024} MB of {total / 1024 / 1024} MB"));
                }
            }
        }
    }

    /// <summary>
    /// Opens <paramref name="path"/> and proves what it holds against the published SHA-256.
    /// It returns the stream, positioned at its start and sharing only reads. If the hash
    /// does not match, it returns <c>null</c> and the stream is already disposed. Callers
    /// hold this stream across what they do next, so the bytes cannot be swapped between
    /// the proof and their use.
    /// </summary>
    internal static async Task<FileStream?> OpenVerifiedAsync(
        string path, string expectedSha256, CancellationToken ct)
    {
        // FileShare.Read refuses any writer while this handle is open, which is what holds the
        // bytes still after the proof.
        var stream = new FileStream(path, FileMode.Open, FileAccess.Read,
            FileShare.Read, bufferSize: 64 * 1024, useAsync: true);
        try
        {
            // 64 lowercase hex characters; the comparison below ignores case, so the published
            // hash may use either.
            var hash = Convert.ToHexString(
                await SHA256.HashDataAsync(stream, ct).ConfigureAwait(false)).ToLowerInvariant();
            if (!hash.Equals(expectedSha256, StringComparison.OrdinalIgnoreCase))
            {
                AppLog.Warn($"Update rejected: {Path.GetFileName(path)} expected SHA-256 "
                    + $"{expectedSha256}, got {hash}.");
                await stream.DisposeAsync().ConfigureAwait(false);
                return null;
            }
            stream.Position = 0;
            return stream;
        }
        catch
        {
            // Any failure, cancellation included, closes the handle before the exception
            // propagates.
            await stream.DisposeAsync().ConfigureAwait(false);
            throw;
        }
    }

    private static (bool Started, string Message) LaunchUpdater(string staged, string version)
    {
        var install = InstallContext.InstallFolder;
        var updater = Path.Combine(staged, "MiriTo.Updater.exe");
        if (!File.Exists(updater))
        {
            // The verified archive carries no updater. Nothing has been touched yet.
            AppLog.Warn($"Update package has no MiriTo.Updater.exe at {staged}.");
            return (false, "The update package did not contain the updater, so nothing was "
                + "changed. Download the release from mirito.app/backup — your jobs, "
                + "schedules and history will be kept.");
        }
        // Elevated when the service is running or when this user cannot write to the
        // install folder; otherwise started plainly.
        var redirect = AgentServiceRunning() || !InstallContext.CanWriteInstallFolder;
        // Started on its own, so the console — or the CLI — can exit and let go of the
        // executables it is about to replace.
        var started = Process.Start(new ProcessStartInfo(updater)
        {
            UseShellExecute = true,
            Verb = redirect ? "runas" : "",
            WorkingDirectory = staged,
            // ArgumentList quotes each element, so folders with spaces arrive intact.
            ArgumentList =
            {
                "--staged", staged,
                "--install", install,
                "--pid", Environment.ProcessId.ToString(),
                "--version", version,
            },
        });
        // Process.Start can return null without throwing when shell execution starts no new
        // process.
        return started is null
            ? (false, "The updater could not be started, and nothing was changed.")
            : (true, "");
    }

    /// <summary>
    /// Whether the MiriToAgent service reports itself as running. False when it cannot
    /// be asked.
    /// </summary>
    private static bool AgentServiceRunning()
    {
        try
        {
            // The state is read from sc.exe output text; any failure to run it counts as not
            // running.
            var psi = new ProcessStartInfo("sc.exe", "query MiriToAgent")
            {
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true,
            };
            using var p = Process.Start(psi);
            if (p is null) return false;
            var output = p.StandardOutput.ReadToEnd();
            // Output has already been read to its end, so this wait is bounded at ten seconds.
            p.WaitForExit(10_000);
            return output.Contains("RUNNING", StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// Whether <paramref name="candidate"/> is later than <paramref name="installed"/>. Both
    /// are compared the same way as in <see cref="UpdateChecker"/>, after any pre-release
    /// suffix has been trimmed. False when either version cannot be read.
    /// </summary>
    public static bool IsNewer(string? candidate, string installed)
    {
        // An unreadable candidate is never newer, so a malformed manifest version offers nothing.
        if (!Version.TryParse(Trim(candidate), out var a)) return false;
        if (!Version.TryParse(Trim(installed), out var b)) return false;
        return UpdateChecker.Full(a) > UpdateChecker.Full(b);
    }

    // Drops a pre-release suffix ("1.2.3-beta" becomes "1.2.3"), which Version.TryParse
    // would refuse.
    private static string? Trim(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return null;
        var dash = value.IndexOf('-');
        // A dash at position 0 leaves the value whole, and Version.TryParse then refuses it.
        return dash <= 0 ? value : value.Substring(0, dash);
    }

    /// <summary>The update version feed (/v1/backup/updates) this check fetches.</summary>
    private sealed class Feed
    {
        [JsonPropertyName("version")] public string? Version { get; set; }
        [JsonPropertyName("manifest")] public string? Manifest { get; set; }
    }

    /// <summary>
    /// How a verified manifest will be acted on, by the check and by the install alike.
    /// </summary>
    public enum UpdateRoute
    {
        /// <summary>Neither route is open to this installation.</summary>
        None,
        /// <summary>The package is staged and handed to the updater.</summary>
        InPlace,
        /// <summary>The installer upgrades the installation.</summary>
        Installer
    }
}
