using MiriTo.Contracts;

namespace MiriTo.Engine.Scheduling;

/// <summary>
/// Computes a job's backup slots and what each one will do.
///
/// A job has up to three cadences, and the cadences are NESTED:
///   slot % fullStep == 0               -> FULL
///   else slot % diffStep == 0          -> DIFF   (fullStep is usually a
///                                                 multiple of diffStep)
///   else slot % logStep == 0           -> LOG
///
/// Everything is anchored on the user's first full: slots are built in
/// minutes from that one moment, and a slot is just its whole multiple.
/// </summary>
public static class ScheduleCalculator
{
    const int GridMinutes = 5;
    const int SearchLimitDays = 400;

    /// <summary>The smallest interval a user may set, in minutes.</summary>
    public const int MinimumIntervalMinutes = 60;

    /// <summary>DayOfWeek -> the Days-array index used everywhere (Sat 0 ... Fri 6).</summary>
    public static int DayIndex(DayOfWeek day) => day == DayOfWeek.Saturday ? 0 : (int)day + 1;

    /// <summary>
    /// The next local time landing on the 5-MINUTE GRID. A time already on
    /// the grid, with no seconds, is returned as it is.
    /// </summary>
    public static DateTime NextGridSlot(DateTime local)
    {
        var floor = new DateTime(local.Year, local.Month, local.Day, local.Hour, local.Minute, 0, local.Kind);
        // For example, 10:07:30 floors to 10:07 with remainder 2 and returns 10:10. 10:05:30
        // returns 10:10 because the seconds are not zero.
        var remainder = floor.Minute % GridMinutes;
        return remainder == 0 && local.Second == 0
            ? floor
            : floor.AddMinutes(GridMinutes - remainder);
    }

    /// <summary>Clamp a user's H:MM to 1h .. maximumHours. Pure, for the panel.</summary>
    public static (int Hours, int Minutes) NormaliseInterval(int hours, int minutes, int maximumHours = 720)
    {
        long total = Math.Max(0, (long)hours) * 60 + Math.Max(0, minutes);
        total = Math.Clamp(total, MinimumIntervalMinutes, maximumHours * 60L);
        return ((int)(total / 60), (int)(total % 60));
    }

    /// <summary>The next run strictly after the given local time, or null.</summary>
    public static ScheduledRun? Next(ScheduleDto schedule, DateTime afterLocal) =>
        Enumerate(schedule, afterLocal, 1).FirstOrDefault();

    /// <summary>
    /// Up to <paramref name="count"/> runs starting after
    /// <paramref name="fromLocal"/>, in order. Without
    /// <paramref name="fromLocal"/> the first full itself is included.
    /// </summary>
    public static List<ScheduledRun> Plan(ScheduleDto schedule, int count, DateTime? fromLocal = null)
        => Enumerate(schedule, fromLocal ?? schedule.FirstFullStart.AddMinutes(-1), count).ToList();

    static IEnumerable<ScheduledRun> Enumerate(ScheduleDto schedule, DateTime afterLocal, int count)
    {
        // With full backups off there is no anchor cadence, so nothing is ever planned.
        if (!schedule.FullEnabled || count <= 0) yield break;

        // Every step is floored at five minutes.
        int fullStep = Math.Max(5, schedule.FullHours * 60 + schedule.FullMinutes);
        // A zero step means the cadence is off. StepKind checks for it before taking the modulo.
        int diffStep = schedule.DiffEnabled ? Math.Max(5, schedule.DiffHours * 60 + schedule.DiffMinutes) : 0;
        int logStep = schedule.LogEnabled ? Math.Max(5, schedule.LogMinutes) : 0;

        var anchor = schedule.FirstFullStart;

        // First slot strictly after the requested moment. The comparison is in
        // WALL CLOCK on purpose; nothing here deals in UTC.
        long elapsed = (long)Math.Ceiling((afterLocal - anchor).TotalMinutes);
        // A moment before the first full starts the search at the anchor itself, so the first full
        // is never skipped.
        if (elapsed < 0) elapsed = 0;
        long firstSlot = elapsed / GridMinutes * GridMinutes;
        // Slot offsets are whole multiples of the grid counted from the anchor. If afterLocal is
        // anchor + 12 min, elapsed rounds down to 10, and the slot then moves to 15 only when 10
        // is not already later. This keeps the result strictly after afterLocal.
        if (anchor.AddMinutes(firstSlot) <= afterLocal) firstSlot += GridMinutes;

        // Bounded so a schedule whose slots are never allowed cannot loop forever.
        long lastSlot = firstSlot + SearchLimitDays * 24 * 60L;
        int produced = 0;

        // The loop steps by the grid, not by the smallest cadence. A cadence that is not a
        // multiple of five minutes only fires on slots that land on both.
        for (long slot = firstSlot; slot <= lastSlot && produced < count; slot += GridMinutes)
        {
            var kind = StepKind(slot, fullStep, diffStep, logStep);
            // An offset that matches no enabled cadence is not a run.
            if (kind is null) continue;

            var when = anchor.AddMinutes((double)slot);
            // A slot that is gated out is dropped, not moved, so a blocked full is lost rather
            // than turned into a later full.
            if (!IsAllowed(schedule, when)) continue;

            yield return new ScheduledRun(when, kind.Value);
            produced++;
        }
    }

    /// <summary>
    /// The kind a slot produces, decided by the nesting rule documented on the
    /// class. The offset and the steps are all in minutes from the anchor.
    /// </summary>
    static BackupKind? StepKind(long ticks, int fullStep, int diffStep, int logStep) =>
        ticks % fullStep == 0   ? BackupKind.Full
      : diffStep > 0 && ticks % diffStep == 0 ? BackupKind.Differential
      : logStep > 0  && ticks % logStep == 0  ? BackupKind.TransactionLog
      : null;

    /// <summary>
    /// Gate one candidate slot on the user's window, weekdays and month days.
    /// Exposed for tests; Next/Plan apply the same gates.
    /// </summary>
    public static bool IsAllowed(ScheduleDto schedule, DateTime when)
    {
        // Old persisted schedules may carry null arrays; treat that as "the
        // default" rather than "nothing is allowed".
        var days = schedule.Days?.Length == 7 ? schedule.Days : new[] { true, true, true, true, true, true, true };
        // A seven-entry array is indexed Saturday first, matching DayNames.
        if (!days[DayIndex(when.DayOfWeek)]) return false;

        if (schedule.WindowEnabled)
        {
            int from = Math.Clamp(schedule.WindowFromHour, 0, 23);
            int to = Math.Clamp(schedule.WindowToHour, 0, 23);
            int hour = when.Hour;

            // A window that crosses midnight (22:00 - 06:00) is the night shift.
            bool inside = from <= to ? hour >= from && hour <= to : hour >= from || hour <= to;
            if (!inside) return false;
        }

        // An empty list ignores the month-day gate even when it is switched on.
        if (schedule.MonthDaysOnly && schedule.MonthDays.Length > 0)
        {
            int lastDay = DateTime.DaysInMonth(when.Year, when.Month);
            // Any value of 32 or more stands for the last day of the month. For example, 32
            // matches the 28th in a 28-day February.
            bool match = schedule.MonthDays.Any(d => d == when.Day || (d >= 32 && when.Day == lastDay));
            if (!match) return false;
        }

        return true;
    }

    // -- Copy -------------------------------------------------------------

    /// <summary>The “every …” line: “Daily”, “Every 3 hr 30 min”.</summary>
    public static string DescribeEvery(int hours, int minutes)
    {
        // Whole weeks are checked first, so 336 hours reads "Every 2 weeks" instead of "Every 14
        // days".
        if (minutes == 0 && hours >= 168 && hours % 168 == 0)
            return hours == 168 ? "Weekly" : $"Every {hours / 168} weeks";

        if (minutes == 0 && hours >= 24 && hours % 24 == 0)
            return hours == 24 ? "Daily" : $"Every {hours / 24} days";

        return minutes > 0 ? $"Every {hours} hr {minutes} min" : $"Every {hours} hr";
    }

    /// <summary>
    /// The weekday/window line: “Runs every day”, “Runs on Mon, Wed, Fri”,
    /// with the window appended when it is on.
    /// </summary>
    public static string DescribeDays(ScheduleDto schedule)
    {
        var days = schedule.Days?.Length == 7 ? schedule.Days : new[] { true, true, true, true, true, true, true };
        string line;

        if (days.All(d => d))
            line = "Runs every day";
        else if (days.Any(d => d))
            line = "Runs on " + string.Join(", ", DayNames.Where((_, i) => days[i]));
        else
            line = "No days selected — the job will never run";

        if (schedule.WindowEnabled)
            line += $", between {FormatHour(schedule.WindowFromHour)} and {FormatHour(schedule.WindowToHour)}";

        return line;
    }

    public static string FormatHour(int hour24)
    {
        // The double modulo folds negative hours into 0-23: -1 becomes 23, shown as 11:00 PM.
        int h = ((hour24 % 24) + 24) % 24;
        return $"{(h % 12 == 0 ? 12 : h % 12)}:00 {(h < 12 ? "AM" : "PM")}";
    }

    /// <summary>
    /// The 0-23 hour a dropdown label means. Labels are either a bare number
    /// (“9”) or a 12-hour time (“9:00 AM”); both parse.
    /// </summary>
    public static int ParseHour(string? label)
    {
        if (string.IsNullOrWhiteSpace(label)) return 0;

        string text = label.Trim();
        int colon = text.IndexOf(':');
        // Text that cannot be parsed falls back to hour 0.
        if (!int.TryParse(colon > 0 ? text[..colon] : text, out int hour)) return 0;

        // A bare number with no AM/PM marker is already a 24-hour hour.
        if (!text.Contains("AM", StringComparison.OrdinalIgnoreCase) && !text.Contains("PM", StringComparison.OrdinalIgnoreCase)) return hour;

        // The hour is folded into 12-hour form first, so "12 AM" gives 0 and "12 PM" gives 12.
        hour %= 12;
        return text.Contains("PM", StringComparison.OrdinalIgnoreCase) ? hour + 12 : hour;
    }

    /// <summary>Day order of the Days array; index 0 is Saturday.</summary>
    public static readonly string[] DayNames = ["Sat", "Sun", "Mon", "Tue", "Wed", "Thu", "Fri"];
}
