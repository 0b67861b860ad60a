/*
 * Registers the plugin's services; the retriever is built here, so the socket server starts during
 * ConfigureServices.
 */
using ManicTime;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using Microsoft.Extensions.DependencyInjection;

namespace Plugins.Socket;

public class SocketPluginServiceConfigurator : IServiceConfigurator
{
    public void ConfigureServices(IServiceCollection services)
    {
        services.AddSingleton<IDocumentRetreiver>(new SocketDocumentRetreiver());
        // The status provider is registered by type, so the container creates it.
        services.AddSingleton<IApplicationStatusProvider, SocketStatusProvider>();
    }
}
