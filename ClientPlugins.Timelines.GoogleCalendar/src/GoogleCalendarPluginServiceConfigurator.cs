/*
 * Registers the Google Calendar plugin's services with the dependency injection container, using
 * the plugin context passed in at construction. The calendar service, importer, day view loader
 * and activity fetcher are shared singletons, while the timeline wizard view model is transient.
 */
using ClientPlugins.Timelines.GoogleCalendar.Wizard;
using Finkit.ManicTime.Shared.Plugins.ServiceProviders.Manager;
using ManicTime;
using Microsoft.Extensions.DependencyInjection;

namespace ClientPlugins.Timelines.GoogleCalendar;

public class GoogleCalendarPluginServiceConfigurator : IServiceConfigurator
{
    private readonly PluginContext _pluginContext;

    public GoogleCalendarPluginServiceConfigurator(PluginContext pluginContext)
    {
        _pluginContext = pluginContext;
    }

    public void ConfigureServices(IServiceCollection services)
    {
        // Built by hand, so the container reuses this one instance, which gets the plugin's
        // content directory.
        services.AddSingleton(new GoogleCalendarService(_pluginContext.ContentDir));
        services.AddSingleton<GoogleCalendarImporter>();
        services.AddSingleton<GoogleCalendarDayViewLoader>();
        services.AddSingleton<GoogleCalendarActivityFetcher>();
        // Transient, so each resolution yields a fresh view model.
        services.AddTransient<AddGoogleCalendarTimelineViewModel>();
    }
}
