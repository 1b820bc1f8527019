using Finkit.ManicTime.Common.ApplicationTracking.DocumentTracking;
using ManicTime;
using ManicTime.Client.Tracker.EventTracking.Handlers.StatusTracking;
using Microsoft.Extensions.DependencyInjection;

namespace Plugins.Brave
{
    public class BravePluginServiceConfigurator : IServiceConfigurator
    {
        public void ConfigureServices(IServiceCollection services)
        {
            services.AddSingleton<IApplicationStatusProvider, Brave70ApplicationStatusProvider>();
            services.AddSingleton<IAutomationDocumentRetreiver, Brave142Automation>();
        }
    }
}
