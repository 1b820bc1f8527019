/*
 * Registers the Google Calendar timeline and source types with the host when the plugin is
 * constructed. It wires in the timeline and entity factories, the add-timeline view model factory,
 * the day-view loader and the activity fetcher.
 */
using ClientPlugins.Timelines.GoogleCalendar.Wizard;
using Finkit.ManicTime.Client.Plugins;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Shared.Plugins;
using Finkit.ManicTime.Shared.Plugins.ServiceProviders.Manager;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Plugins.Timelines;

namespace ClientPlugins.Timelines.GoogleCalendar
{
    [Plugin]
    public class GoogleCalendarPlugin
    {
        public const string SourceTypeName = "ManicTime/GoogleCalendar";
        public const string TimelineTypeName = "ManicTime/GoogleCalendar";

        private const string TimelineDisplayNameKey = "ManicTime.Plugin.GoogleCalendar.Name";

        public GoogleCalendarPlugin(
            ITranslator translator,
            ITimelineTypeRegistry timelineTypeRegistry,
            ISourceTypeRegistry sourceTypeRegistry,
            PluginContext pluginContext,
            GoogleCalendarDayViewLoader loader,
            Func<AddGoogleCalendarTimelineViewModel> createAddGoogleCalendarTimelineViewModel,
            GoogleCalendarActivityFetcher activityFetcher)
        {
            // The display name is looked up through the translator each time the delegate runs,
            // and more than one instance of this timeline type may be added.
            var timelineType = new TimelineType(pluginContext.Spec, TimelineTypeName, () => translator.GetTranslation(TimelineDisplayNameKey))
                .WithAllowMultipleInstances(true);
            timelineTypeRegistry.RegisterTimeline(timelineType);
            // New timelines get this type, the type name for both string arguments, and a display
            // name taken from the type's default.
            timelineTypeRegistry.RegisterTimelineFactory(TimelineTypeName, () => new GoogleCalendarTimeline(timelineType,
                TimelineTypeName, TimelineTypeName, t => t.TimelineType.GetDefaultDisplayName()));
            // Entities created for this timeline type are SingleGroupActivity instances.
            timelineTypeRegistry.RegisterTimelineEntityFactory(TimelineTypeName, () => new SingleGroupActivity());

            sourceTypeRegistry.RegisterSourceType(
                new SourceType(SourceTypeName, () => translator.GetTranslation(TimelineDisplayNameKey))
                    .WithHelpTopic(WebTopics.HelpAddGoogleTimeline));
            // From here on everything is keyed by SourceTypeName, while the registrations above
            // use TimelineTypeName.
            sourceTypeRegistry.RegisterAddTimelineViewModelFactory(SourceTypeName, createAddGoogleCalendarTimelineViewModel);
            sourceTypeRegistry.RegisterDayViewLoader(SourceTypeName, loader);
            sourceTypeRegistry.RegisterActivityFetcher(SourceTypeName, activityFetcher);
        }
    }
}
