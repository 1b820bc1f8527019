/*
 * Builds ManicTime activities for a calendar timeline over a from–to range, taking events from one
 * of two sources. GetEvents uses the legacy Exchange web service when the timeline properties hold
 * both a password and an email, otherwise the Office 365 service when an access token is set, and
 * throws when neither applies. Both paths fetch a window one day wider on each side, then filter
 * and clip the items to the range. Each item's display name is built from its subject, location
 * and categories, and a group is attached: the Office 365 path makes one group per calendar, and
 * the legacy path shares one group for all items.
 */
using ClientPlugins.Timelines.ExchangeCalendar.LegacyApi;
using Exchange365WS;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Shared.Helpers;
using Finkit.ManicTime.Shared.Reporting.ActivityReport;
using Finkit.ManicTime.Shared.TimeProviders;
using ManicTime.Office365Calendar;
using ManicTime.Office365Calendar.Models;
using Finkit.ManicTime.Shared.DayStartShifting;

namespace ClientPlugins.Timelines.ExchangeCalendar;

/// <summary>
///     Fetches and imports activities from an Exchange Calendar source
/// </summary>
public static class ExchangeCalendarImporter
{
    // Constructs ManicTime activities from Calendar events downloaded by API service
    public static Activity[] GetEvents(
        ExchangeCalendarTimeline timeline,
        Func<Group> getNewGroup,
        Func<Activity> getNewActivity,
        DateTime from,
        DateTime to,
        Office365CalendarService office365CalenderService,
        Func<string, string> decryptPassword,
        TimeSpan dayStartShift)
    {
        // Legacy credentials win: when both properties exist, the access token is never checked; a
        // password without an email falls through to the token check.
        if (timeline.Properties.TryGetValue(nameof(timeline.Password), out var password))
            if (timeline.Properties.TryGetValue(nameof(timeline.Email), out var userName))
            {
                // The extra day on each side brings in items that begin before from or end after
                // to; the builder then drops or clips them. The stored password goes through the
                // supplied decrypt delegate before use.
                var items = ExchangeCalendarService.GetCalendarItems((string)userName, decryptPassword((string)password), from.AddDays(-1), to.AddDays(1));
                return constructLegacyApiActivitiesList(getNewActivity, getNewGroup, items.ToArray(), from, to, dayStartShift);
            }

        if (timeline.AccessToken != null)
        {
            // Both service calls are waited on synchronously, so this method blocks the calling
            // thread until the downloads finish.
            var calendarsWithItems = office365CalenderService.GetSelectedCalendarsWithItems(from.AddDays(-1), to.AddDays(1), timeline).ToArrayAsync().Result;
            // The mailbox time zone setting is used later to interpret item times.
            var timeZone = office365CalenderService.GetTimezoneSetting(timeline).Result;
            return constructOffice365AccountActivitiesList(
                getNewActivity,
                getNewGroup,
                calendarsWithItems,
                from,
                to,
                dayStartShift,
                timeZone,
                timeline.SelectedCalendars.IsNullOrEmpty());
        }

        // Reached when the timeline has neither the password and email pair nor an access token.
        throw new Exception("Timeline is not connected to any calendar source");
    }

    private static Activity[] constructOffice365AccountActivitiesList(
        Func<Activity> getNewActivity,
        Func<Group> getNewGroup,
        CalendarWithItems[] calendarsWithItems,
        DateTime from,
        DateTime to,
        TimeSpan dayStartShift,
        Office365TimeZone timeZone,
        bool hasNoSelectedCalendars)
    {
        var activities = new List<Activity>();
        // FindSystemTimeZoneById throws if the mailbox time zone id is not known to the system.
        var timeZoneInfo = TimeZoneInfo.FindSystemTimeZoneById(timeZone.TimeZone);

        for (var i = 0; i < calendarsWithItems.Length; i++)
        {
            var calendarWithItems = calendarsWithItems[i];

            // A new Group object is created per calendar even in the default case, but those
            // groups carry identical name, key and source id.
            var group = hasNoSelectedCalendars
                ? constructEmptyGroup(getNewGroup())
                : constructGroup(
                    getNewGroup(),
                    calendarWithItems.CalendarData.Name,
                    calendarWithItems.CalendarData.Color);

            var items = calendarWithItems.Items;

            for (var j = 0; j < items.Length; j++)
            {
                var item = items[j];
                // An all-day item is kept only when its start equals from after shifting by
                // dayStartShift, so it is imported only for the range that begins on its day.
                if (item.IsAllDay && (from.GetShiftedTime(dayStartShift) != item.Start.DateTime)) continue;
                // The item times are converted with the mailbox zone and related to the shifted
                // window; a null result drops timed items below.
                var calendarItemStartEnd = CalendarItemService.GetTimes(item, timeZoneInfo, from.GetShiftedTime(dayStartShift), to.GetShiftedTime(dayStartShift));

                // All-day items survive a null result because their times come from from and to,
                // not from GetTimes.
                if (!item.IsAllDay && calendarItemStartEnd == null) continue;

                var activity = getNewActivity();
                activity.SourceId = item.Id;

                // A null subject concatenates as empty; for example, subject "Standup", location
                // "Room 1" and categories Red and Blue give "Standup @Room 1 <Red, Blue>".
                activity.DisplayName = item.Subject
                                       + (!string.IsNullOrEmpty(item.Location?.DisplayName) ? " @" + item.Location.DisplayName : "")
                                       + (item.Categories != null && item.Categories.Count > 0
                                           ? " <" + string.Join(", ", item.Categories) + ">"
                                           : "");

                activity.Group = group;
                // Tooltip and details text are derived from the composed name together with the
                // raw subject.
                activity.TooltipDescription = activity.DisplayName.GetPluginTooltipDescription(item.Subject);
                activity.DetailsDescription = activity.DisplayName.GetPluginDetailsDescription(item.Subject);
                // All-day items cover the whole unshifted from–to range and are marked inactive;
                // timed items take the times from GetTimes.
                if (item.IsAllDay)
                {
                    activity.StartTime = from;
                    activity.IsActive = false;
                    activity.EndTime = to;
                }
                else
                {
                    activity.StartTime = calendarItemStartEnd.StartTime;
                    activity.EndTime = calendarItemStartEnd.EndTime;
                }

                activities.Add(activity);
            }
        }

        return activities.ToArray();
    }
    
    /// <summary>
    /// Default group for unselected calendars: the timeline type name serves as display name, key
    /// and source id, with a fixed fallback color.
    /// </summary>
    private static Group constructEmptyGroup(this Group group)
    {
        group.DisplayName = ExchangeCalendarLoaderPluginConstants.TimelineTypeName;
        group.DisplayKey = group.DisplayName;
        // If the color of the group is null it would be changed at some point to some color which could be identical to some untagged activity. Here we use a color that is super unlikely to be identical to user entered tags.
        group.Color = ColorHelper.RgbValuesToColor(22, 91, 107);
        group.SourceId = ExchangeCalendarLoaderPluginConstants.TimelineTypeName;
        return group;
    }
    
    /// <summary>
    /// The calendar name becomes display name, key and source id, so two calendars with the same
    /// name get identical source ids; the fixed color is used when the calendar has none.
    /// </summary>
    private static Group constructGroup(this Group group, string name, string? color)
    {
        group.DisplayName = name;
        group.DisplayKey = group.DisplayName;
        // If the color of the group is null it would be changed at some point to some color which could be identical to some untagged activity. Here we use a color that is super unlikely to be identical to user entered tags.
        group.Color = color != null
            ? ColorHelper.ToRgb(color)
            : ColorHelper.RgbValuesToColor(22, 91, 107);
        group.SourceId = name;
        return group;
    }
    
    //Keeping solely for backwards compatibility
    private static Activity[] constructLegacyApiActivitiesList(
        Func<Activity> getNewActivity,
        Func<Group> getNewGroup,
        CalendarItemType[] items,
        DateTime from,
        DateTime to,
        TimeSpan dayStartShift)
    {
        // One group is built up front and shared by every activity this path returns.
        var group = getNewGroup();

        group.DisplayName = ExchangeCalendarLoaderPluginConstants.TimelineTypeName;
        group.SourceId = ExchangeCalendarLoaderPluginConstants.TimelineTypeName;
        group.DisplayKey = group.DisplayName;
        group.Color = ColorHelper.RgbValuesToColor(22, 91, 107);

        var activities = new List<Activity>();

        for (var i = 0; i < items.Length; i++)
        {
            var item = items[i];

            // All-day items pass only when their local start equals the shifted from, the same
            // rule as the Office 365 path.
            if (item.IsAllDayEvent && (from.GetShiftedTime(dayStartShift) != item.Start.ToClockLocalTime())) continue;
            // Timed items touching the range only at a boundary are dropped: an item from 9:00 to
            // 10:00 with from at 10:00 has End <= from and is skipped.
            if (!item.IsAllDayEvent && (item.End.ToClockLocalTime() <= from || item.Start.ToClockLocalTime() >= to)) continue;

            var activity = getNewActivity();

            activity.SourceId = item.ItemId.Id;
            activity.DisplayName = item.Subject
                                   + (!string.IsNullOrEmpty(item.Location) ? " @" + item.Location : "")
                                   + (item.Categories is { Length : > 0 }
                                       ? " <" + string.Join(", ", item.Categories) + ">"
                                       : "");

            activity.Group = group;
            activity.TooltipDescription = activity.DisplayName.GetPluginTooltipDescription(item.Subject);
            activity.DetailsDescription = activity.DisplayName.GetPluginDetailsDescription(item.Subject);

            if (item.IsAllDayEvent)
            {
                activity.StartTime = from;
                activity.IsActive = false;
                activity.EndTime = to;
            }
            else
            {
                // Times are clipped to the range: with from at midnight and to at the next
                // midnight, an item from 23:00 the previous day to 01:00 becomes 00:00 to 01:00.
                activity.StartTime = from > item.Start.ToClockLocalTime() ? from : item.Start.ToClockLocalTime();
                activity.EndTime = to < item.End.ToClockLocalTime() ? to : item.End.ToClockLocalTime();
            }

            activities.Add(activity);
        }

        return activities.ToArray();
    }
}
