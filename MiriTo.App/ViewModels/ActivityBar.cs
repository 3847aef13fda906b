using MiriTo.Core.Analytics;

namespace MiriTo.App.ViewModels;

/// <summary>
/// One column of the overview's history chart, already split into its green and red shares.
/// </summary>
public sealed record ActivityBar(DateTime Day, int Succeeded, int Failed, double GoodShare, double BadShare)
{
    public string Tooltip => $"{Day:ddd d MMM} — {Succeeded} succeeded, {Failed} failed";

    public string Label => Day.ToString("d MMM");

    public static IReadOnlyList<ActivityBar> From(IReadOnlyList<DayBar> days)
    {
        // Max throws on an empty sequence, so return before it.
        if (days.Count == 0)
        {
            return [];
        }

        // Scaling by the busiest day gives that column full height, e.g. peak 10, 4 succeeded and
        // 1 failed gives 0.4 and 0.1.
        var peak = days.Max(d => d.Succeeded + d.Failed);
        if (peak <= 0)
        {
            peak = 1; // every column is zero; avoid dividing by zero.
        }

        return days.Select(d => new ActivityBar(
            d.Day, d.Succeeded, d.Failed,
            (double)d.Succeeded / peak,
            (double)d.Failed / peak)).ToList();
    }
}
