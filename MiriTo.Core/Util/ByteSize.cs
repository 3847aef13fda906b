namespace MiriTo.Core.Util;

/// <summary>Sizes and durations as a person reads them, the same on every screen, report and e-mail.</summary>
public static class ByteSize
{
    private const long Kb = 1024L, Mb = Kb * 1024, Gb = Mb * 1024, Tb = Gb * 1024;

    /// <summary>
    /// Binary units with up to two decimals: 1,610,612,736 bytes gives "1.5 GB", and values under
    /// 1024 are shown as whole bytes. A negative size is shown as 0 B.
    /// </summary>
    public static string Format(long bytes)
    {
        if (bytes < 0) bytes = 0;
        return bytes >= Tb ? $"{bytes / (double)Tb:0.##} TB"
             : bytes >= Gb ? $"{bytes / (double)Gb:0.##} GB"
             : bytes >= Mb ? $"{bytes / (double)Mb:0.##} MB"
             : bytes >= Kb ? $"{bytes / (double)Kb:0.##} KB"
             : $"{bytes} B";
    }

    /// <summary>
    /// The two largest units: 45 s gives "45s", 90 s "1m 30s", 3 h 5 min "3h 05m" and 26 h
    /// "1d 02h". A negative span is shown as "0s".
    /// </summary>
    public static string FormatDuration(TimeSpan span)
    {
        if (span < TimeSpan.Zero) span = TimeSpan.Zero;
        if (span < TimeSpan.FromMinutes(1)) return $"{(int)span.TotalSeconds}s";
        if (span < TimeSpan.FromHours(1)) return $"{(int)span.TotalMinutes}m {span.Seconds:00}s";
        if (span < TimeSpan.FromDays(1)) return $"{(int)span.TotalHours}h {span.Minutes:00}m";
        return $"{(int)span.TotalDays}d {span.Hours:00}h";
    }
}
