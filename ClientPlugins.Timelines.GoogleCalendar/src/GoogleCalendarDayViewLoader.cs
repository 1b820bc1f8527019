/*
 * Loads Google Calendar activities for the day view on a queued background work item, and reports
 * each timeline through the completion callback as soon as its events are imported. Only the
 * dictionary's keys are read; the timestamp values are ignored.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Finkit.ManicTime.Client.Views.DayView;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Folders;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.Helpers;

namespace ClientPlugins.Timelines.GoogleCalendar
{
    public class GoogleCalendarDayViewLoader : IDayViewLoader
    {
        private readonly ITimelineEntityFactory _timelineEntityFactory;
        private readonly GoogleCalendarImporter _googleCalendarImporter;

        public GoogleCalendarDayViewLoader(ITimelineEntityFactory timelineEntityFactory, GoogleCalendarImporter googleCalendarImporter)
        {
            _timelineEntityFactory = timelineEntityFactory;
            _googleCalendarImporter = googleCalendarImporter;
        }

        public void BeginLoad(Dictionary<Timeline, object> timelinesWithTimestamps, DateTime fromLocalTime, DateTime toLocalTime, Action<Dictionary<Timeline, DayViewLoadResult>, Exception> onLoadComplete)
        {
            ThreadHelper.QueueUserWorkItem(() =>
            {
                try
                {
                    foreach (var timeline in timelinesWithTimestamps.Keys)
                    {
                        // Each timeline gets its own callback with a single-entry dictionary. A
                        // failure here, including a key that is not a GoogleCalendarTimeline, is
                        // reported with a null result for that timeline alone, and the loop
                        // continues.
                        try
                        {
                            // Group and activity creation are passed in as delegates so the
                            // importer can make one group per calendar and one activity per event;
                            // no folders are returned.
                            onLoadComplete(new[] { timeline }.ToDictionary(x => x,
                                x => new DayViewLoadResult(_googleCalendarImporter.GetEvents(((GoogleCalendarTimeline)x).TimelineKey, () => _timelineEntityFactory.Create<Group>(timeline), () => _timelineEntityFactory.Create<Activity>(timeline), ((GoogleCalendarTimeline)x).CalendarsToShow, fromLocalTime, toLocalTime), Array.Empty<Folder>(), null)), null);
                        }
                        catch (Exception exception)
                        {
                            onLoadComplete(new[] { timeline }.ToDictionary(x => x, _ => (DayViewLoadResult)null), exception);
                        }
                    }
                }
                catch (Exception exception)
                {
                    // Reached only for errors outside the per-timeline catch; every key is then
                    // reported with a null result.
                    onLoadComplete(timelinesWithTimestamps.Keys.ToDictionary(x => x, _ => (DayViewLoadResult)null), exception);
                }
            });
        }
    }
}
