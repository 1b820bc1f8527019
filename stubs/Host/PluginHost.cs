// Stand-in for the host: its part of loading a plug-in. For a plug-in assembly it makes the service
// configurators with the plug-in's context, lets them fill a service collection beside the host's own
// services, creates the [Plugin] classes from the built provider and, when it stops, disposes them.
// It also makes the host's calls into what the plug-ins registered.
using System.IO;
using System.Reflection;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Client.ActivityTimelines;
using Finkit.ManicTime.Client.Iteration;
using Finkit.ManicTime.Client.Plugins;
using Finkit.ManicTime.Client.Timelines.Messaging;
using Finkit.ManicTime.Client.Views.DayView;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Common.ApplicationTracking.DocumentTracking;
using Finkit.ManicTime.Common.Servers.Repositories;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.ManicTimeGrammar;
using ManicTime;
using ManicTime.Client.Tracker.EventTracking.Handlers.StatusTracking;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using ManicTime.Client.Tracker.Win.EventTracking.Publishers.ApplicationTracking.Handlers.DocumentTracking;
using Microsoft.Extensions.DependencyInjection;

namespace Finkit.ManicTime.Shared.Plugins.ServiceProviders.Manager
{
    public class LoadedPlugin
    {
        public LoadedPlugin(string name, PluginContext context, ServiceProvider services, IReadOnlyList<object> plugins)
        {
            Name = name;
            Context = context;
            Services = services;
            Plugins = plugins;
        }

        public string Name { get; }

        public PluginContext Context { get; }

        public ServiceProvider Services { get; }

        public IReadOnlyList<object> Plugins { get; }
    }

    public sealed class PluginHost : IDisposable
    {
        readonly string _rootDir;
        readonly List<LoadedPlugin> _loaded = new List<LoadedPlugin>();

        /// <param name="rootDir">The folder under which each plug-in gets its content folder (Content/name) and the host its data folder (Data).</param>
        public PluginHost(string rootDir, IDictionary<string, object> settings = null)
        {
            _rootDir = Path.GetFullPath(rootDir);
            Settings = new GlobalAppSettings(Path.Combine(_rootDir, "Data"), settings);
        }

        public GlobalAppSettings Settings { get; }

        public TimelineTypeRegistry TimelineTypes { get; } = new TimelineTypeRegistry();

        public SourceTypeRegistry SourceTypes { get; } = new SourceTypeRegistry();

        public TimelinesMessageClient TimelinesMessageClient { get; } = new TimelinesMessageClient();

        public IReadOnlyList<LoadedPlugin> Plugins => _loaded;

        public LoadedPlugin Load(Assembly assembly)
        {
            var name = assembly.GetName().Name;
            var context = new PluginContext(Path.GetDirectoryName(assembly.Location), Path.Combine(_rootDir, "Content", name), new PluginSpec(name));
            var types = GetLoadableTypes(assembly);

            var services = new ServiceCollection();
            services.AddSingleton(context);
            services.AddSingleton(Settings);
            services.AddLogging();
            services.AddSingleton<ITranslator, Translator>();
            services.AddSingleton<ITimelineTypeRegistry>(TimelineTypes);
            services.AddSingleton<ITimelineFactory>(TimelineTypes);
            services.AddSingleton<ITimelineEntityFactory>(TimelineTypes);
            services.AddSingleton<ISourceTypeRegistry>(SourceTypes);
            services.AddSingleton(TimelinesMessageClient);
            services.AddSingleton<IPE, PasswordProtection>();
            foreach (var type in types.Where(t => typeof(IServiceConfigurator).IsAssignableFrom(t) && !t.IsAbstract))
            {
                var configurator = type.GetConstructor(new[] { typeof(PluginContext) }) != null
                    ? Activator.CreateInstance(type, context)
                    : Activator.CreateInstance(type);
                ((IServiceConfigurator)configurator).ConfigureServices(services);
            }

            // the host hands a Func<T> to whoever asks for one of the services
            foreach (var serviceType in services.Select(d => d.ServiceType).Where(t => !t.IsGenericTypeDefinition).Distinct().ToList())
                services.AddSingleton(typeof(Func<>).MakeGenericType(serviceType), sp =>
                    typeof(PluginHost).GetMethod(nameof(Factory), BindingFlags.NonPublic | BindingFlags.Static)
                        .MakeGenericMethod(serviceType).Invoke(null, new object[] { sp }));

            var provider = services.BuildServiceProvider();
            var plugins = types
                .Where(t => t.GetCustomAttribute<PluginAttribute>() != null)
                .Select(t => ActivatorUtilities.CreateInstance(provider, t))
                .ToList();
            var loaded = new LoadedPlugin(name, context, provider, plugins);
            _loaded.Add(loaded);
            return loaded;
        }

        /// <summary>The types of an assembly that load here; those whose base class (a WPF one) can't load are left out.</summary>
        public static Type[] GetLoadableTypes(Assembly assembly)
        {
            try
            {
                return assembly.GetTypes();
            }
            catch (ReflectionTypeLoadException ex)
            {
                return ex.Types.Where(t => t != null).ToArray();
            }
        }

        static Func<T> Factory<T>(IServiceProvider services) => () => services.GetRequiredService<T>();

        public IEnumerable<T> GetServices<T>() => _loaded.SelectMany(p => p.Services.GetServices<T>());

        /// <summary>
        /// Asks the registered document retrievers in their call order, then, for the window, the automation
        /// retrievers; the first document given wins.
        /// </summary>
        public DocumentInfo GetDocument(ApplicationInfo application)
        {
            foreach (var retriever in GetServices<IDocumentRetreiver>()
                         .OrderBy(r => r.GetType().GetCustomAttribute<DocumentRetreiverAttribute>()?.CallOrder ?? 0))
            {
                var document = retriever.GetDocument(application);
                if (document != null)
                    return document;
            }
            return AutomationDocumentHandler.GetDocument(GetServices<IAutomationDocumentRetreiver>(), application.WindowHandle);
        }

        /// <summary>The status that the first registered provider that knows the process gives.</summary>
        public ApplicationStatus? GetApplicationStatus(ActiveProcess process, nint windowHandle) =>
            GetServices<IApplicationStatusProvider>()
                .Select(provider => provider.GetApplicationStatus(process, windowHandle))
                .FirstOrDefault(status => status != null);

        /// <summary>Loads a day view of the timeline through the loader registered for its type.</summary>
        public DayViewLoadResult LoadDayView(Timeline timeline, DateTime fromLocalTime, DateTime toLocalTime)
        {
            var done = new TaskCompletionSource<DayViewLoadResult>();
            SourceTypes.DayViewLoaders[timeline.TypeName].BeginLoad(
                new Dictionary<Timeline, object> { [timeline] = timeline.Timestamp }, fromLocalTime, toLocalTime,
                (results, error) =>
                {
                    if (error != null)
                        done.TrySetException(error);
                    else
                        done.TrySetResult(results[timeline]);
                });
            return done.Task.GetAwaiter().GetResult();
        }

        /// <summary>The timeline's activities over days, as search and reports ask the fetcher registered for its type.</summary>
        public IEnumerable<Activity> FetchActivities(Timeline timeline, DateTime firstDay, DateTime lastDay) =>
            SourceTypes.ActivityFetchers[timeline.TypeName].Enumerate(timeline, firstDay.ToDayNumber(), lastDay.ToDayNumber(), null, DefaultNodeBehavior.And);

        public void Dispose()
        {
            foreach (var loaded in _loaded)
            {
                foreach (var plugin in loaded.Plugins.OfType<IDisposable>())
                    plugin.Dispose();
                loaded.Services.Dispose();
            }
            _loaded.Clear();
        }
    }
}
