/*
 * Registers one timeline type and one source type with the host registries, all of it done in the
 * plugin's constructor. The timeline registry gets the type, a factory making
 * OutlookCalendarTimeline instances and a factory making SingleGroupActivity entities. The source
 * registry gets the add-timeline view model factory, the day view loader and the activity fetcher.
 * The service configurator registers the loader, fetcher and view model that the constructor
 * receives.
 */
using System.Collections.Concurrent;
using ClientPlugins.Timelines.OutlookCalendar.Wizard;
using Finkit.ManicTime.Client.Plugins;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Shared.Plugins;
using Finkit.ManicTime.Shared.Plugins.ServiceProviders.Manager;
using Finkit.ManicTime.Plugins.Timelines;
using System.Windows;
using ManicTime;
using Microsoft.Extensions.DependencyInjection;

namespace ClientPlugins.Timelines.OutlookCalendar;

[Plugin]
public class OutlookCalendarPlugin
{
	const string PluginNameKey = "ManicTime.Plugin.OutlookCalendar.Name";
	/// <summary>
	/// Source and timeline type names are the same string, and each registry call below is keyed by
	/// one of them.
	/// </summary>
	public const string SourceTypeName = "ManicTime/OutlookCalendar";
	public const string TimelineTypeName = "ManicTime/OutlookCalendar";

	public OutlookCalendarPlugin(
		ITranslator translator,
		ITimelineTypeRegistry timelineTypeRegistry,
		ISourceTypeRegistry sourceTypeRegistry,
		PluginContext pluginContext,
		OutlookCalendarDayViewLoader loader,
		Func<AddOutlookCalendarSourceTimelineViewModel> createAddOutlookCalendarSourceTimelineViewModel,
		OutlookCalendarActivityFetcher activityFetcher)
	{
		// The lambda looks up the display name through the translator each time it runs, not once
		// at registration.
		var timelineType = new TimelineType(pluginContext.Spec, TimelineTypeName, () => translator.GetTranslation(PluginNameKey))
			.WithAllowMultipleInstances(true);
		timelineTypeRegistry.RegisterTimeline(timelineType);
		// Every created timeline shares this one timelineType object and gets the type name as
		// both its type and generic type name.
		timelineTypeRegistry.RegisterTimelineFactory(TimelineTypeName, () => new OutlookCalendarTimeline(timelineType,
			TimelineTypeName, TimelineTypeName, t => t.TimelineType.GetDefaultDisplayName()));
		timelineTypeRegistry.RegisterTimelineEntityFactory(TimelineTypeName, () => new SingleGroupActivity());

		sourceTypeRegistry.RegisterSourceType(new SourceType(SourceTypeName, () => translator.GetTranslation(PluginNameKey)));
		sourceTypeRegistry.RegisterAddTimelineViewModelFactory(SourceTypeName, createAddOutlookCalendarSourceTimelineViewModel);
		sourceTypeRegistry.RegisterDayViewLoader(SourceTypeName, loader);
		sourceTypeRegistry.RegisterActivityFetcher(SourceTypeName, activityFetcher);
	}
}

public class OutlookCalendarPluginServiceConfigurator : IServiceConfigurator
{
	public void ConfigureServices(IServiceCollection services)
	{
		services.AddSingleton<OutlookCalendarDayViewLoader>();
		services.AddSingleton<OutlookCalendarActivityFetcher>();
		// Loader and fetcher are single shared instances, while each resolution of the view model
		// yields a new one.
		services.AddTransient<AddOutlookCalendarSourceTimelineViewModel>();
	}
}
