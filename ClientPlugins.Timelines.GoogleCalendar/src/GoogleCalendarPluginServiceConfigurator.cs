/*
 * Registers the plugin's services in the dependency-injection container. A single
 * GoogleCalendarService, the day view loader, the importer and the activity fetcher are each
 * shared for the container's lifetime. The add-timeline view model is created anew each time it is
 * resolved.
 */
using Finkit.ManicTime.Shared.Plugins.ServiceProviders.Manager;
using ManicTime;
using ClientPlugins.Timelines.GoogleCalendar.Wizard;
using Microsoft.Extensions.DependencyInjection;

namespace ClientPlugins.Timelines.GoogleCalendar;

public class GoogleCalendarPluginServiceConfigurator : IServiceConfigurator
{
    private readonly PluginContext pluginContext;

    public GoogleCalendarPluginServiceConfigurator(PluginContext pluginContext)
    {
        this.pluginContext = pluginContext;
    }

    /// <summary>
    /// Configure services for Activity Fetcher plugins.
    /// </summary>
    /// <param name="services">Service collection to alter.</param>
    /// <remarks>
    /// Provided services:
    /// - <see cref="GoogleCalendarService"/>
    /// - <see cref="GoogleCalendarActivityFetcher"/>
    /// </remarks>
    public void ConfigureServices(IServiceCollection services)
    {
        // The service is built here from the plugin's content directory, and every consumer
        // receives this one instance.
        services.AddSingleton(new GoogleCalendarService(pluginContext.ContentDir));
        services.AddSingleton<GoogleCalendarDayViewLoader>();
        services.AddSingleton<GoogleCalendarImporter>();
        services.AddSingleton<GoogleCalendarActivityFetcher>();
        // Transient, so each resolve produces a new view model.
        services.AddTransient<AddGoogleCalendarTimelineViewModel>();
    }
}
