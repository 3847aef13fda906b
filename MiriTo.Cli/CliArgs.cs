namespace MiriTo.Cli;

/// <summary>
/// A verb's own arguments: the words in order, and the <c>--flags</c>, each with the values given
/// to it. <c>--json</c> and <c>--original</c> stand alone; every other flag takes the next word.
/// </summary>
public sealed class CliArgs
{
    private static readonly HashSet<string> Switches = new(StringComparer.OrdinalIgnoreCase) { "--json", "--original" };

    private readonly Dictionary<string, List<string>> _flags = new(StringComparer.OrdinalIgnoreCase);

    public CliArgs(IEnumerable<string> args)
    {
        var words = args.ToList();
        for (var i = 0; i < words.Count; i++)
        {
            var word = words[i];
            if (!word.StartsWith("--", StringComparison.Ordinal))
            {
                Positional.Add(word);
                continue;
            }
            if (!_flags.TryGetValue(word, out var values))
                _flags[word] = values = new List<string>();
            if (Switches.Contains(word))
                continue;
            if (i + 1 >= words.Count)
                throw new CliException(ExitCode.Usage, $"{word} needs a value.");
            values.Add(words[++i]);
        }
    }

    /// <summary>The words that are not flags, such as the job.</summary>
    public List<string> Positional { get; } = new();

    public bool Json => Has("--json");

    public bool Has(string flag) => _flags.ContainsKey(flag);

    /// <summary>Every value of a flag that may repeat, such as <c>--database</c>.</summary>
    public IReadOnlyList<string> All(string flag) => _flags.TryGetValue(flag, out var values) ? values : [];

    /// <summary>The last value of a flag, or null when it was not given.</summary>
    public string? Value(string flag) => All(flag).LastOrDefault();
}
