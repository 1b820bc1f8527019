/*
 * A timeline subtype whose typed properties read and write entries in the base Properties
 * dictionary, each keyed by its own property name. Calendar selection, sign-in details and token
 * cache data are stored on the timeline this way rather than in fields.
 */
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Plugins.Timelines;

namespace ClientPlugins.Timelines.ExchangeCalendar;

public class ExchangeCalendarTimeline : Timeline
{
	public int Color
	{
		// A property that was never set returns the type's default through
		// GetPropertyValueOrDefault: 0 here, or null for the string and array properties.
		get => GetPropertyValueOrDefault<int>(nameof(Color));
		set => Properties[nameof(Color)] = value;
	}

	public string AccessToken
	{
		get => GetPropertyValueOrDefault<string>(nameof(AccessToken));
		set => Properties[nameof(AccessToken)] = value;
	}

	/// <summary>
	/// The cache blob is stored as int values rather than bytes, and SerializedTokenCacheFormat
	/// names the format it was written in.
	/// </summary>
	public int[] SerializedTokenCache
	{
		get => GetPropertyValueOrDefault<int[]>(nameof(SerializedTokenCache));
		set => Properties[nameof(SerializedTokenCache)] = value;
	}

	/// <summary>
	/// This is kept as a string rather than a DateTime, so callers parse and format it themselves.
	/// </summary>
	public string ValidUntilUtc
	{
		get => GetPropertyValueOrDefault<string>(nameof(ValidUntilUtc));
		set => Properties[nameof(ValidUntilUtc)] = value;
	}

	public string SerializedTokenCacheFormat
	{
		get => GetPropertyValueOrDefault<string>(nameof(SerializedTokenCacheFormat));
		set => Properties[nameof(SerializedTokenCacheFormat)] = value;
	}

	public string ExchangeCalendarId
	{
		get => GetPropertyValueOrDefault<string>(nameof(ExchangeCalendarId));
		set => Properties[nameof(ExchangeCalendarId)] = value;
	}

	/// <summary>
	/// This is an array, so one timeline can refer to several calendars; when unset it yields null
	/// rather than an empty array.
	/// </summary>
	public string[] SelectedCalendars
	{
		get => GetPropertyValueOrDefault<string[]>(nameof(SelectedCalendars));
		set => Properties[nameof(SelectedCalendars)] = value;
	}

	public string Email
	{
		get => GetPropertyValueOrDefault<string>(nameof(Email));
		set => Properties[nameof(Email)] = value;
	}

	public string Password
	{
		get => GetPropertyValueOrDefault<string>(nameof(Password));
		set => Properties[nameof(Password)] = value;
	}

	public ExchangeCalendarTimeline(TimelineType timelineType, string typeName, string genericTypeName, Func<Timeline, string> getDefaultDisplayName) : base(timelineType, typeName, genericTypeName, getDefaultDisplayName)
	{
	}
}
