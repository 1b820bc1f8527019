/*
 * Timeline subclass that stores its selected calendars and a categories flag in the base
 * Properties dictionary.
 */
using Finkit.ManicTime.Plugins.Timelines;

namespace ClientPlugins.Timelines.OutlookCalendar;

public class OutlookCalendarTimeline(
	TimelineType timelineType,
	string typeName,
	string genericTypeName,
	Func<Timeline, string> getDefaultDisplayName)
	: Timeline(timelineType, typeName, genericTypeName, getDefaultDisplayName)
{
	public List<OutlookCalendar>? OutlookCalendars
	{
		// When no value is stored, an empty list is written back through the setter, so later
		// reads get that stored list.
		get => GetPropertyValueOrDefault<List<OutlookCalendar>>("OutlookCalendarTimeline:OutlookCalendars") ?? (OutlookCalendars = []);
		set => Properties["OutlookCalendarTimeline:OutlookCalendars"] = value;
	}

	public bool UseCategories
	{
		// A missing flag is stored as false on first read.
		get => GetPropertyValueOrDefault<bool?>("OutlookCalendarTimeline:UseCategories") ?? (UseCategories = false);
		set => Properties["OutlookCalendarTimeline:UseCategories"] = value;
	}
}
