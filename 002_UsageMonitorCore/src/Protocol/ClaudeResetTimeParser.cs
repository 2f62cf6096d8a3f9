/*
 * Turns a reset-time string into an absolute instant relative to a reference time, or null if it
 * cannot be parsed. Parse matches the pattern and converts the 12-hour clock to 24-hour.
 * ResolveZone picks the named zone or local time, and ToOffset attaches that zone's offset.
 * Time-only input gives the next occurrence at or after the reference; month-day input gives the
 * candidate closest to it.
 */
using System.Text.RegularExpressions;

namespace UsageMonitor.Core.Protocol;

/// <summary>Parses reset-time strings such as "8:20am", "Jan 13, 8:30am" or "8:20am (Europe/Berlin)".</summary>
public static class ClaudeResetTimeParser
{
    /// <summary>
    /// Month and day are optional together, as are minutes and the parenthesised zone; the timeout
    /// makes Match throw instead of running long.
    /// </summary>
    private static readonly Regex Pattern = new(
        @"^(?:(?<month>[A-Za-z]{3,9})\s+(?<day>\d{1,2}),?\s+)?(?<hour>\d{1,2})(?::(?<minute>\d{2}))?\s*(?<ampm>am|pm)(?:\s*\((?<zone>[^)]+)\))?$",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(100));

    public static DateTimeOffset? Parse(string? text, DateTimeOffset reference)
    {
        if (string.IsNullOrWhiteSpace(text)) return null;
        var match = Pattern.Match(text.Trim());
        if (!match.Success) return null;

        int hour = int.Parse(match.Groups["hour"].Value, System.Globalization.CultureInfo.InvariantCulture);
        int minute = match.Groups["minute"].Success ? int.Parse(match.Groups["minute"].Value, System.Globalization.CultureInfo.InvariantCulture) : 0;
        if (hour is < 1 or > 12 || minute > 59) return null;
        bool pm = match.Groups["ampm"].Value.Equals("pm", StringComparison.OrdinalIgnoreCase);
        // 12am becomes 0, 12pm stays 12, and 8pm becomes 20.
        hour = (hour % 12) + (pm ? 12 : 0);

        var zone = ResolveZone(match.Groups["zone"].Success ? match.Groups["zone"].Value.Trim() : null);
        var local = TimeZoneInfo.ConvertTime(reference, zone);
        if (!match.Groups["month"].Success)
        {
            var candidate = ToOffset(local.Date.AddHours(hour).AddMinutes(minute), zone);
            // If the time has already passed today, it rolls to tomorrow: with a 9:00 reference,
            // "8:20am" gives tomorrow at 8:20.
            return candidate >= reference ? candidate : ToOffset(local.Date.AddDays(1).AddHours(hour).AddMinutes(minute), zone);
        }

        if (!TryParseMonth(match.Groups["month"].Value, out int month)) return null;
        int day = int.Parse(match.Groups["day"].Value, System.Globalization.CultureInfo.InvariantCulture);
        DateTimeOffset? best = null;
        // Trying adjacent years lets "Jan 13" seen in late December resolve to the coming January.
        foreach (int year in new[] { local.Year - 1, local.Year, local.Year + 1 })
        {
            // Days that don't exist, such as Feb 29 in non-leap years, are skipped; if none fit,
            // the result is null.
            if (day < 1 || day > DateTime.DaysInMonth(year, month)) continue;
            var candidate = ToOffset(new DateTime(year, month, day, hour, minute, 0), zone);
            if (best is null || (candidate - reference).Duration() < (best.Value - reference).Duration()) best = candidate;
        }
        return best;
    }

    private static bool TryParseMonth(string text, out int month)
    {
        var names = System.Globalization.CultureInfo.InvariantCulture.DateTimeFormat.AbbreviatedMonthNames;
        // The pattern guarantees at least three letters, so "Sept" reduces to "Sep".
        var prefix = text[..3];
        // The invariant list has an empty thirteenth entry, which the length check excludes.
        month = Array.FindIndex(names, name => name.Length > 0 && name.Equals(prefix, StringComparison.OrdinalIgnoreCase)) + 1;
        return month > 0;
    }

    private static TimeZoneInfo ResolveZone(string? id)
    {
        if (id is not null)
        {
            try { return TimeZoneInfo.FindSystemTimeZoneById(id); }
            catch (Exception exception) when (exception is TimeZoneNotFoundException or InvalidTimeZoneException) { }
        }
        return TimeZoneInfo.Local;
    }

    private static DateTimeOffset ToOffset(DateTime local, TimeZoneInfo zone)
    {
        // Unspecified kind lets the constructor accept any zone offset.
        var unspecified = DateTime.SpecifyKind(local, DateTimeKind.Unspecified);
        return new DateTimeOffset(unspecified, zone.GetUtcOffset(unspecified));
    }
}
