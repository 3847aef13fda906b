using System.Runtime.CompilerServices;

namespace MiriTo.Tests;

// MiriTo keeps its database, logs and temp files under MIRITO_HOME, read once per process:
// every test run gets a folder of its own before anything reads it.
static class TestHome
{
    [ModuleInitializer]
    internal static void Init()
    {
        if (string.IsNullOrWhiteSpace(Environment.GetEnvironmentVariable("MIRITO_HOME")))
            Environment.SetEnvironmentVariable("MIRITO_HOME", Directory.CreateTempSubdirectory("mirito-home-").FullName);
    }
}
