/*
 * Loads Outlook calendar events for the day view on a queued background work item and reports the
 * results through onLoadComplete. Each timeline is reported in its own callback with a one-entry
 * dictionary, so the callback can fire several times per load, and it runs off the caller's
 * thread. A failure on one timeline is logged and reported as a null result together with the
 * exception, and the remaining timelines still load.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ClientPlugins.Timelines.OutlookCalendar;
using Finkit.ManicTime.Client.Views.DayView;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Folders;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.DayStartShifting;
using Finkit.ManicTime.Shared.Helpers;
using Finkit.ManicTime.Shared.Logging;
using Finkit.ManicTime.Common;

namespace ClientPlugins.Timelines.OutlookCalendar
{
    public class OutlookCalendarDayViewLoader : IDayViewLoader
    {
        private readonly ITimelineEntityFactory timelineEntityFactory;
        private readonly GlobalAppSettings globalAppSettings;

        public OutlookCalendarDayViewLoader(ITimelineEntityFactory timelineEntityFactory, GlobalAppSettings globalAppSettings)
        {
            this.timelineEntityFactory = timelineEntityFactory;
            this.globalAppSettings = globalAppSettings;
        }
        
        public void BeginLoad(Dictionary<Timeline, object?> timelinesWithTimestamps,
            DateTime fromLocalTime,
            DateTime toLocalTime,
            Action<Dictionary<Timeline, DayViewLoadResult>, Exception>? onLoadComplete)
        {
            // BeginLoad returns at once; all importing and every callback happen inside this work
            // item.
            ThreadHelper.QueueUserWorkItem(() =>
            {
                try
                {
                    foreach (Timeline timeline in timelinesWithTimestamps.Keys)
                    {
                        try
                        {
                            OutlookCalendarTimeline outlookTimeline = (OutlookCalendarTimeline)timeline;
                            // The day-start shift is read again for each timeline. Events are
                            // passed on in the order the importer returns them, with no folders
                            // and no reordering.
                            onLoadComplete.Invoke(new[]{timeline}.ToDictionary(_ => _, t => 
                                    new DayViewLoadResult(OutlookCalendarImporter.GetEvents(outlookTimeline.OutlookCalendars, outlookTimeline.UseCategories, () => timelineEntityFactory.Create<Group>(outlookTimeline), () => this.timelineEntityFactory.Create<Activity>(outlookTimeline), fromLocalTime, toLocalTime, globalAppSettings.GetSnapshot().GetDayStartShift()), new Folder[0], null)), 
                                null);
                        }
                        catch (Exception ex)
                        {
                            ApplicationLog.WriteError(ex);
                            // Pairing a null result with the exception lets the caller tell which
                            // timeline failed.
                            onLoadComplete.Invoke(new[]{timeline}.ToDictionary(_ => _, t => (DayViewLoadResult?)null), ex);
                        }
                    }
                } 
                catch (Exception ex)
                {
                    // This catch covers errors outside the per-timeline handling, such as an
                    // exception thrown by the callback in the inner catch. It reports null for
                    // every timeline, including ones already reported.
                    ApplicationLog.WriteError(ex);
                    onLoadComplete.Invoke(timelinesWithTimestamps.Keys.ToDictionary(_ => _, t => (DayViewLoadResult?)null), ex);
                }
            });
        }
    }
}
