using System.Reflection;
using Finkit.ManicTime.Client.Views.DayView;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.Plugins.ServiceProviders.Manager;
using Xunit;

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

    /// <summary>What a calendar plug-in registers for its timeline type when it loads.</summary>
    protected void AssertRegistered<TTimeline, TLoader, TFetcher, TWizard>(string type)
    {
        Assert.IsType<TTimeline>(host.TimelineTypes.Create(type, type));
        Assert.IsType<SingleGroupActivity>(host.TimelineTypes.EntityFactories[type]());
        Assert.Contains(type, host.SourceTypes.SourceTypes.Keys);
        Assert.IsType<TLoader>(host.SourceTypes.DayViewLoaders[type]);
        Assert.IsType<TFetcher>(host.SourceTypes.ActivityFetchers[type]);
        Assert.IsType<TWizard>(host.SourceTypes.AddTimelineViewModelFactories[type]());
    }

    /// <summary>What the loader registered for the timeline's type hands its callback.</summary>
    protected (Dictionary<Timeline, DayViewLoadResult> results, Exception error) BeginLoad(DateTime from, params Timeline[] timelines)
    {
        var done = new TaskCompletionSource<(Dictionary<Timeline, DayViewLoadResult>, Exception)>();
        host.SourceTypes.DayViewLoaders[timelines[0].TypeName].BeginLoad(timelines.ToDictionary(t => t, _ => (object)null), from, from.AddDays(1),
            (results, error) => done.TrySetResult((results, error)));
        return done.Task.Result;
    }
}
