using ManicTime;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using Microsoft.Extensions.DependencyInjection;

namespace Plugins.Acrobat
{
    public class AcrobatPluginServiceConfigurator : IServiceConfigurator
    {
        public void ConfigureServices(IServiceCollection services)
        {
            // Registered as a singleton, so one retriever instance and its title cache serve every
            // lookup.
            services.AddSingleton<IDocumentRetreiver, AcrobatRetreiver>();
        }
    }
}
