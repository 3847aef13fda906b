/*
 * Holds the shared display brushes and the text formats for statuses, log levels, times, backup
 * kinds, sizes and durations. The brushes are frozen once in static fields and reused by every
 * caller, and the string helpers build on each other, as NextRun does on When and Kind.
 */
using System.Globalization;
using System.Windows.Media;
using MiriTo.Contracts;
using MiriTo.Core.Util;

namespace MiriTo.App.ViewModels;

/// <summary>
/// Display conventions, kept in one place so every tab speaks the same language.
/// </summary>
public static class Format
{
    public static readonly SolidColorBrush Ok = Freeze("#0F7B0F");
    public static readonly SolidColorBrush Warn = Freeze("#C98A00");
    public static readonly SolidColorBrush Bad = Freeze("#C42B1C");
    public static readonly SolidColorBrush Muted = Freeze("#7A828E");
    public static readonly SolidColorBrush ConsoleText = Freeze("#C9D2E0");
    public static readonly SolidColorBrush ConsoleMuted = Freeze("#8B93A3");
    public static readonly SolidColorBrush ConsoleOk = Freeze("#6FD08C");
    public static readonly SolidColorBrush ConsoleWarn = Freeze("#F0C674");
    public static readonly SolidColorBrush ConsoleBad = Freeze("#FF7B6E");

    /// <summary>
    /// Parses the hex through ColorConverter and freezes the brush, which makes it read-only and
    /// usable from any thread.
    /// </summary>
    public static SolidColorBrush Freeze(string hex)
    {
        var brush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));
        brush.Freeze();
        return brush;
    }

    /// <summary>
    /// Running builds a new frozen brush on each call; Failed, Cancelled and any other status fall
    /// back to Bad.
    /// </summary>
    public static SolidColorBrush StatusDot(RunStatus status) => status switch
    {
        RunStatus.Succeeded => Ok,
        RunStatus.Warning => Warn,
        RunStatus.Running => Freeze("#0067C0"),
        _ => Bad,
    };

    /// <summary>
    /// Any level not listed here uses the plain console text colour.
    /// </summary>
    public static SolidColorBrush ConsoleBrush(LogLevel level) => level switch
    {
        LogLevel.Success => ConsoleOk,
        LogLevel.Warning => ConsoleWarn,
        LogLevel.Error => ConsoleBad,
        LogLevel.Trace => ConsoleMuted,
        _ => ConsoleText,
    };

    /// <summary>
    /// Cancelled and failed read as a last-run summary here, unlike the single words in the grid
    /// converter.
    /// </summary>
    public static string StatusPill(RunStatus status) => status switch
    {
        RunStatus.Succeeded => "Healthy",
        RunStatus.Warning => "Warning",
        RunStatus.Running => "Running",
        RunStatus.Cancelled => "Last run cancelled",
        _ => "Last run failed",
    };

    /// <summary>"Today 22:00" / "27 Dec 22:00" — relative where it helps, absolute where it doesn't.</summary>
    public static string When(DateTime? utc)
    {
        if (utc is not { } dt)
        {
            return "Never";
        }

        // DateTime.ToLocalTime treats an Unspecified kind as UTC, and the comparisons below use
        // local calendar days.
        var local = dt.ToLocalTime();
        var today = DateTime.Today;

        // The order matters: the today, yesterday and tomorrow checks run first, so the weekday
        // form only covers two to six days ago. Seven or more days back, and any day after
        // tomorrow, fall through to the absolute form.
        return local.Date == today ? $"Today {local:HH:mm}"
             : local.Date == today.AddDays(-1) ? $"Yesterday {local:HH:mm}"
             : local.Date == today.AddDays(1) ? $"Tomorrow {local:HH:mm}"
             : local.Date > today.AddDays(-7) && local.Date < today ? $"{local:dddd} {local:HH:mm}"
             : local.ToString("d MMM HH:mm", CultureInfo.CurrentCulture);
    }

    /// <summary>
    /// A missing time shows a dash, not "Never"; otherwise it gives, for example, "Today 22:00
    /// (differential)".
    /// </summary>
    public static string NextRun(DateTime? utc, BackupKind kind) =>
        utc is null ? "—" : $"{When(utc)} ({Kind(kind).ToLowerInvariant()})";

    /// <summary>
    /// Full and any unlisted kind both read "Full".
    /// </summary>
    public static string Kind(BackupKind kind) => kind switch
    {
        BackupKind.Differential => "Differential",
        BackupKind.TransactionLog => "Trans. log",
        _ => "Full",
    };

    public static string Size(long bytes) => ByteSize.Format(bytes);

    public static string Duration(TimeSpan span) => ByteSize.FormatDuration(span);
}
