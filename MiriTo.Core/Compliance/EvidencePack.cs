using System;
using System.Collections.Generic;
using System.Linq;
using MiriTo.Contracts;

namespace MiriTo.Core.Compliance
{
    /// <summary>One Job, summed over its <c>Succeeded</c> / <c>Warning</c> / <c>Failed</c> run records.</summary>
    public sealed record JobActivity(
        string JobName,
        int Succeeded,
        int Warned,
        int Failed,
        long BytesWritten,
        DateTime? FirstRunUtc,
        DateTime? LastRunUtc,
        string Retention,
        bool DrillsEnabled,
        int DrillEveryDays,
        // A job's "OK" is not the same as "every database in the job can be restored". These two counts
        // give the databases this job proved restorable (`DatabasesProven`) out of all the databases it
        // covers (`DatabasesTotal`), so the Pack can say "N of M proven". Defaulted so existing
        // `JobActivity(...)` call sites keep compiling.
        int DatabasesProven = 0,
        int DatabasesTotal = 0);

    /// <summary>A declared hole in the evidence — the part the Pack does NOT paper over.</summary>
    public sealed record EvidenceGap(GapLevel Level, string Title, string Detail);

    /// <summary>
    /// The auditor's Evidence Pack: which databases were proven restorable, the backup/DR activity that
    /// produced that proof, and the holes left in it.
    /// </summary>
    public sealed record EvidencePack(
        string ReportId,
        DateTime GeneratedUtc,
        DateTime FromUtc,
        DateTime ToUtc,
        string Machine,
        string ProductVersion,
        IReadOnlyList<DatabaseRecovery> Databases,
        IReadOnlyList<JobActivity> Jobs,
        IReadOnlyList<DrillRecord> Drills,
        IReadOnlyList<EvidenceGap> Gaps,
        /// <summary>One finding per recovery-preparation control for the period. Gaps say what is not
        /// proven; these say what is. <see cref="Clean"/> does not look here, because controls and proof
        /// answer two different questions.</summary>
        IReadOnlyList<ControlFinding> Controls,
        int TotalRuns,
        int TotalSucceeded,
        int TotalFailed,
        long TotalBytes)
    {
        /// <summary>
        /// Only drills whose result is exactly Passed count here, and only exactly Failed counts
        /// below. Any other result lands in neither, so DrillsPassed + DrillsFailed can be less
        /// than Drills.Count. Both counts are recomputed over Drills on every read, and an empty
        /// list gives 0.
        /// </summary>
        public int DrillsPassed => Drills.Count(d => d.Result == VerificationResult.Passed);
        /// <summary>
        /// A failed drill does not by itself make the Pack unclean, because Clean reads only Gaps.
        /// </summary>
        public int DrillsFailed => Drills.Count(d => d.Result == VerificationResult.Failed);

        /// <summary>No holes declared.</summary>
        public bool Clean => Gaps.Count == 0;
    }
}
