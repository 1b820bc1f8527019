// Stand-in for the host: source types (where a timeline's data comes from), what plug-ins register
// for them (wizard, day view loader, activity fetcher), and the host's registries that keep it all.
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Folders;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.ManicTimeGrammar;

namespace Finkit.ManicTime.Client.Plugins
{
    public class SourceType
    {
        public SourceType(string name, Func<string> getSummary)
        {
            Name = name;
            GetSummary = getSummary;
        }

        public string Name { get; }

        public Func<string> GetSummary { get; }

        public Func<string> GetDescription { get; private set; }

        public string HelpTopic { get; private set; }

        public string Icon32Path { get; private set; }

        public SourceType WithHelpTopic(string helpTopic)
        {
            HelpTopic = helpTopic;
            return this;
        }

        public SourceType WithIcon32Path(string icon32Path)
        {
            Icon32Path = icon32Path;
            return this;
        }

        public SourceType WithGetDescription(Func<string> getDescription)
        {
            GetDescription = getDescription;
            return this;
        }
    }

    public interface IActivityFetcher
    {
        IEnumerable<Activity> Enumerate(Timeline timeline, int startDate, int endDate, string query, DefaultNodeBehavior defaultNodeBehavior);
    }

    public interface ISourceTypeRegistry
    {
        void RegisterSourceType(SourceType sourceType);

        void RegisterAddTimelineViewModelFactory(string sourceTypeName, Func<object> createViewModel);

        void RegisterDayViewLoader(string sourceTypeName, Views.DayView.IDayViewLoader loader);

        void RegisterActivityFetcher(string sourceTypeName, IActivityFetcher fetcher);
    }
}

namespace Finkit.ManicTime.Client.Views.DayView
{
    public class DayViewLoadResult
    {
        public DayViewLoadResult(Activity[] activities, Folder[] folders, object timestamp)
        {
            Activities = activities;
            Folders = folders;
            Timestamp = timestamp;
        }

        public Activity[] Activities { get; }

        public Folder[] Folders { get; }

        public object Timestamp { get; }
    }

    public interface IDayViewLoader
    {
        void BeginLoad(Dictionary<Timeline, object> timelinesWithTimestamps, DateTime fromLocalTime, DateTime toLocalTime,
            Action<Dictionary<Timeline, DayViewLoadResult>, Exception> onLoadComplete);
    }
}

namespace Finkit.ManicTime.Client.ActivityTimelines
{
    using Finkit.ManicTime.Client.Plugins;
    using Finkit.ManicTime.Client.Views.DayView;

    /// <summary>The host's registry of timeline types: makes timelines and the entities on them by type name.</summary>
    public class TimelineTypeRegistry : ITimelineTypeRegistry, ITimelineFactory, ITimelineEntityFactory
    {
        public Dictionary<string, TimelineType> TimelineTypes { get; } = new Dictionary<string, TimelineType>();

        public Dictionary<string, Func<Timeline>> TimelineFactories { get; } = new Dictionary<string, Func<Timeline>>();

        public Dictionary<string, Func<object>> EntityFactories { get; } = new Dictionary<string, Func<object>>();

        public void RegisterTimeline(TimelineType timelineType) => TimelineTypes[timelineType.TypeName] = timelineType;

        public void RegisterTimelineFactory(string typeName, Func<Timeline> createTimeline) => TimelineFactories[typeName] = createTimeline;

        public void RegisterTimelineEntityFactory(string typeName, Func<object> createEntity) => EntityFactories[typeName] = createEntity;

        public Timeline Create(string typeName, string genericTypeName) =>
            TimelineFactories.TryGetValue(typeName, out var create) || TimelineFactories.TryGetValue(genericTypeName, out create)
                ? create()
                : throw new InvalidOperationException("No timeline type registered as " + typeName);

        public T Create<T>(Timeline timeline) where T : class
        {
            if (typeof(T) == typeof(Group))
                return (T)(object)new Group();
            return EntityFactories.TryGetValue(timeline.TypeName, out var create) && create() is T entity
                ? entity
                : (T)Activator.CreateInstance(typeof(T));
        }
    }

    /// <summary>The host's registry of source types and of what each registered for its timelines.</summary>
    public class SourceTypeRegistry : ISourceTypeRegistry
    {
        public Dictionary<string, SourceType> SourceTypes { get; } = new Dictionary<string, SourceType>();

        public Dictionary<string, Func<object>> AddTimelineViewModelFactories { get; } = new Dictionary<string, Func<object>>();

        public Dictionary<string, IDayViewLoader> DayViewLoaders { get; } = new Dictionary<string, IDayViewLoader>();

        public Dictionary<string, IActivityFetcher> ActivityFetchers { get; } = new Dictionary<string, IActivityFetcher>();

        public void RegisterSourceType(SourceType sourceType) => SourceTypes[sourceType.Name] = sourceType;

        public void RegisterAddTimelineViewModelFactory(string sourceTypeName, Func<object> createViewModel) =>
            AddTimelineViewModelFactories[sourceTypeName] = createViewModel;

        public void RegisterDayViewLoader(string sourceTypeName, IDayViewLoader loader) => DayViewLoaders[sourceTypeName] = loader;

        public void RegisterActivityFetcher(string sourceTypeName, IActivityFetcher fetcher) => ActivityFetchers[sourceTypeName] = fetcher;
    }
}
