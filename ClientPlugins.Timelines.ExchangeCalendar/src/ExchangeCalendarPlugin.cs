/*
 * Registers the calendar timeline with the host when the plugin is constructed. The constructor
 * adds a timeline type allowing multiple instances, a factory for ExchangeCalendarTimeline, an
 * entity factory producing SingleGroupActivity, and a source type with help topic, icon and
 * description. It then wires up the add-timeline view model factory, the day view loader and the
 * activity fetcher. Every registration uses the same TimelineTypeName key, so the factories,
 * loader and fetcher all resolve through that one string.
 */
using ClientPlugins.Timelines.ExchangeCalendar.Wizard;
using Finkit.ManicTime.Client.ActivityTimelines;
using Finkit.ManicTime.Client.Plugins;
using Finkit.ManicTime.Client.Views;
using Finkit.ManicTime.Client.Views.DayView;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.Plugins;
using Finkit.ManicTime.Shared.Plugins.ServiceProviders.Manager;

namespace ClientPlugins.Timelines.ExchangeCalendar;

/// <summary>
/// All registration work happens in the constructor, so it runs once per created instance.
/// </summary>
[Plugin]
public class ExchangeCalendarPlugin
{
    /// <summary>
    /// Translation key for the timeline name, looked up each time the lambda runs rather than at
    /// registration.
    /// </summary>
    private const string NameKey = "ManicTime.Plugin.ExchangeCalendar.Name";

    public ExchangeCalendarPlugin(
        ITranslator translator,
        ITimelineTypeRegistry timelineTypeRegistry,
        ISourceTypeRegistry sourceTypeRegistry,
        PluginContext pluginContext,
        ExchangeCalendarDayViewLoader loader,
        Func<AddExchangeCalendarSourceTimelineViewModel> createAddExchangeCalendarSourceTimelineViewModel,
        ExchangeCalendarActivityFetcher exchangeCalendarActivityFetcher)
    {
        // Register timeline type
        var timelineType = new TimelineType
                (
                    pluginContext.Spec, ExchangeCalendarLoaderPluginConstants.TimelineTypeName,
                    () => translator.GetTranslation(NameKey)
                )
                .WithAllowMultipleInstances(true);

        // The type is registered before the factory, whose timelines capture this same
        // TimelineType object.
        timelineTypeRegistry.RegisterTimeline(timelineType);

        // Each call creates a new timeline that takes its default display name from the timeline
        // type.
        timelineTypeRegistry.RegisterTimelineFactory(ExchangeCalendarLoaderPluginConstants.TimelineTypeName, () => new ExchangeCalendarTimeline(timelineType,
            ExchangeCalendarLoaderPluginConstants.TimelineTypeName, ExchangeCalendarLoaderPluginConstants.TimelineTypeName, t => t.TimelineType.GetDefaultDisplayName()));

        // Register activity type
        timelineTypeRegistry.RegisterTimelineEntityFactory(ExchangeCalendarLoaderPluginConstants.TimelineTypeName, () => new SingleGroupActivity());

        // Register source type
        sourceTypeRegistry.RegisterSourceType(
            new SourceType(ExchangeCalendarLoaderPluginConstants.TimelineTypeName, () => translator.GetTranslation("ManicTime.Plugin.ExchangeCalendar.SourceTypeSummary"))
                .WithHelpTopic(WebTopics.HelpAddExchangeTimeline)
                .WithIcon32Path("ClientPlugins.Timelines.ExchangeCalendar.Resources.Icon.png")
                .WithGetDescription(() => translator.GetTranslation("ManicTime.Plugin.ExchangeCalendar.SourceTypeDetails")));

        // The delegate is passed through, so each invocation yields a fresh add-timeline view
        // model.
        sourceTypeRegistry.RegisterAddTimelineViewModelFactory(ExchangeCalendarLoaderPluginConstants.TimelineTypeName,
            createAddExchangeCalendarSourceTimelineViewModel);

        // The single loader and fetcher instances are shared by every timeline of this type.
        sourceTypeRegistry.RegisterDayViewLoader(ExchangeCalendarLoaderPluginConstants.TimelineTypeName, loader);

        sourceTypeRegistry.RegisterActivityFetcher(ExchangeCalendarLoaderPluginConstants.TimelineTypeName, exchangeCalendarActivityFetcher);
    }
}
