/*
 * Yields the activities of an Outlook calendar timeline one day at a time, from the last date back
 * to the first. For each day number it builds that day's start and end times from the global
 * day-start shift. It then asks OutlookCalendarImporter for the events in that window, passing
 * factories that create Group and Activity entities bound to the timeline. Because the method is
 * an iterator, no settings are read and no import runs until the caller starts enumerating.
 */
using System.Collections.Generic;
using System.Linq;
using Finkit.ManicTime.Client.Plugins;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.DayStartShifting;
using Finkit.ManicTime.Shared.ManicTimeGrammar;
using Finkit.ManicTime.Shared.Time;
using Finkit.ManicTime.Common;

namespace ClientPlugins.Timelines.OutlookCalendar
{
    public class OutlookCalendarActivityFetcher : IActivityFetcher
    {
        private readonly ITimelineEntityFactory timelineEntityFactory;
        private readonly GlobalAppSettings globalAppSettings;

        public OutlookCalendarActivityFetcher(ITimelineEntityFactory timelineEntityFactory, GlobalAppSettings globalAppSettings)
        {
            this.timelineEntityFactory = timelineEntityFactory;
            this.globalAppSettings = globalAppSettings;
        }

        public IEnumerable<Activity> Enumerate(Timeline timeline,
            int startDate,
            int endDate,
            string? query,
            DefaultNodeBehavior defaultNodeBehavior)
        {
            // The shift is read once, when enumeration begins, so every day in this pass uses the
            // same shift even if the setting changes part way through.
            DayStartShift dayStartShift = globalAppSettings.GetSnapshot().GetDayStartShift();

            // The range is inclusive and walked backwards, so startDate 10 and endDate 12 give
            // days 12, 11, 10; if startDate is greater than endDate nothing is yielded.
            for (int date = endDate; date >= startDate; date--)
            {
                // The cast throws if the timeline is another kind, but only once a day is actually
                // enumerated.
                OutlookCalendarTimeline outlookCalendarTimeline = (OutlookCalendarTimeline) timeline;

                // Sorting each day by descending end time, together with the backward day loop,
                // makes the whole stream run newest first.
                foreach (Activity activity in OutlookCalendarImporter.GetEvents(outlookCalendarTimeline.OutlookCalendars, outlookCalendarTimeline.UseCategories, () => timelineEntityFactory.Create<Group>(outlookCalendarTimeline), () => this.timelineEntityFactory.Create<Activity>(outlookCalendarTimeline),
                    WindowsDayStartShiftHelper.AsStartDateTime(date, dayStartShift),
                    WindowsDayStartShiftHelper.AsEndDateTime(date, dayStartShift), dayStartShift).OrderByDescending(a => a.EndTime))
                {
                    yield return activity;
                }
            }
        }
    }
}
