using System.Reflection;
using Finkit.ManicTime.Client.Views.DayView;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.Plugins.ServiceProviders.Manager;

namespace Tests;

/// <summary>A plug-in loaded by the stand-in host into a folder of its own.</summary>
public abstract class PluginHostTest : IDisposable
{
    protected readonly string root = Directory.CreateTempSubdirectory("plugin").FullName;
    protected readonly PluginHost host;
    protected readonly LoadedPlugin plugin;

    protected PluginHostTest(Assembly pluginAssembly)
    {
        host = new PluginHost(root);
        plugin = host.Load(pluginAssembly);
    }

    public void Dispose()
    {
        host.Dispose();
        Directory.Delete(root, true);
    }

    protected static string[] Lines(IEnumerable<Activity> activities) => activities
        .Select(a => $"{a.StartTime:dd HH:mm}-{a.EndTime:dd HH:mm} {a.DisplayName} [{a.Group.DisplayName} {a.Group.Color:X6}]{(a.IsActive ? "" : " inactive")}")
        .ToArray();

    /// <summary>What the loader registered for the timeline's type hands its callback.</summary>
    protected (Dictionary<Timeline, DayViewLoadResult> results, Exception error) BeginLoad(Timeline timeline, DateTime from)
    {
        var done = new TaskCompletionSource<(Dictionary<Timeline, DayViewLoadResult>, Exception)>();
        host.SourceTypes.DayViewLoaders[timeline.TypeName].BeginLoad(new Dictionary<Timeline, object> { [timeline] = null }, from, from.AddDays(1),
            (results, error) => done.TrySetResult((results, error)));
        return done.Task.Result;
    }
}
