namespace MiriTo.Core.Analytics;

/// <summary>
/// How much an <see cref="Attention"/> item matters. Lists are sorted by the numeric value, so
/// Critical stays first and the most urgent item leads.
/// </summary>
public enum AttentionLevel
{
    /// <summary>Something is already broken or unprotected.</summary>
    Critical,
    /// <summary>Not broken yet, but it will be soon without action (a few nights of space left).</summary>
    Needs,
    /// <summary>Worth a look; nothing fails because of it today.</summary>
    Warning,
}
