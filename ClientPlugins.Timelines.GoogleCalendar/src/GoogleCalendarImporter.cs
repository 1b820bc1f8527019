/*
 * Turns Google Calendar events into day-view activities. GetEvents waits synchronously for the
 * service's events in the requested range, then flattens each calendar's events into activities
 * attached to a newly created group for that calendar. All-day events are kept only when they
 * cover the whole requested range, and are then stretched across it as inactive entries, while
 * timed events are clipped to the range.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Shared.DayStartShifting;
using Finkit.ManicTime.Shared.Reporting.ActivityReport;
using Finkit.ManicTime.Shared.Time;
using ManicTime.GoogleCalendar;
using CalendarEvent = ManicTime.GoogleCalendar.CalendarEvent;
using DayStartShiftAppSettingsExtensions = Finkit.ManicTime.Shared.DayStartShifting.DayStartShiftAppSettingsExtensions;
using GlobalAppSettings = Finkit.ManicTime.Shared.AppSettings.GlobalAppSettings;
using Group = Finkit.ManicTime.Plugins.Groups.Group;

namespace ClientPlugins.Timelines.GoogleCalendar
{
    public class GoogleCalendarImporter
    {
        private readonly GoogleCalendarService _googleCalendarService;
        private readonly GlobalAppSettings _globalAppSettings;

        public GoogleCalendarImporter(GoogleCalendarService googleCalendarService, GlobalAppSettings globalAppSettings)
        {
            _googleCalendarService = googleCalendarService;
            _globalAppSettings = globalAppSettings;
        }

        public Activity[] GetEvents(
            string timelineKey,
            Func<Group> createGroup,
            Func<Activity> createActivity,
            string[] calendarIds,
            DateTime from,
            DateTime to)
        {
            // Blocks on the service task through Result. The sequence from GetActivities is
            // deferred, so createActivity runs inside ToArray.
            return _googleCalendarService
                .GetCalendarEvents(timelineKey, from, to, calendarIds).Result
                .SelectMany(x => GetActivities(x, createGroup(), createActivity, from, to))
                .ToArray();
        }

        private IEnumerable<Activity> GetActivities(CalendarEventGroup eventGroup, Group group, Func<Activity> createActivity, DateTime from, DateTime to)
        {
            group.DisplayKey = group.DisplayName = eventGroup.Title;

            group.Color = eventGroup.Color;
            group.SourceId = eventGroup.Id;

            var dayStart = _globalAppSettings
                .GetSnapshot().GetDayStartShift();

            // Timed events always pass. An all-day event is dropped if its start, after
            // FromUnshiftedDateTime, lies after from.AsStartDate with the current day start shift,
            // or if its end lies before to.AsStartDate.
            return eventGroup.CalendarEvents
                .Where(calendarEvent =>
                {
                    if (!calendarEvent.IsAllDay)
                        return true;
                    
                    var start = calendarEvent.StartTime;
                    if (start.DateTime.FromUnshiftedDateTime() > from.AsStartDate((TimeSpan)dayStart))
                        return false;

                    var end = calendarEvent.EndTime;
                    if (end.DateTime.FromUnshiftedDateTime() < to.AsStartDate((TimeSpan)dayStart))
                        return false;

                    return true;
                })
                .Select(calendarEvent =>
                {
                    var activity = createActivity();
                    activity.SourceId = $"{group.GroupId}/{calendarEvent.Id}";
                    // For Summary "Standup" and Location "Room 2" this gives "Standup (Room 2 )";
                    // an empty or null location leaves just the summary.
                    activity.DisplayName = $"{calendarEvent.Summary}{(string.IsNullOrEmpty(calendarEvent.Location) ? "" : $" ({calendarEvent.Location} )")}";

                    if (calendarEvent.IsAllDay)
                    {
                        // All-day events occupy the whole requested range and are marked inactive.
                        activity.StartTime = from;
                        activity.EndTime = to;

                        activity.IsActive = false;
                    }
                    else
                    {
                        // Clipped to the requested range: an event from 8:00 to 10:00 loaded for
                        // 9:00 to 17:00 becomes 9:00 to 10:00.
                        activity.StartTime = from > calendarEvent.StartTime.DateTime ? from : calendarEvent.StartTime.DateTime;
                        activity.EndTime = to < calendarEvent.EndTime.DateTime ? to : calendarEvent.EndTime.DateTime;
                    }

                    activity.Group = group;

                    var description = calendarEvent.Description;
                    // The event description feeds both the details and the tooltip text, each
                    // built from the display name.
                    activity.DetailsDescription = activity.DisplayName.GetPluginDetailsDescription(description);
                    activity.TooltipDescription = activity.DisplayName.GetPluginTooltipDescription(description);

                    return activity;
                });
        }
    }
}
