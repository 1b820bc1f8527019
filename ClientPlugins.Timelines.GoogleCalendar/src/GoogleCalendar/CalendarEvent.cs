namespace ManicTime.GoogleCalendar;

/// <summary>
/// A single event of a Google calendar, its times as local times.
/// </summary>
public class CalendarEvent
{
    public string Id { get; set; }

    public string Summary { get; set; }

    public string Location { get; set; }

    public string Description { get; set; }

    /// <summary>
    /// An all-day event starts at its first date's midnight and ends at the midnight after its last date.
    /// </summary>
    public bool IsAllDay { get; set; }

    public DateTimeOffset StartTime { get; set; }

    public DateTimeOffset EndTime { get; set; }
}

/// <summary>
/// A calendar's events, with the calendar's title and its colour from the palette (RGB).
/// </summary>
public class CalendarEventGroup
{
    public string Id { get; set; }

    public string Title { get; set; }

    public int? Color { get; set; }

    public CalendarEvent[] CalendarEvents { get; set; }
}
