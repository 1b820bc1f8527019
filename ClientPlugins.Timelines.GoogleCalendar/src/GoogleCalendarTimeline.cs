/*
 * Extends Timeline with two settings, a group colour and a list of calendars to show, each kept in
 * the inherited Properties store under its own property name.
 */
using System;
using Finkit.ManicTime.Plugins.Timelines;

namespace ClientPlugins.Timelines.GoogleCalendar;

public class GoogleCalendarTimeline : Timeline
{
    public int GroupColor
    {
        get => GetPropertyValueOrDefault<int>(nameof(GroupColor));
        set => Properties[nameof(GroupColor)] = value;
    }

    public string[] CalendarsToShow
    {
        get => GetPropertyValueOrDefault<string[]>(nameof(CalendarsToShow));
        set => Properties[nameof(CalendarsToShow)] = value;
    }

    /// <summary>
    /// Passes every argument unchanged to the base constructor and sets up no state of its own.
    /// </summary>
    public GoogleCalendarTimeline(TimelineType timelineType, string typeName, string genericTypeName, Func<Timeline, string> getDefaultDisplayName) : base(timelineType, typeName, genericTypeName, getDefaultDisplayName)
    {
    }
}
