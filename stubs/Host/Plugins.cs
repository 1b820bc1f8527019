// Stand-in for the host: the plug-in contract (the [Plugin] attribute, service configurators and
// the context each plug-in is given).
using Finkit.ManicTime.Shared.Plugins.ServiceProviders.Manager;
using Microsoft.Extensions.DependencyInjection;

namespace Finkit.ManicTime.Shared.Plugins
{
    /// <summary>Marks a class that the host creates from the plug-in's services once they are built.</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class PluginAttribute : Attribute
    {
    }
}

namespace ManicTime
{
    /// <summary>Made by the host with the plug-in's <see cref="PluginContext"/>; adds the plug-in's services.</summary>
    public interface IServiceConfigurator
    {
        void ConfigureServices(IServiceCollection services);
    }
}

namespace Finkit.ManicTime.Shared.Plugins.ServiceProviders.Manager
{
    /// <summary>Where a plug-in lives: the folder of its assembly and the folder kept for its content.</summary>
    public class PluginContext
    {
        public PluginContext(string assemblyDir, string contentDir, PluginSpec spec)
        {
            AssemblyDir = assemblyDir;
            ContentDir = contentDir;
            Spec = spec;
        }

        public PluginSpec Spec { get; }

        public string AssemblyDir { get; }

        public string ContentDir { get; }
    }

    /// <summary>Which plug-in a registration comes from.</summary>
    public class PluginSpec
    {
        public PluginSpec(string name) => Name = name;

        public string Name { get; }
    }
}
