using System.Text.Json.Serialization;

namespace ManicTime.Office365Calendar.Models;

/// <summary>
/// A calendar of the account (Microsoft Graph: calendar).
/// </summary>
public class Office365CalendarData
{
    public string Id { get; set; }

    public string Name { get; set; }

    /// <summary>
    /// "#RRGGBB", or null where the calendar has the automatic colour.
    /// </summary>
    [JsonPropertyName("hexColor")]
    public string? Color { get; set; }

    [JsonPropertyName("isDefaultCalendar")]
    public bool IsDefault { get; set; }
}

/// <summary>
/// An event of a calendar (Microsoft Graph: event), its times in the time zone they name.
/// </summary>
public class CalendarItem
{
    public string Id { get; set; }

    public string Subject { get; set; }

    public CalendarItemLocation? Location { get; set; }

    public List<string>? Categories { get; set; }

    public bool IsAllDay { get; set; }

    public DateTimeTimeZone Start { get; set; }

    public DateTimeTimeZone End { get; set; }
}

public class CalendarItemLocation
{
    public string? DisplayName { get; set; }
}

public class DateTimeTimeZone
{
    public DateTime DateTime { get; set; }

    public string? TimeZone { get; set; }
}

public class CalendarWithItems
{
    public CalendarWithItems(Office365CalendarData calendarData, CalendarItem[] items)
    {
        CalendarData = calendarData;
        Items = items;
    }

    public Office365CalendarData CalendarData { get; }

    public CalendarItem[] Items { get; }
}

/// <summary>
/// The mailbox's time zone (Microsoft Graph: mailboxSettings).
/// </summary>
public class Office365TimeZone
{
    public string TimeZone { get; set; }
}
