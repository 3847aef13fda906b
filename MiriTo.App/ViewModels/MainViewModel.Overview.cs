using MiriTo.Core.Analytics;

namespace MiriTo.App.ViewModels;

public sealed partial class MainViewModel
{
    /// <summary>
    /// Recomputes the overview from what the console last loaded: the jobs, the history, and the
    /// agent's recovery and readiness reports.
    /// </summary>
    public void RefreshOverview()
    {
        Overview = OverviewCalculator.Compute(
            [.. Jobs], [.. History], DateTime.UtcNow,
            archivesEncrypted: Settings.EncryptArchives,
            archivePasswordSaved: Settings.ArchivePasswordSavedUtc is not null,
            drills: _recovery.Drills,
            posture: _recovery.Databases,
            readiness: _readiness.Checks,
            unprotected: _readiness.Unprotected);
    }
}
