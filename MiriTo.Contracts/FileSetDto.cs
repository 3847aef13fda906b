using System.Text.Json.Serialization;

namespace MiriTo.Contracts;

/// <summary>What gets backed up instead of a database, with the same kinds of storage
/// and the same schedule.</summary>
public sealed class FileSetDto
{
    /// <summary>
    /// A file set sits under JobDto.Files and is only used when IsFileJob is true.
    /// </summary>
    public string Name { get; set; } = "Files";
    /// <summary>Folders and drives to protect.</summary>
    public List<string> Sources { get; set; } = new();
    /// <summary>Folder and file names to leave out wherever they occur.</summary>
    public List<string> Excludes { get; set; } = new();
    public bool UseShadowCopy { get; set; } = true;
    /// <summary>Password of the account used to reach a network share.</summary>
    public string? SharePassword { get; set; }
    public bool HasStoredSharePassword { get; set; }
    public string ShareUser { get; set; } = "";
    public FileBackupMethod Method { get; set; }
    /// <summary>How many days removed files are kept under a mirror.</summary>
    public int MirrorKeepDays { get; set; } = 30;
    /// <summary>
    /// Not serialized, because it is worked out from Method.
    /// </summary>
    [JsonIgnore] public bool IsMirror => Method == FileBackupMethod.Mirror;

    /// <summary>
    /// The lists are copied into new lists, so editing a copy's Sources or Excludes leaves the
    /// original alone. The share password is copied too.
    /// </summary>
    public FileSetDto Copy() => new()
    {
        Name = Name, Sources = [.. Sources], Excludes = [.. Excludes],
        UseShadowCopy = UseShadowCopy, ShareUser = ShareUser,
        SharePassword = SharePassword, HasStoredSharePassword = HasStoredSharePassword,
        Method = Method, MirrorKeepDays = MirrorKeepDays
    };
}
