using System.Reflection;
using System.Text.RegularExpressions;
using MiriTo.Contracts;

namespace MiriTo.Tests.App;

// The console (WPF) can't run here, so its agent calls are read from its sources: each method it
// names must be one the pipe protocol defines, or the agent answers "unknown method".
public class AgentCallTests {
    [Fact]
    public void Every_console_call_names_a_protocol_method() {
        var known = typeof(IpcMethod).GetFields(BindingFlags.Public | BindingFlags.Static)
            .Select(f => (string)f.GetRawConstantValue()!).ToHashSet();
        var root = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(root.FullName, "MiriTo.sln"))) root = root.Parent!;
        var calls = Directory.EnumerateFiles(Path.Combine(root.FullName, "MiriTo.App"), "*.cs", SearchOption.AllDirectories)
            .SelectMany(f => Regex.Matches(File.ReadAllText(f), @"Call(?:Void)?Async(?:<[^(]*>)?\(\s*""([^""]+)""")
                .Select(m => (File: Path.GetFileName(f), Method: m.Groups[1].Value)))
            .ToList();
        Assert.True(calls.Count > 60, $"only {calls.Count} calls found");
        Assert.Empty(calls.Where(c => !known.Contains(c.Method)));
    }
}
