using MiriTo.Core.Diagnostics;
using MiriTo.Core.Storage;
using MiriTo.Engine.Updates;

namespace MiriTo.Engine.Notifications;

/// <summary>
/// The agent's periodic look at the update feed. It asks <see cref="UpdateService"/>, records
/// what a verified manifest said in the settings (which the console reads to say "version X is
/// available"), and installs nothing: installing waits for someone to ask for it.
/// </summary>
public sealed class UpdateChecker
{
    private readonly SettingsStore _settings;

    public UpdateChecker(SettingsStore settings) => _settings = settings;

    /// <summary>
    /// Checks the feed unless update checks are switched off, in which case nothing is fetched
    /// and null is returned. Only a manifest that verified is recorded; an unverified answer,
    /// or none, leaves the recorded version and check time as they were.
    /// </summary>
    public async Task<UpdateCheckResult?> CheckAsync(CancellationToken ct)
    {
        if (!_settings.Get().CheckForUpdates) return null;

        // A service per check, so LastManifest is this check's verified manifest or nothing.
        var service = new UpdateService();
        var result = await service.CheckAsync(ct).ConfigureAwait(false);
        if (service.LastManifest is not { } manifest)
        {
            AppLog.Info("Update check: " + result.Message);
            return result;
        }

        // Read again after the fetch, so a setting saved meanwhile is not written back over.
        var settings = _settings.Get();
        settings.LatestVersion = manifest.Version;
        settings.LastUpdateCheckUtc = DateTime.UtcNow;
        await _settings.SaveAsync(settings, ct).ConfigureAwait(false);
        return result;
    }

    /// <summary>Whether <paramref name="candidate"/> is later than <paramref name="installed"/>.</summary>
    public static bool IsNewer(string? candidate, string installed) => UpdateService.IsNewer(candidate, installed);

    /// <summary>
    /// A version with its missing parts as zero, so "4.2" and "4.2.0.0" compare equal rather
    /// than the shorter one reading as older.
    /// </summary>
    public static Version Full(Version version)
        => new(version.Major, version.Minor, Math.Max(version.Build, 0), Math.Max(version.Revision, 0));
}
