using System.Globalization;
using Finkit.ManicTime.Shared.Helpers;
using Google.Apis.Calendar.v3;
using Google.Apis.Calendar.v3.Data;

namespace ManicTime.GoogleCalendar;

public static class CalendarServiceExtensions
{
    /// <summary>
    /// The user's calendar list, every page of it.
    /// </summary>
    public static async Task<CalendarList> GetCalendarListAsync(this CalendarService service)
    {
        var items = new List<CalendarListEntry>();
        string pageToken = null;
        do
        {
            var request = service.CalendarList.List();
            request.PageToken = pageToken;
            var page = await request.ExecuteAsync().ConfigureAwait(false);
            items.AddRange(page.Items ?? new List<CalendarListEntry>());
            pageToken = page.NextPageToken;
        } while (pageToken != null);

        return new CalendarList { Items = items };
    }

    /// <summary>
    /// The calendar palette: colour id to its colours.
    /// </summary>
    public static async Task<IDictionary<string, ColorDefinition>> GetColorsAsync(this CalendarService service)
    {
        return (await service.Colors.Get().ExecuteAsync().ConfigureAwait(false)).Calendar;
    }

    /// <summary>
    /// One group a calendar, coloured from the palette, with the calendar's single events that overlap the range.
    /// </summary>
    public static async Task<CalendarEventGroup[]> GetCalendarEventsAsync(
        this CalendarService service,
        DateTime from,
        DateTime to,
        string[] calendarIds,
        IDictionary<string, ColorDefinition>? colors)
    {
        var calendars = (await service.GetCalendarListAsync().ConfigureAwait(false)).Items
            .Where(c => calendarIds != null && calendarIds.Contains(c.Id));

        var groups = new List<CalendarEventGroup>();
        foreach (var calendar in calendars)
        {
            var color = calendar.ColorId != null && colors != null && colors.TryGetValue(calendar.ColorId, out var definition)
                ? definition.Background
                : calendar.BackgroundColor;
            groups.Add(new CalendarEventGroup
            {
                Id = calendar.Id,
                Title = calendar.Summary,
                Color = string.IsNullOrEmpty(color) ? null : ColorHelper.ToRgb(color),
                CalendarEvents = await GetEventsAsync(service, calendar.Id, from, to).ConfigureAwait(false)
            });
        }

        return groups.ToArray();
    }

    private static async Task<CalendarEvent[]> GetEventsAsync(CalendarService service, string calendarId, DateTime from, DateTime to)
    {
        var events = new List<CalendarEvent>();
        string pageToken = null;
        do
        {
            var request = service.Events.List(calendarId);
            request.TimeMin = from;
            request.TimeMax = to;
            request.SingleEvents = true;
            request.PageToken = pageToken;
            var page = await request.ExecuteAsync().ConfigureAwait(false);
            events.AddRange((page.Items ?? new List<Event>()).Select(e => new CalendarEvent
            {
                Id = e.Id,
                Summary = e.Summary,
                Location = e.Location,
                Description = e.Description,
                IsAllDay = e.Start.Date != null,
                StartTime = ToLocalTime(e.Start),
                EndTime = ToLocalTime(e.End)
            }));
            pageToken = page.NextPageToken;
        } while (pageToken != null);

        return events.ToArray();
    }

    private static DateTimeOffset ToLocalTime(EventDateTime time)
    {
        return time.Date != null
            ? new DateTimeOffset(DateTime.ParseExact(time.Date, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal))
            : DateTimeOffset.Parse(time.DateTimeRaw, CultureInfo.InvariantCulture).ToLocalTime();
    }
}
