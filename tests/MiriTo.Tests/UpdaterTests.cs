/*
 * Runs MiriTo.Updater.dll from the test output folder under dotnet, with given arguments and
 * MIRITO_HOME. It works on install and staged folders made under a temp root per test instance,
 * then checks exit codes and the files left behind.
 */
using System.Diagnostics;

namespace MiriTo.Tests;

// Runs the built MiriTo.Updater as a user would, on folders the test makes.
public class UpdaterTests : IDisposable {
    readonly string root = Directory.CreateTempSubdirectory("mirito-updater-").FullName;

    public void Dispose() => Directory.Delete(root, recursive: true);

    /// <summary>
    /// Stdin is closed at once so nothing waits on input. Both streams are read asynchronously
    /// before waiting, so a full pipe cannot stall the child, and after 60 seconds the test fails.
    /// </summary>
    static (int Code, string Output) RunUpdater(string? home, params string[] args) {
        var dll = Path.Combine(AppContext.BaseDirectory, "MiriTo.Updater.dll");
        var info = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true, RedirectStandardInput = true };
        info.ArgumentList.Add(dll);
        foreach (var a in args) info.ArgumentList.Add(a);
        // Overrides the MIRITO_HOME the test process has; null becomes an empty value.
        info.Environment["MIRITO_HOME"] = home ?? "";
        using var p = Process.Start(info)!;
        p.StandardInput.Close();
        var output = p.StandardOutput.ReadToEndAsync();
        var error = p.StandardError.ReadToEndAsync();
        Assert.True(p.WaitForExit(60_000), "the updater did not finish");
        return (p.ExitCode, output.Result + error.Result);
    }

    string MakeFolder(string name, params (string File, string Text)[] files) {
        var dir = Path.Combine(root, name);
        Directory.CreateDirectory(dir);
        foreach (var (file, text) in files) {
            var path = Path.Combine(dir, file);
            // Makes parent folders for nested names such as lib/new.dll.
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllText(path, text);
        }
        return dir;
    }

    [Fact]
    public void A_staged_release_is_applied_and_user_files_are_carried_over() {
        // old.dll is absent from the release and must go. notes.txt is absent too but must stay,
        // and no install.previous folder may remain.
        var install = MakeFolder("install", ("MiriTo.Agent.exe", "old"), ("old.dll", "old"), ("notes.txt", "mine"));
        var staged = MakeFolder("staged", ("MiriTo.Agent.exe", "new"), (Path.Combine("lib", "new.dll"), "new"));

        var (code, output) = RunUpdater(null, "--staged", staged, "--install", install, "--version", "2.0");

        Assert.True(code == 0, output);
        Assert.Equal("new", File.ReadAllText(Path.Combine(install, "MiriTo.Agent.exe")));
        Assert.True(File.Exists(Path.Combine(install, "lib", "new.dll")));
        Assert.False(File.Exists(Path.Combine(install, "old.dll")));
        Assert.Equal("mine", File.ReadAllText(Path.Combine(install, "notes.txt")));
        Assert.False(Directory.Exists(install + ".previous"));
    }

    [Fact]
    public void Refusals_change_nothing() {
        // A run with no arguments must exit with 2.
        Assert.Equal(2, RunUpdater(null).Code);

        var staged = MakeFolder("staged", ("MiriTo.Agent.exe", "new"));
        var notOurs = MakeFolder("other", ("readme.txt", "x"));
        // A folder without MiriTo.Agent.exe is refused with 3 and left as it was.
        Assert.Equal(3, RunUpdater(null, "--staged", staged, "--install", notOurs).Code);
        Assert.Equal("x", File.ReadAllText(Path.Combine(notOurs, "readme.txt")));

        var home = MakeFolder("home");
        var inside = MakeFolder(Path.Combine("home", "app"), ("MiriTo.Agent.exe", "old"));
        // An install folder inside MIRITO_HOME is refused with 3 as well, and its exe is
        // unchanged.
        Assert.Equal(3, RunUpdater(home, "--staged", staged, "--install", inside).Code);
        Assert.Equal("old", File.ReadAllText(Path.Combine(inside, "MiriTo.Agent.exe")));
    }
}
