using MiriTo.Engine.Files;

namespace MiriTo.Tests.Engine;

// What a file set leaves out and the names its sources are kept under in a backup.
public class FileSelectionTests
{
    static readonly string Root = Path.Combine(Path.GetTempPath(), "mirito-selection");

    [Fact]
    public void Names_match_anywhere_paths_match_below_the_source_and_a_trailing_slash_means_folders_only()
    {
        var selection = new FileSelection(["*.tmp", "cache/", "logs/**/*.log"], [Path.Combine(Root, "own")]);

        Assert.True(selection.IsExcluded(Path.Combine(Root, "src", "a", "x.TMP"), "a/x.TMP", false));
        Assert.True(selection.IsExcluded(Path.Combine(Root, "src", "a", "cache"), "a/cache", true));
        Assert.False(selection.IsExcluded(Path.Combine(Root, "src", "a", "cache"), "a/cache", false));
        Assert.True(selection.IsExcluded(Path.Combine(Root, "src", "logs", "2026", "run.log"), "logs/2026/run.log", false));
        Assert.True(selection.IsExcluded(Path.Combine(Root, "src", "logs", "run.log"), "logs/run.log", false));
        Assert.False(selection.IsExcluded(Path.Combine(Root, "src", "other", "run.log"), "other/run.log", false));
        // MiriTo's own folders are never read, and a sibling whose name merely starts the same is.
        Assert.True(selection.IsInExcludedRoot(Path.Combine(Root, "own", "archive.zip")));
        Assert.False(selection.IsInExcludedRoot(Path.Combine(Root, "owner", "file.txt")));
    }

    [Fact]
    public void Sources_with_one_folder_name_are_numbered_and_an_earlier_layout_keeps_its_names()
    {
        string first = Path.Combine(Root, "a", "Data"), second = Path.Combine(Root, "b", "Data");

        var roots = FileSelection.EntryRootsFor([(first, false), (second, false)]);
        Assert.Equal("Data", roots[FileSelection.SourceKey(first)!]);
        Assert.Equal("Data (2)", roots[FileSelection.SourceKey(second)!]);

        // The second source was backed up as "Data" before the first one was added.
        var layout = new List<FileManifest.SourceEntry> { new() { Path = second, Entry = "Data" } };
        roots = FileSelection.EntryRootsFor([(first, false), (second, false)], layout);
        Assert.Equal("Data", roots[FileSelection.SourceKey(second)!]);
        Assert.Equal("Data (2)", roots[FileSelection.SourceKey(first)!]);
    }
}
