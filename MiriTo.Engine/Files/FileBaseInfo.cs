namespace MiriTo.Engine.Files;

/// <summary>
/// The full backup a file-set differential builds on: its file list, the snapshot token it
/// recorded, the archive its own files are in, and when it was taken.
/// </summary>
public sealed record FileBaseInfo(FileManifest Manifest, string? CheckpointLsn, string FileName, DateTime CreatedUtc);
