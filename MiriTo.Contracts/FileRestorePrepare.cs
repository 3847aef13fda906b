namespace MiriTo.Contracts;

/// <summary>How to find a file inside a saved point.</summary>
public sealed class FileListRequestDto
{
    public string JobId { get; set; } = "";
    public string? ArtifactId { get; set; }
    /// <summary>
    /// An empty string means the top level of the saved point.
    /// </summary>
    public string Folder { get; set; } = "";
    /// <summary>
    /// An empty string means no filter is applied.
    /// </summary>
    public string Search { get; set; } = "";
}

public sealed class FileListItemDto
{
    public string Name { get; set; } = "";
    public string Path { get; set; } = "";
    public string OriginalPath { get; set; } = "";
    public bool IsFolder { get; set; }
    public long Size { get; set; }
    public DateTime? ModifiedUtc { get; set; }
    /// <summary>How many files sit under a folder — 0 for a file.</summary>
    public int Files { get; set; }
}

/// <summary>One folder's level in a saved file point.</summary>
public sealed class FileListDto
{
    public string Folder { get; set; } = "";
    public List<FileListItemDto> Items { get; set; } = new();
    /// <summary>True when there were too many entries to return them all.</summary>
    public bool Truncated { get; set; }
    /// <summary>Everything in the point at or below this folder, not just what was returned.</summary>
    public int TotalFiles { get; set; }
    /// <summary>
    /// Like TotalFiles, this covers the whole subtree, not only the returned items.
    /// </summary>
    public long TotalBytes { get; set; }
    /// <summary>The index is still being built, so the result is empty for a reason —
    /// say that, otherwise it reads as "no folders here".</summary>
    public bool Pending { get; set; }
    /// <summary>
    /// Only meaningful while Pending is true.
    /// </summary>
    public int PendingPercent { get; set; }
    public string PendingMessage { get; set; } = "";
}

public sealed class FileEstimateDto
{
    public long Files { get; set; }
    public long Bytes { get; set; }
    public long Folders { get; set; }
    /// <summary>True when the count was cut off early — the count is a floor, not the total.</summary>
    public bool Truncated { get; set; }
    /// <summary>Things MiriTo had to give up on while making the count — a
    /// folder it could not read, a folder that moved underneath it, a link
    /// inside it — so they can be said rather than silently left out.</summary>
    public List<string> Problems { get; set; } = new();
}
