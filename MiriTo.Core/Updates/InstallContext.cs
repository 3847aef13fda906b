using System.Reflection;
using System.Security.Cryptography;
using System.Text.Json.Serialization;
using MiriTo.Core.Util;

namespace MiriTo.Core.Updates;

/// <summary>The shape of this installation.</summary>
public static class InstallContext
{
    public static string InstallFolder => AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar);

    /// <summary>
    /// hostpolicy.dll sitting beside the app means the runtime ships with it, so this is the
    /// portable build.
    /// </summary>
    public static string Flavour => File.Exists(Path.Combine(InstallFolder, "hostpolicy.dll"))
        ? "portable"
        : "compact";

    public static string CurrentVersion => typeof(InstallContext).Assembly.GetName().Version?.ToString() ?? "0.0.0.0";

    private static DateOnly? ReadReleaseDate()
    {
        foreach (var metadata in typeof(InstallContext).Assembly
            .GetCustomAttributes(typeof(AssemblyMetadataAttribute), inherit: false).Cast<AssemblyMetadataAttribute>())
        {
            // Only the exact key and yyyy-MM-dd format count; a malformed date reads as no date.
            if (metadata.Key == "MiriToReleaseDate"
                && DateOnly.TryParseExact(metadata.Value, "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture,
                    System.Globalization.DateTimeStyles.None, out DateOnly parsed))
                return parsed;
        }
        return null;
    }

    public static string UserAgent => "MiriToBackup/" + CurrentVersion + " (Windows; +https://backup-app.example/backup/)";

    /// <summary>The date this build was released, from assembly metadata. Null when the build carries none.</summary>
    public static DateOnly? ReleaseDate { get; } = ReadReleaseDate();

    public static UpdateEligibility Eligibility()
    {
        if (PackageContext.IsPackaged) return UpdateEligibility.StoreManaged;
        string folder = InstallFolder;
        // A \bin\ anywhere in the path marks a development build, whether it is writable or not.
        if (folder.Contains($"{Path.DirectorySeparatorChar}bin{Path.DirectorySeparatorChar}", StringComparison.OrdinalIgnoreCase))
            return UpdateEligibility.DevelopmentBuild;
        // An unwritable folder still permits an installer launch, which prompts for elevation.
        if (!CanWriteTo(folder)) return UpdateEligibility.NotWritable;
        return UpdateEligibility.WritablePackage;
    }

    /// <summary>True when a new package may be launched now.</summary>
    public static bool CanRunInstaller(UpdateEligibility eligibility) =>
        eligibility is UpdateEligibility.WritablePackage or UpdateEligibility.NotWritable;

    /// <summary>True when an installer's uninstaller (unins???.exe) sits in the install folder.</summary>
    public static bool InstallerManaged
    {
        // An unreadable folder counts as not installer-managed.
        get { try { return Directory.EnumerateFiles(InstallFolder, "unins???.exe").Any(); } catch (Exception) { return false; } }
    }

    /// <summary>True when a new build can be placed in the install folder without elevation.</summary>
    public static bool CanWriteInstallFolder => CanWriteTo(InstallFolder);

    public static string Explain(UpdateEligibility eligibility) => eligibility switch
    {
        UpdateEligibility.StoreManaged => "This copy was installed from the Microsoft Store, so Windows keeps it up to date. Check for updates in the Store app.",
        UpdateEligibility.NotWritable => "Installing needs administrator approval, which Windows will ask for.",
        UpdateEligibility.DevelopmentBuild => "This is a development build. In-place updates are disabled.",
        _ => "",
    };

    private static bool CanWriteTo(string folder)
    {
        try
        {
            // A unique name keeps this check from colliding with existing files.
            string probe = Path.Combine(folder, $".write-probe-{Guid.NewGuid():N}");
            // DeleteOnClose removes the probe once the stream is disposed, so a successful check
            // leaves nothing behind.
            using var stream = File.Create(probe, 1, FileOptions.DeleteOnClose);
            return true;
        }
        catch (Exception) { return false; }
    }
}

/// <summary>
/// Anti-replay for signed manifests. An artefact cannot say how old it is on its own,
/// so the newest accepted issue date is remembered on this machine and an older
/// manifest is refused.
/// </summary>
public static class ManifestFreshness
{
    public static string DefaultStatePath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MiriTo", "update-issued.txt");

    /// <summary><c>false</c> when the manifest carries no date or is older than anything
    /// this machine has seen, less <see cref="Slack"/>; otherwise <c>true</c>, remembering
    /// the newest date.</summary>
    public static bool Accept(UpdateManifest manifest, string? statePath = null)
    {
        // A manifest with no issue date is always refused.
        if (manifest.Issued is not { } claimed) return false;
        // An unspecified kind is taken as UTC, not local time, so the same text compares equally
        // on every machine.
        DateTime issued = claimed.Kind == DateTimeKind.Unspecified ? DateTime.SpecifyKind(claimed, DateTimeKind.Utc) : claimed.ToUniversalTime();
        string path = statePath ?? DefaultStatePath;
        DateTime? seen = Read(path);
        // Slack: a wall clock that stepped back must not wedge updates forever.
        if (seen is { } last && issued < last - Slack) return false;
        // The stored date only moves forward; a manifest accepted within the slack leaves it as it
        // is.
        if (seen is null || issued > seen) Write(path, issued);
        return true;
    }

    public static readonly TimeSpan Slack = TimeSpan.FromHours(1);

    private static DateTime? Read(string path)
    {
        try
        {
            if (!File.Exists(path)) return null;
            // The O format with RoundtripKind reads back exactly what Write stored. Unreadable
            // content counts as first use.
            return DateTime.TryParse(File.ReadAllText(path).Trim(),
                System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.RoundtripKind, out DateTime when)
                ? when.ToUniversalTime() : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return null; }
    }

    private static void Write(string path, DateTime issued)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            // The date goes to a temp file first and is then moved over the state file, so a
            // failed write never leaves half a date.
            string temp = path + ".tmp";
            File.WriteAllText(temp, issued.ToString("O", System.Globalization.CultureInfo.InvariantCulture));
            File.Move(temp, path, overwrite: true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Not fatal: the manifest has been accepted either way.
        }
    }
}

/// <summary>One downloadable package offered by the feed.</summary>
public sealed class UpdatePackage
{
    [JsonPropertyName("size")]
    public long Size { get; set; }

    [JsonPropertyName("url")]
    public string Url { get; set; } = "";

    [JsonPropertyName("sha256")]
    public string Sha256 { get; set; } = "";
}
