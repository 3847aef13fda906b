using MiriTo.Contracts;
using MiriTo.Core.Licensing;

namespace MiriTo.Service.Ipc;

/// <summary>
/// The service enforces the licence, not the editor.
///
/// Everything a tier withholds is mirrored here, because trusting the UI is how a
/// licence gets defeated. The checks are deliberately concrete -- "which limit is
/// this edit pushing past" -- rather than a generic permission prompt, so the
/// message that comes back over the pipe is one the editor can show verbatim.
/// </summary>
public static class LicenceEnforcement
{
    /// <summary>Throws if saving <paramref name="incoming"/> would exceed the licence.</summary>
    public static void Validate(FeatureGate gate, JobDto incoming, IReadOnlyList<JobDto> existing)
    {
        // The datacentre edition is the entitlement itself; with nothing to enforce
        // there is no reason to walk a job list on every save.
        if (gate.IsDatacenter)
        {
            // None of the limits or feature checks below apply to this edition, so every save
            // passes.
            return;
        }

        // The job's own earlier version is left out here so that an edit is never counted twice
        // against a limit.
        var others = existing.Where(j => j.Id != incoming.Id).ToList();
        // When previous is null the save is a new job, and every "already in place" exemption
        // below fails for it.
        var previous = existing.FirstOrDefault(j => j.Id == incoming.Id);

        // How many jobs there are. Only a new job is counted against it; editing or
        // deleting one always passes, so an over-limit install can get back under it.
        if (previous is null && others.Count >= gate.MaxJobs)
        {
            throw new InvalidOperationException(gate.ExplainJobLimit());
        }

        // A limit on how many file sets exist. Editing an existing file set is left
        // alone; it is a definition of what is already backed up rather than a new one.
        if (incoming.IsFileJob)
        {
            var fileSets = others.Count(j => j.IsFileJob);
            // A job switched from a database job to a file job counts as a new file set, because
            // previous is only the same job by Id.
            var isNew = previous?.IsFileJob != true;
            if (isNew && fileSets >= gate.MaxFileSets)
            {
                throw new InvalidOperationException(
                    $"The Solo edition backs up {gate.MaxFileSets} file set. Add these folders to the existing " +
                    "file set, or move to Server for as many as you need.");
            }
        }

        // Databases across every job, counted against what this one would add. A
        // job being edited is compared with itself removed so a count first entered
        // before the limit existed does not become unsaveable.
        //
        // A file job has no databases; counting them would put a Solo install that
        // did its own job in breach of the licence it paid for.
        static int Databases(JobDto j) => j.IsFileJob ? 0 : j.Databases.Count;

        var databases = others.Sum(Databases) + Databases(incoming);
        // A job may keep the database count it already had but never grow past it. With others
        // holding 8, a limit of 10 and the previous version holding 5, allowed is 13. So 5
        // databases save (13) and 6 are refused (14).
        var allowed = others.Sum(Databases) + (previous is null ? 0 : Databases(previous));
        if (databases > Math.Max(gate.MaxDatabases, allowed))
        {
            throw new InvalidOperationException(gate.ExplainDatabaseLimit());
        }

        // A job already over the destination limit may keep the destinations it has.
        var destinations = Math.Max(gate.MaxDestinationsPerJob, previous?.Destinations.Count ?? 0);
        // With a limit of 2, a job that already has 4 destinations may save up to 4 but not 5.
        if (incoming.Destinations.Count > destinations)
        {
            throw new InvalidOperationException(gate.ExplainDestinationLimit());
        }

        // A destination kind already carrying the job can stay, whatever its kind,
        // so a downgrade does not strand it. New ones of a gated kind are refused.
        foreach (var destination in incoming.Destinations)
        {
            // Grandfathering goes by kind, not by Id, so a second destination of a kind the job
            // already uses also passes.
            var existingDestination = previous?.Destinations.Any(d => d.Kind == destination.Kind) == true;
            if (!existingDestination && !gate.AllowsDestination(destination.Kind))
            {
                throw new InvalidOperationException(
                    $"{destination.DisplayName} needs the Server edition. The Solo edition stores backups on a " +
                    "local folder, a network share or OneDrive.");
            }
        }

        // The *engine* is gated, not the database. A job already on a gated engine
        // keeps it if its databases later change, because refusing a save would strand
        // the file until someone edits it by hand; but a job cannot be moved onto one.
        if (!gate.AllowsEngine(incoming.Connection.Engine) &&
            previous?.Connection.Engine != incoming.Connection.Engine)
        {
            throw new InvalidOperationException(
                $"{incoming.EngineLabel} is supported in the Datacenter edition. " +
                "The Solo and Server editions back up SQL Server, MySQL, MariaDB and PostgreSQL.");
        }

        // Like the engine check, an SSH tunnel already in use stays allowed and only turning one
        // on is refused.
        if (!gate.SshTunnel && incoming.Connection.UseSshTunnel && previous?.Connection.UseSshTunnel != true)
        {
            throw new InvalidOperationException(
                FeatureGate.Explain("Connecting through an SSH tunnel", false));
        }

        // Schedule features. Enabling one needs the tier; leaving an existing one in
        // place through a downgrade does not.
        var schedule = incoming.Schedule;
        if (schedule is not null)
        {
            if (schedule.DiffEnabled && !gate.DifferentialBackups &&
                previous?.Schedule?.DiffEnabled != true)
            {
                throw new InvalidOperationException(
                    FeatureGate.Explain("Differential backup", true));
            }

            if (schedule.LogEnabled && !gate.LogBackups &&
                previous?.Schedule?.LogEnabled != true)
            {
                throw new InvalidOperationException(FeatureGate.Explain("Transaction-log backup", false));
            }
        }

        // Retention. The check only bites when GFS is newly enabled, so switching
        // GFS off again later always works.
        var allRetention = incoming.AllRetention().ToList();
        // A new job has no retention, so any GFS or minimum age on it counts as newly enabled.
        var previousRetention = previous?.AllRetention().ToList() ?? [];

        if (!gate.GfsRetention && allRetention.Any(r => r.GfsEnabled) &&
            !previousRetention.Any(r => r.GfsEnabled))
        {
            throw new InvalidOperationException(
                FeatureGate.Explain("Grandfather-father-son retention", false));
        }

        // Purge protection. Only a *longer* minimum age is new, so one already in
        // place survives a downgrade.
        var minimumAge = allRetention.Select(r => r.MinimumAgeDays).DefaultIfEmpty(0).Max();
        // Only the largest minimum age matters. Lowering one, or adding retention whose age stays
        // at or below the old maximum, always passes.
        var previousMinimumAge = previousRetention.Select(r => r.MinimumAgeDays).DefaultIfEmpty(0).Max();
        if (!gate.MinimumRetentionAge && minimumAge > previousMinimumAge)
        {
            throw new InvalidOperationException(
                FeatureGate.Explain("A minimum retention age", true));
        }

        // Immutable storage. Only a destination that newly turns immutability on
        // is refused.
        if (!gate.ImmutableStorage && incoming.Destinations.Any(d =>
                d.Immutability != ImmutabilityMode.None &&
                (previous is null ||
                 !previous.Destinations.Any(p => p.Id == d.Id && p.Immutability != ImmutabilityMode.None))))
        {
            throw new InvalidOperationException(
                FeatureGate.Explain("Immutable storage", false));
        }

        // Restore drills and notifications. Enabling one is refused; leaving an
        // existing one in place through a downgrade is not, because blocking the
        // save would strand it until someone turned it off by hand.
        if (!gate.RestoreDrills && (incoming.Drill?.Enabled ?? false) &&
            previous?.Drill?.Enabled != true)
        {
            throw new InvalidOperationException(FeatureGate.Explain("Automated restore drills", false));
        }

        if (!gate.EmailNotifications && (incoming.Email?.Enabled ?? false) &&
            previous?.Email?.Enabled != true)
        {
            throw new InvalidOperationException(FeatureGate.Explain("Email notification", true));
        }

        if (!gate.Webhooks && (incoming.Webhook?.Enabled ?? false) &&
            previous?.Webhook?.Enabled != true)
        {
            throw new InvalidOperationException(FeatureGate.Explain("Outbound webhook", true));
        }

        if (!gate.PrePostCommands && (incoming.Commands?.Enabled ?? false) &&
            previous?.Commands?.Enabled != true)
        {
            throw new InvalidOperationException(FeatureGate.Explain("Commands before and after a backup", true));
        }

        if (!gate.PrePostCommands && (incoming.RestoreCommands?.Enabled ?? false) &&
            previous?.RestoreCommands?.Enabled != true)
        {
            throw new InvalidOperationException(FeatureGate.Explain("Commands before and after a restore", true));
        }
    }

    /// <summary>
    /// Checks a run request against the licence. An edition that gates differential
    /// or log backups refuses one the job's schedule does not configure.
    /// </summary>
    public static void ValidateRun(FeatureGate gate, JobDto job, BackupKind kind,
        IReadOnlyList<string> databases, IReadOnlyList<JobDto> existing)
    {
        // Here the exemption comes from the stored job's schedule, not from a previous version. A
        // run of a kind the schedule already enables passes even on a lower edition.
        if (kind == BackupKind.Differential && !gate.DifferentialBackups && job.Schedule?.DiffEnabled != true)
        {
            throw new InvalidOperationException(FeatureGate.Explain("Differential backup", true));
        }

        if (kind == BackupKind.TransactionLog && !gate.LogBackups && job.Schedule?.LogEnabled != true)
        {
            throw new InvalidOperationException(FeatureGate.Explain("Transaction-log backup", false));
        }

        // Databases the job does not name count against the database limit.
        var databasesInUse = existing.Sum(j => j.Databases.Count);
        // Names are compared without regard to case, so a run request naming a listed database in
        // different case adds nothing to the count.
        var incoming = databases.Count(d => !job.Databases.Contains(d, StringComparer.OrdinalIgnoreCase));
        // Unlike Validate, this sum includes the database list of file jobs and counts every job
        // in existing. Requests that add no new database always pass, even on an install already
        // over the limit.
        if (incoming > 0 && databasesInUse + incoming > gate.MaxDatabases)
        {
            throw new InvalidOperationException(gate.ExplainDatabaseLimit());
        }
    }

    public static void ValidateDrill(FeatureGate gate, JobDto job)
    {
        if (gate.RestoreDrills)
        {
            return;
        }

        var drill = job.Drill;
        // Without the drill entitlement, a drill is refused only when the job has neither an
        // enabled drill nor a recorded past run. Either one lets it go ahead after a downgrade.
        if (drill?.Enabled != true && drill?.LastRunUtc is null)
        {
            throw new InvalidOperationException(FeatureGate.Explain("A restore drill", false));
        }
    }

    /// <summary>
    /// Limits are read from the gate of the same service instance that supplies the status, so the
    /// summary shows the limits in force for the edition it names.
    /// </summary>
    public static LicenceDto ToDto(LicenceService licence, int databasesInUse)
    {
        var status = licence.Current;
        var gate = licence.Gate;

        return new LicenceDto
        {
            Edition = status.Edition.ToString(),
            Holder = status.Holder,
            MaskedKey = Mask(status.Key),
            Seats = status.Seats,
            ExpiresUtc = status.Expires?.UtcDateTime,
            UpdatesUntilUtc = status.UpdatesUntil?.UtcDateTime,
            InGrace = status.InGrace,
            GraceEndsUtc = status.GraceEnds?.UtcDateTime,
            Message = status.Message,

            Fingerprint = LicenceService.OfflineFingerprint,

            MaxJobs = gate.MaxJobs,
            MaxDatabases = gate.MaxDatabases,
            MaxDestinationsPerJob = gate.MaxDestinationsPerJob,
            DatabasesInUse = databasesInUse
        };
    }

    /// <summary>``ABCD…VWXYZ`` -- enough to tell two keys apart, not enough to share one.</summary>
    private static string? Mask(string? key)
    {
        // Null and whitespace keys both come back as null, so the summary never shows a blank key.
        if (string.IsNullOrWhiteSpace(key))
        {
            return null;
        }

        // A 20-character key shows its first 4 and last 5 characters around an ellipsis, so 11
        // characters are hidden.
        return key.Length <= 9 ? key : $"{key[..4]}…{key[^5..]}";
    }
}
