using MiriTo.Contracts;

namespace MiriTo.Engine.Scheduling;

/// <summary>One planned backup: when it runs, on the local wall clock, and what kind it takes.</summary>
public sealed record ScheduledRun(DateTime WhenLocal, BackupKind Kind);
