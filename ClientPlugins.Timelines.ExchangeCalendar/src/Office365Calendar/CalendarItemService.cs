using ManicTime.Office365Calendar.Models;

namespace ManicTime.Office365Calendar;

public class CalendarItemStartEnd
{
    public CalendarItemStartEnd(DateTime startTime, DateTime endTime)
    {
        StartTime = startTime;
        EndTime = endTime;
    }

    public DateTime StartTime { get; }

    public DateTime EndTime { get; }
}

public static class CalendarItemService
{
    /// <summary>
    /// The item's start and end as local clock times, clipped to the range; null where the item lies outside it.
    /// The item's times are in the time zone they name, else in the mailbox's.
    /// </summary>
    public static CalendarItemStartEnd? GetTimes(CalendarItem item, TimeZoneInfo mailboxTimeZone, DateTime from, DateTime to)
    {
        var start = ToLocalClockTime(item.Start, mailboxTimeZone);
        var end = ToLocalClockTime(item.End, mailboxTimeZone);
        if (end <= from || start >= to)
        {
            return null;
        }

        return new CalendarItemStartEnd(start < from ? from : start, end > to ? to : end);
    }

    private static DateTime ToLocalClockTime(DateTimeTimeZone time, TimeZoneInfo mailboxTimeZone)
    {
        var timeZone = string.IsNullOrEmpty(time.TimeZone) ? mailboxTimeZone : TimeZoneInfo.FindSystemTimeZoneById(time.TimeZone);
        return TimeZoneInfo.ConvertTime(DateTime.SpecifyKind(time.DateTime, DateTimeKind.Unspecified), timeZone, TimeZoneInfo.Local);
    }
}

public static class Office365DefaultCalendarColor
{
    /// <summary>
    /// The colour of a calendar that has the automatic one, ARGB.
    /// </summary>
    public static int Get()
    {
        return unchecked((int)0xFF0078D4);
    }
}
