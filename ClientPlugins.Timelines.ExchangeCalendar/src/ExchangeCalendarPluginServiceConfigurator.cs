/*
 * Registers the plugin's authentication, credential, calendar loading and data access types with
 * the dependency container so they can be resolved together.
 */
using ManicTime;
using ManicTime.Office365Calendar;
using Microsoft.Extensions.DependencyInjection;
using ClientPlugins.Timelines.ExchangeCalendar.Wizard;

namespace ClientPlugins.Timelines.ExchangeCalendar;

public class ExchangeCalendarPluginServiceConfigurator : IServiceConfigurator
{
	public void ConfigureServices(IServiceCollection services)
	{
		services.AddSingleton<Office365Authentication>();
		services.AddSingleton<Office365Credentials>();
		services.AddSingleton<ExchangeCalendarDayViewLoader>();
		services.AddSingleton<Office365CalendarService>();
		services.AddSingleton<ExchangeCalendarActivityFetcher>();
		services.AddSingleton<DataAccessApi>();
		// Only the wizard view model is transient, so each resolve gets a new instance while every
		// other type here shares one.
		services.AddTransient<AddExchangeCalendarSourceTimelineViewModel>();
	}
}
