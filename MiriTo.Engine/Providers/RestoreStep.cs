using MiriTo.Contracts;

namespace MiriTo.Engine.Providers;

/// <summary>One backup of a restore chain, extracted to a file the engine can read.</summary>
public sealed record RestoreStep(string LocalFile, BackupKind Kind);
