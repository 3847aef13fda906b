namespace MiriTo.Contracts;

/// <summary>What a request to get files back needs.</summary>
public sealed class FileRestoreRequestDto
{
    public string JobId { get; set; } = "";
    /// <summary>The saved point to restore from.</summary>
    public string? ArtifactId { get; set; }
    /// <summary>
    /// The paths to restore inside the saved point.
    /// </summary>
    public List<string> Include { get; set; } = new();
    public bool ToOriginalLocation { get; set; }
    /// <summary>
    /// Used when ToOriginalLocation is false.
    /// </summary>
    public string TargetFolder { get; set; } = "";
    public FileConflictMode Conflicts { get; set; }
    public bool RestorePermissions { get; set; }
}
