// Stand-in for the calendar services: the data file that the stand-in server serves, read from JSON.
//
// { "tokens": [ bearer tokens that the server accepts ],
//   "users": [ { "email", "password" } ]            accounts for Exchange Web Services (basic authentication)
//   "timeZone": "UTC",                              the mailbox's time zone; all-day dates are midnight there
//   "pageSize": 10,                                 items a page
//   "googleColors": { "<colorId>": "#RRGGBB" },     the Google calendar palette
//   "calendars": [ { "id", "name", "hexColor", "isDefault", "colorId", "description",
//                    "events": [ { "id", "subject", "location", "description", "categories": [],
//                                  "isAllDay", "start", "end" } ] } ] }
//
// An event's start and end are ISO 8601 times with their offset, or dates (end excluded) for an
// all-day event. Exchange Web Services serves the default calendar.
using System.Globalization;
using System.Text.Json;

namespace CalendarServer;

public class CalendarData
{
    public List<string> Tokens { get; set; } = new();

    public List<Account> Users { get; set; } = new();

    public string TimeZone { get; set; } = "UTC";

    public int PageSize { get; set; } = 10;

    public Dictionary<string, string> GoogleColors { get; set; } = new();

    public List<Calendar> Calendars { get; set; } = new();

    public static CalendarData Load(string path) =>
        JsonSerializer.Deserialize<CalendarData>(File.ReadAllText(path), new JsonSerializerOptions(JsonSerializerDefaults.Web))!;

    public TimeZoneInfo GetTimeZone() => TimeZoneInfo.FindSystemTimeZoneById(TimeZone);
}

public class Account
{
    public string Email { get; set; } = "";

    public string Password { get; set; } = "";
}

public class Calendar
{
    public string Id { get; set; } = "";

    public string Name { get; set; } = "";

    public string? Description { get; set; }

    public string? HexColor { get; set; }

    public bool IsDefault { get; set; }

    public string? ColorId { get; set; }

    public List<CalendarEvent> Events { get; set; } = new();
}

public class CalendarEvent
{
    public string Id { get; set; } = "";

    public string Subject { get; set; } = "";

    public string? Location { get; set; }

    public string? Description { get; set; }

    public List<string> Categories { get; set; } = new();

    public bool IsAllDay { get; set; }

    public string Start { get; set; } = "";

    public string End { get; set; } = "";

    /// <summary>The instant the event starts; an all-day event at midnight in the mailbox's time zone.</summary>
    public DateTimeOffset StartInstant(TimeZoneInfo timeZone) => Instant(Start, timeZone);

    public DateTimeOffset EndInstant(TimeZoneInfo timeZone) => Instant(End, timeZone);

    public bool Overlaps(DateTimeOffset from, DateTimeOffset to, TimeZoneInfo timeZone) =>
        StartInstant(timeZone) < to && EndInstant(timeZone) > from;

    DateTimeOffset Instant(string time, TimeZoneInfo timeZone)
    {
        if (!IsAllDay)
            return DateTimeOffset.Parse(time, CultureInfo.InvariantCulture);
        var date = DateTime.ParseExact(time, "yyyy-MM-dd", CultureInfo.InvariantCulture);
        return new DateTimeOffset(date, timeZone.GetUtcOffset(date));
    }
}
