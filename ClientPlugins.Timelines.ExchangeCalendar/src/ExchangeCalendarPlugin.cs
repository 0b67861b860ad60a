/*
 * Registers the calendar integration with the host when the plugin is constructed. It first
 * registers a timeline type with its timeline and entity factories. It then registers a source
 * type with its day-view loader, activity fetcher and add-timeline view model factory. Every
 * registration uses the same type string that ExchangeCalendarLoaderPluginConstants holds.
 */
using ClientPlugins.Timelines.ExchangeCalendar.Properties;
using ClientPlugins.Timelines.ExchangeCalendar.Wizard;
using Finkit.ManicTime.Client.ActivityTimelines;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.Plugins;
using Finkit.ManicTime.Shared.Plugins.ServiceProviders.Manager;
using System;

namespace ClientPlugins.Timelines.ExchangeCalendar
{
    [Plugin]
    public class ExchangeCalendarPlugin
    {
        private const string Name = "ManicTime.Plugin.ExchangeCalendar.Name";

        public ExchangeCalendarPlugin(
            ITranslator translator,
            ITimelineTypeRegistry timelineTypeRegistry,
            ISourceTypeRegistry sourceTypeRegistry,
            PluginContext pluginContext,
            ExchangeCalendarDayViewLoader loader,
            Func<AddExchangeCalendarSourceTimelineViewModel> createAddExchangeCalendarSourceTimelineViewModel,
            ExchangeCalendarActivityFetcher exchangeCalendarActivityFetcher)
        {
            // The default name is a translation looked up each time the delegate runs. The type is
            // marked as not allowing multiple instances.
            var timelineType = new TimelineType(pluginContext.Spec, "ManicTime/ExchangeCalendar", () => translator.GetTranslation("ManicTime_Plugin_ExchangeCalendar_Name_Default"))
                .WithAllowMultipleInstances(false);
            timelineTypeRegistry.RegisterTimeline(timelineType);
            // A new timeline takes its display name from the type's default-name delegate, which
            // is invoked on each call.
            timelineTypeRegistry.RegisterTimelineFactory("ManicTime/ExchangeCalendar", () => new ExchangeCalendarTimeline(
                timelineType,
                "ManicTime/ExchangeCalendar",
                "ManicTime_Plugin_ExchangeCalendar_Name_Default",
                a => a.TimelineType.GetDefaultDisplayName.Invoke()));
            // Each activity entity is a SingleGroupActivity, matching the importer's single group
            // per call.
            timelineTypeRegistry.RegisterTimelineEntityFactory("ManicTime/ExchangeCalendar", () => new SingleGroupActivity());

            sourceTypeRegistry.RegisterDayViewLoader("ManicTime/ExchangeCalendar", loader);
            sourceTypeRegistry.RegisterActivityFetcher("ManicTime/ExchangeCalendar", exchangeCalendarActivityFetcher);
            // The source type's name and description are also translated through delegates. The
            // source type carries a help topic and a 32-pixel icon from the plugin's resources.
            sourceTypeRegistry.RegisterSourceType(new SourceType("ManicTime/ExchangeCalendar", () => translator.GetTranslation(nameof (Resources.ManicTime_Plugin_ExchangeCalendar_SourceTypeName)), 200).WithHelpTopic(WebTopics.HelpAddExchangeTimeline).WithIcon32Path("pack://application:,,,/Finkit.ManicTime.Client.Plugin.ExchangeCalendar;component/Images/Office365-mt-32.png").WithGetDescription(() => translator.GetTranslation(nameof (Resources.ManicTime_Plugin_ExchangeCalendar_SourceTypeName_Description))));
            sourceTypeRegistry.RegisterAddTimelineViewModelFactory("ManicTime/ExchangeCalendar", createAddExchangeCalendarSourceTimelineViewModel);
        }
    }
}
