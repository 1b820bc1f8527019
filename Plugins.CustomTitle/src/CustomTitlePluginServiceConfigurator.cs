/*
 * Builds the plugin's retrievers once and registers them as singletons, so every consumer shares
 * the same objects.
 */
using Finkit.ManicTime.Shared.Plugins.ServiceProviders.Manager;
using ManicTime;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using Microsoft.Extensions.DependencyInjection;

namespace Plugins.CustomTitle
{
    public class CustomTitlePluginServiceConfigurator : IServiceConfigurator
    {
        readonly PluginContext pluginContext;

        public CustomTitlePluginServiceConfigurator(PluginContext pluginContext)
        {
            this.pluginContext = pluginContext;
        }

        public void ConfigureServices(IServiceCollection services)
        {
            var jumpListRecentFileRetriever = new JumpListRecentFileRetriever();
            // The title retriever gets the same jump-list instance that the plugin later toggles.
            var customTitleRetreiver = new CustomTitleRetreiver(pluginContext.AssemblyDir, pluginContext.ContentDir, jumpListRecentFileRetriever);
            services.AddSingleton(jumpListRecentFileRetriever);
            services.AddSingleton(customTitleRetreiver);
            
            // The same instance is registered again, so the interface does not resolve to a second
            // object.
            services.AddSingleton<IDocumentRetreiver>(customTitleRetreiver);

        }

    }
}
