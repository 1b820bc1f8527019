/*
 * Supplies Google Calendar activities for a timeline one day at a time, newest day first, by
 * asking the importer for each day's events and returning them latest-ending first, so callers
 * receive a reverse-chronological stream.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Finkit.ManicTime.Client.Iteration;
using Finkit.ManicTime.Client.Plugins;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.DayStartShifting;
using Finkit.ManicTime.Shared.ManicTimeGrammar;
using Finkit.ManicTime.Shared.Time;

namespace ClientPlugins.Timelines.GoogleCalendar
{
	public class GoogleCalendarActivityFetcher : IActivityFetcher
	{
		private readonly ITimelineEntityFactory _timelineEntityFactory;
		private readonly GoogleCalendarImporter _googleCalendarImporter;
		private readonly GlobalAppSettings _globalAppSettings;

		public GoogleCalendarActivityFetcher(ITimelineEntityFactory timelineEntityFactory, GoogleCalendarImporter googleCalendarImporter, GlobalAppSettings globalAppSettings)
		{
			_timelineEntityFactory = timelineEntityFactory;
			_googleCalendarImporter = googleCalendarImporter;
			_globalAppSettings = globalAppSettings;
		}

		public IEnumerable<Activity> Enumerate(Timeline timeline, int startDate, int endDate, string query, DefaultNodeBehavior defaultNodeBehavior)
		{
			// Read once per enumeration, so every day in the range uses the same shift; because
			// this is an iterator, it is read on the first MoveNext, not when Enumerate is called.
			DayStartShift dayStartShift = _globalAppSettings.GetSnapshot().GetDayStartShift();

			// Walks days downward; for startDate 10 and endDate 12 it queries 12, 11, then 10, and
			// yields nothing when startDate exceeds endDate.
			for (int date = endDate; date >= startDate; date--)
			{
				// The timeline must be a GoogleCalendarTimeline or the cast throws; the factories
				// let the importer create groups and activities bound to this timeline.
				foreach (var activity in _googleCalendarImporter.GetEvents(
					         ((GoogleCalendarTimeline)timeline).TimelineKey,
					         () => _timelineEntityFactory.Create<Group>(timeline),
					         () => _timelineEntityFactory.Create<Activity>(timeline),
					         ((GoogleCalendarTimeline)timeline).CalendarsToShow,
					         date.AsStartDateTime((TimeSpan)dayStartShift),
					         date.AsEndDateTime((TimeSpan)dayStartShift))
				         .OrderByDescending(a => a.EndTime))
				{
					yield return activity;
				}
			}
		}
	}
}
