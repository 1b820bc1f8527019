/*
 * Loads calendar activities for several timelines in one background job for the day view.
 * BeginLoad queues a single work item and returns at once. Inside it, each timeline is cast to
 * ExchangeCalendarTimeline, credentials are refreshed when it has a token, and
 * ExchangeCalendarImporter fetches its events between the two local times. The results are
 * gathered into one map keyed by timeline. onLoadComplete receives either the full map or the
 * exception.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Finkit.ManicTime.Common.Servers.Repositories;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Client.Views.DayView;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.Helpers;
using Finkit.ManicTime.Shared.Time;
using Finkit.ManicTime.Plugins.Folders;
using Finkit.ManicTime.Plugins.Groups;

namespace ClientPlugins.Timelines.ExchangeCalendar
{
    public class ExchangeCalendarDayViewLoader : IDayViewLoader
    {
        private readonly ITimelineEntityFactory _timelineEntityFactory;
        private readonly Office365Credentials _credentials;
        private readonly Office365CalendarService _office365CalenderService;
        private readonly IPE _iIpe;
        private readonly GlobalAppSettings _globalAppSettings;

        public ExchangeCalendarDayViewLoader(
            ITimelineEntityFactory timelineEntityFactory,
            Office365Credentials credentials,
            Office365CalendarService office365CalenderService,
            IPE iIpe,
            GlobalAppSettings globalAppSettings)
        {
            _timelineEntityFactory = timelineEntityFactory;
            _credentials = credentials;
            _globalAppSettings = globalAppSettings;
            _office365CalenderService = office365CalenderService;
            _iIpe = iIpe;
        }

        public void BeginLoad(Dictionary<Timeline, object> timelinesWithTimestamps, DateTime fromLocalTime, DateTime toLocalTime, Action<Dictionary<Timeline, DayViewLoadResult>, Exception> onLoadComplete)
        {
            // The callback runs inside the queued delegate, so callers must not assume it runs on
            // the thread that called BeginLoad.
            ThreadHelper.QueueUserWorkItem(() =>
            {
                try
                {
                    var timelineActivityMap = new Dictionary<Timeline, DayViewLoadResult>();
                    // An empty input dictionary still completes, with an empty map.
                    foreach (var kv in timelinesWithTimestamps)
                    {
                        var timeline = kv.Key;
                        // The lambdas capture this iteration's timeline, so each importer call
                        // creates entities for its own timeline.
                        Func<Group> defaultGroup = () => _timelineEntityFactory.Create<Group>(timeline);
                        Func<Activity> defaultActivity = () => _timelineEntityFactory.Create<Activity>(timeline);

                        var exchangeTimeline = (ExchangeCalendarTimeline)timeline;
                        // Credentials are shared by every timeline in the loop, so a timeline
                        // without a token uses whatever the previous one or an earlier call left.
                        if (exchangeTimeline.AccessToken != null)
                            _credentials.SetGlobalCredentialsFromTimelineOptions(exchangeTimeline);

                        var events = ExchangeCalendarImporter.GetEvents(exchangeTimeline, defaultGroup, defaultActivity, fromLocalTime, toLocalTime,
                            _office365CalenderService, _iIpe.Decrypt, (TimeSpan)new DayStartShift(_globalAppSettings));
                        // ToArray forces the import to run now, inside the try, so fetch errors
                        // reach the catch below.
                        var activities = events.ToArray();

                        // Unlike the activity fetcher, the events are stored in importer order,
                        // without sorting or title replacement, and with no folders.
                        timelineActivityMap[kv.Key] = new DayViewLoadResult(activities, new Folder[0], null);
                    }

                    onLoadComplete(timelineActivityMap, null);
                }
                catch (Exception exception)
                {
                    // A failure on any timeline discards the results already built for the others,
                    // and the callback receives a null map.
                    onLoadComplete(null, exception);
                }
            });
        }
    }
}
