using MiriTo.Contracts;

namespace MiriTo.Core.Compliance;

/// <summary>
/// How serious a hole in the evidence is. Critical is declared first because the renderer lists
/// gaps in the order of the underlying value.
/// </summary>
public enum GapLevel
{
    Critical,
    Warning,
}

/// <summary>One restore drill run in the period, as the evidence pack lists it.</summary>
public sealed record DrillRecord(
    DateTime WhenUtc,
    string JobId,
    string JobName,
    string Database,
    VerificationResult Result,
    TimeSpan Duration);

/// <summary>
/// What can be recovered for one database of one job: the newest archive, where its copies are,
/// how they are protected, and what the drills proved.
/// </summary>
public sealed record DatabaseRecovery(
    string Database,
    string JobName,
    string Engine,
    string Server,
    DateTime? LastGoodBackupUtc,
    long LastGoodSizeBytes,
    int Copies,
    int OffMachineCopies,
    bool Encrypted,
    ImmutabilityMode Immutability,
    DateTime? LastDrillUtc,
    VerificationResult LastDrillResult,
    TimeSpan? Exposure,
    TimeSpan? MeasuredRestore,
    long MeasuredRestoreBytes);
