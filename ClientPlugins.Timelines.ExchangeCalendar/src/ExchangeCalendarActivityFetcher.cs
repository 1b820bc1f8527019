/*
 * Supplies a timeline's calendar events as activities for a date range. Enumerate converts the
 * integer range into day-start-shifted local times and, when the timeline holds an access token,
 * refreshes the shared Office 365 credentials. It then asks ExchangeCalendarImporter for events,
 * giving it entity factories tied to the timeline, IPE's Decrypt and the day-start offset. The
 * events are returned newest end time first, with blank titles filled in.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Finkit.ManicTime.Client.Plugins;
using Finkit.ManicTime.Common.Servers.Repositories;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.ManicTimeGrammar;
using Finkit.ManicTime.Shared.Time;

namespace ClientPlugins.Timelines.ExchangeCalendar
{
    public class ExchangeCalendarActivityFetcher : IActivityFetcher
    {
        private readonly ITimelineEntityFactory _timelineEntityFactory;
        private readonly Office365Credentials _credentials;
        private readonly Office365CalendarService _office365CalenderService;
        private readonly IPE _iIpe;
        private readonly GlobalAppSettings _globalAppSettings;

        public ExchangeCalendarActivityFetcher(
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

        public IEnumerable<Activity> Enumerate(Timeline timeline, int startDate, int endDate, string query, DefaultNodeBehavior defaultNodeBehavior)
        {
            // Each call makes a new entity bound to this timeline, so the importer can create as
            // many groups and activities as the events need.
            Func<Group> groupFactory = () => _timelineEntityFactory.Create<Group>(timeline);
            Func<Activity> activityFactory = () => _timelineEntityFactory.Create<Activity>(timeline);

            DayStartShift shift = new DayStartShift(_globalAppSettings);
            // The start is taken one unit before startDate and both ends are shifted back by the
            // configured day start.
            var startTime = shift.ShiftTimeStampBackwards(startDate - 1);
            var endTime = shift.ShiftTimeStampBackwards(endDate);

            // Any other timeline type throws InvalidCastException here, on the first MoveNext
            // rather than when Enumerate is called.
            var exchangeTimeline = (ExchangeCalendarTimeline)timeline;
            // Without a token, the shared credentials object keeps whatever state it already had.
            if (exchangeTimeline.AccessToken != null)
                _credentials.SetGlobalCredentialsFromTimelineOptions(exchangeTimeline);

            var events = ExchangeCalendarImporter.GetEvents(exchangeTimeline, groupFactory, activityFactory, startTime.LocalDateTime, endTime.LocalDateTime,
                _office365CalenderService, _iIpe.Decrypt, (TimeSpan)shift);

            // OrderByDescending reads every event before the first one is yielded.
            var sortedEvents = events.OrderByDescending(a => a.EndTime);

            foreach (var itm in sortedEvents)
            {
                // This changes the returned activity objects themselves, so callers never see a
                // null or empty title.
                itm.Title = string.IsNullOrEmpty(itm.Title) ? "No title event" : itm.Title;
                yield return itm;
            }
        }
    }
}
