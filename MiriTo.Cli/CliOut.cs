using System.Text.Json;
using System.Text.Json.Serialization;

namespace MiriTo.Cli;

/// <summary>
/// Writes a verb's answer in the shape the operator asked for — indented JSON under
/// <c>--json</c>, readable lines otherwise — and nothing else crosses over.
/// </summary>
public sealed class CliOut
{
    /// <summary>
    /// Whether the output is JSON is fixed once per process, so a verb cannot mix the two shapes
    /// partway through.
    /// </summary>
    public CliOut(bool json) { Json = json; }

    /// <summary>Whether the answer is a JSON document rather than lines for a person.</summary>
    public bool Json { get; }

    /// <summary>One human line, written only when a person is reading. Under <c>--json</c> standard
    /// out carries exactly the document and nothing else, so <c>mirito status --json | jq</c>
    /// parses without peeling off narration — which is why every human line routes through here.</summary>
    public void Line(string text = "")
    {
        if (!Json)
            Console.Out.WriteLine(text);
    }

    /// <summary>Narration that is safe in both modes, because it goes to the error stream.</summary>
    public void Note(string text) => Console.Error.WriteLine(text);

    /// <summary>A scriptable failure, on standard error under <c>--json</c> too.</summary>
    public static void Error(string text) => Console.Error.WriteLine(text);

    /// <summary>Writes the document. Callers pass an anonymous object and omit a member outright
    /// rather than passing a null one; null members are left out under
    /// <c>DefaultIgnoreCondition</c>.</summary>
    public void Document(object payload)
    {
        // Human mode drops the document. A verb calls both Document and Line, and exactly one of
        // them writes anything.
        if (!Json)
            return;

        Console.Out.WriteLine(JsonSerializer.Serialize(payload, Options));
    }

    /// <summary>A size, in binary units.</summary>
    public static string Bytes(long value) => value switch
    {
        >= 1L << 30 => $"{value / (double)(1L << 30):0.##} GB",
        >= 1L << 20 => $"{value / (double)(1L << 20):0.##} MB",
        >= 1L << 10 => $"{value / (double)(1L << 10):0.##} KB",
        _ => $"{value} B",
    };

    /// <summary>A span as hours-and-minutes or minutes-and-seconds, because a backup that ran for
    /// nine hours is never readable as <c>32341.9s</c>.</summary>
    public static string Duration(TimeSpan value)
    {
        // Whole days fold into the hour count. One day, two hours and five minutes prints as "26h
        // 5m".
        if (value.TotalHours >= 1)
            return $"{(int)value.TotalHours}h {value.Minutes}m";
        // Ninety and a half seconds prints as "1m 30s", with the half second dropped.
        if (value.TotalMinutes >= 1)
            return $"{(int)value.TotalMinutes}m {value.Seconds}s";
        // Under a minute, one decimal is kept, so 12.34 seconds prints as "12.3s".
        return $"{value.TotalSeconds:0.#}s";
    }

    /// <summary>When, in the operator's own clock rather than UTC. Never-run is not a date and must
    /// not read as one.</summary>
    public static string When(DateTime? utc) =>
        utc is null ? "never" : utc.Value.ToLocalTime().ToString("yyyy-MM-dd HH:mm");

    /// <summary>
    /// Shared by every document. Enums are written as their names, so a script reads "Failed"
    /// rather than a number.
    /// </summary>
    private static readonly JsonSerializerOptions Options = new()
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() },
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };
}
