namespace MiriTo.Engine.Providers;

/// <summary>An install of an engine's command-line tools: its folder, the tool found there, its version and where it was found.</summary>
public sealed record ToolLocation(string BinFolder, string Exe, string Version, string Source);

/// <summary>A local SQL Server instance as its setup recorded it.</summary>
public sealed record SqlInstance(string Name, string Display, string Edition, string Version)
{
    /// <summary>The server name to connect to: the machine for the default instance, machine\name otherwise.</summary>
    public string ConnectionTarget => Name.Equals("MSSQLSERVER", StringComparison.OrdinalIgnoreCase)
        ? "localhost"
        : @"localhost\" + Name;
}
