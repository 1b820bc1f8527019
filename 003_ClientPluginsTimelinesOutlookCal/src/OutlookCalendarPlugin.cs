using System.Collections.Concurrent;
using ClientPlugins.Timelines.OutlookCalendar.Wizard;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Shared.Plugins;
using Finkit.ManicTime.Plugins.Timelines;
using System.Windows;
using Finkit.ManicTime.Client.People.ViewModels;
using Finkit.ManicTime.Client.Properties;
using Finkit.ManicTime.IndirectContracts.People;
using Finkit.ManicTime.IndirectContracts.Timelines;
using ManicTime;
using Microsoft.Extensions.DependencyInjection;

namespace ClientPlugins.Timelines.OutlookCalendar;

[Plugin]
public class OutlookCalendarPlugin
{
	const string PluginNameKey = "ManicTime.Plugin.OutlookCalendar.Name";
	public const string SourceTypeName = "ManicTime/OutlookCalendar";
	public const string TimelineTypeName = "ManicTime/OutlookCalendar";
}

public class OutlookCalendarPluginServiceConfigurator : IServiceConfigurator
{
	public void ConfigureServices(IServiceCollection services)
	{
		services.AddSingleton<OutlookCalendarDayViewLoader>();
		services.AddSingleton<OutlookCalendarActivityFetcher>();
	}
}
