using System.Globalization;

namespace RemoteDesk.Client.Services;

/// <summary>Shamsi (Persian calendar) dates and Persian relative times for the UI. Inputs are local times.</summary>
public static class PersianDate
{
    private static readonly string[] WeekDays = { "یکشنبه", "دوشنبه", "سه‌شنبه", "چهارشنبه", "پنجشنبه", "جمعه", "شنبه" };

    private static string DatePart(DateTime d)
    {
        var pc = new PersianCalendar();
        // Month and day are zero-padded, so month 1 of the Persian year prints as "01".
        return $"{pc.GetYear(d)}/{pc.GetMonth(d):00}/{pc.GetDayOfMonth(d):00}";
    }

    /// <summary>"yyyy/MM/dd HH:mm" in the Persian calendar.</summary>
    public static string ToShamsi(DateTime local) => $"{DatePart(local)} {local:HH:mm}";

    /// <summary>«امروز», «دیروز», else the weekday and the Shamsi date.</summary>
    public static string DayHeader(DateTime date)
    {
        var days = (DateTime.Today - date.Date).Days;
        if (days == 0) return "امروز";
        if (days == 1) return "دیروز";
        return WeekDays[(int)date.DayOfWeek] + " " + DatePart(date);
    }

    /// <summary>How long ago, in Persian; older than 30 days gives the Shamsi date.</summary>
    public static string TimeAgo(DateTime when)
    {
        if (when.Kind == DateTimeKind.Utc) when = when.ToLocalTime();
        var ago = DateTime.Now - when;
        if (ago.TotalMinutes < 1) return "همین الان";
        if (ago.TotalHours < 1) return $"{(int)ago.TotalMinutes} دقیقه پیش";
        if (ago.TotalDays < 1) return $"{(int)ago.TotalHours} ساعت پیش";
        if (ago.TotalDays < 30) return $"{(int)ago.TotalDays} روز پیش";
        return DatePart(when);
    }
}
