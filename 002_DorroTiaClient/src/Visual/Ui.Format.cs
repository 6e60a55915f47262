using System.Globalization;

namespace DorroTia.Client.Visual;

/// <summary>The time formats the pages print; local time, invariant digits.</summary>
public static partial class Ui
{
    /// <summary>A date and minute, e.g. 2026-03-01 18:05; no time gives a dash.</summary>
    public static string Stamp(DateTimeOffset? at)
        => at is not { } value || value == default ? "—"
            : value.ToLocalTime().ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture);

    /// <summary>A time of day to the second, e.g. 18:05:09.</summary>
    public static string Clock(DateTimeOffset at)
        => at.ToLocalTime().ToString("HH:mm:ss", CultureInfo.InvariantCulture);

    /// <summary>
    /// Elapsed time as hours, minutes and seconds; hours keep counting past a day (26:00:05), and
    /// a negative span reads as zero.
    /// </summary>
    public static string Duration(TimeSpan span)
    {
        if (span < TimeSpan.Zero) span = TimeSpan.Zero;
        return $"{(long)span.TotalHours:00}:{span.Minutes:00}:{span.Seconds:00}";
    }

    /// <summary>
    /// How long ago, in the largest whole unit up to days; a week or more gives the date, and a
    /// time in the future reads as just now. No time gives an empty string.
    /// </summary>
    public static string Ago(DateTimeOffset? at, DateTimeOffset now)
    {
        if (at is not { } value) return "";
        var span = now - value;
        if (span < TimeSpan.FromMinutes(1)) return "刚刚";
        if (span < TimeSpan.FromHours(1)) return $"{(int)span.TotalMinutes} 分钟前";
        if (span < TimeSpan.FromDays(1)) return $"{(int)span.TotalHours} 小时前";
        if (span < TimeSpan.FromDays(7)) return $"{(int)span.TotalDays} 天前";
        return value.ToLocalTime().ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
    }
}
