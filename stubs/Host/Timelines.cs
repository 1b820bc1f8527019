// Stand-in for the host: timelines, their types and the entities on them, as plug-ins see them.
using System.Collections.Concurrent;
using System.Text.Json;
using Finkit.ManicTime.Plugins.Groups;

namespace Finkit.ManicTime.Plugins.Timelines
{
    using Finkit.ManicTime.Shared.Plugins.ServiceProviders.Manager;

    public class TimelineType
    {
        readonly Func<string> _getDisplayName;

        public TimelineType(PluginSpec spec, string typeName, Func<string> getDisplayName)
        {
            Spec = spec;
            TypeName = typeName;
            _getDisplayName = getDisplayName;
        }

        public PluginSpec Spec { get; }

        public string TypeName { get; }

        public bool AllowMultipleInstances { get; private set; }

        public TimelineType WithAllowMultipleInstances(bool allow)
        {
            AllowMultipleInstances = allow;
            return this;
        }

        public string GetDefaultDisplayName() => _getDisplayName();
    }

    public class Timeline
    {
        readonly Func<Timeline, string> _getDefaultDisplayName;
        string _displayName;

        public Timeline(TimelineType timelineType, string typeName, string genericTypeName, Func<Timeline, string> getDefaultDisplayName)
        {
            TimelineType = timelineType;
            TypeName = typeName;
            GenericTypeName = genericTypeName;
            _getDefaultDisplayName = getDefaultDisplayName;
        }

        public TimelineType TimelineType { get; }

        public string TypeName { get; }

        public string GenericTypeName { get; }

        public string TimelineKey { get; set; } = Guid.NewGuid().ToString();

        public string DisplayName
        {
            get => _displayName ?? _getDefaultDisplayName(this);
            set => _displayName = value;
        }

        public TimeSpan UpdateInterval { get; set; }

        public string SourceTypeName { get; set; }

        public string SourceAddress { get; set; }

        public long Timestamp { get; set; }

        /// <summary>The plug-in's own values; read back from a stored timeline they may be JSON elements.</summary>
        public ConcurrentDictionary<string, object> Properties { get; } = new ConcurrentDictionary<string, object>();

        public T GetPropertyValueOrDefault<T>(string name)
        {
            if (!Properties.TryGetValue(name, out var value) || value == null)
                return default;
            if (value is T typed)
                return typed;
            if (value is JsonElement json)
                return json.Deserialize<T>();
            return JsonSerializer.Deserialize<T>(JsonSerializer.Serialize(value));
        }
    }

    public interface ITimelineTypeRegistry
    {
        void RegisterTimeline(TimelineType timelineType);

        void RegisterTimelineFactory(string typeName, Func<Timeline> createTimeline);

        void RegisterTimelineEntityFactory(string typeName, Func<object> createEntity);
    }

    public interface ITimelineFactory
    {
        Timeline Create(string typeName, string genericTypeName);
    }
}

namespace Finkit.ManicTime.Plugins
{
    using Finkit.ManicTime.Plugins.Timelines;

    public interface ITimelineEntityFactory
    {
        T Create<T>(Timeline timeline) where T : class;
    }
}

namespace Finkit.ManicTime.Plugins.Activities
{
    public class Activity
    {
        public string SourceId { get; set; }

        public string DisplayName { get; set; }

        /// <summary>The activity's name under the name that fetchers use.</summary>
        public string Title
        {
            get => DisplayName;
            set => DisplayName = value;
        }

        public Group Group { get; set; }

        public DateTime StartTime { get; set; }

        public DateTime EndTime { get; set; }

        public bool IsActive { get; set; } = true;

        public string TooltipDescription { get; set; }

        public string DetailsDescription { get; set; }
    }

    public class SingleGroupActivity : Activity
    {
    }
}

namespace Finkit.ManicTime.Plugins.Groups
{
    public class Group
    {
        public string GroupId { get; set; } = Guid.NewGuid().ToString("N");

        public string SourceId { get; set; }

        public string DisplayName { get; set; }

        public string DisplayKey { get; set; }

        /// <summary>RGB, 0xRRGGBB.</summary>
        public int? Color { get; set; }
    }
}

namespace Finkit.ManicTime.Plugins.Folders
{
    public class Folder
    {
    }
}

namespace Finkit.ManicTime.Shared.ManicTimeGrammar
{
    /// <summary>How a search query's words without an operator combine.</summary>
    public enum DefaultNodeBehavior
    {
        And,
        Or
    }
}
