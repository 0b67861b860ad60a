/*
 * Registers the Google Calendar timeline and source types with the host when the plugin is
 * constructed, since the constructor does all the work. One TimelineType is created and registered
 * together with a timeline factory and a plain activity entity factory. The day-view loader,
 * activity fetcher, source type and add-timeline view model factory are then hooked up under the
 * source type name. Display names are passed as delegates, so the translator is asked each time a
 * name is needed.
 */
using System;
using ClientPlugins.Timelines.GoogleCalendar.Wizard;
using Finkit.ManicTime.Client.ActivityTimelines;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.Plugins;
using Finkit.ManicTime.Shared.Plugins.ServiceProviders.Manager;

namespace ClientPlugins.Timelines.GoogleCalendar;

[PluginAttribute]
public class GoogleCalendarPlugin
{
    /// <summary>
    /// The source and timeline type names share one value.
    /// </summary>
    public const string SourceTypeName = "ManicTime/GoogleCalendar";
    public const string TimelineTypeName = "ManicTime/GoogleCalendar";
    private const string NameKey = "ManicTime.Plugin.GoogleCalendar.Name";

    public GoogleCalendarPlugin(
        ITranslator translator,
        ITimelineTypeRegistry timelineTypeRegistry,
        ISourceTypeRegistry sourceTypeRegistry,
        PluginContext pluginContext,
        GoogleCalendarDayViewLoader loader,
        Func<AddGoogleCalendarTimelineViewModel> createAddGoogleCalendarTimelineViewModel,
        GoogleCalendarActivityFetcher googleCalendarActivityFetcher)
    {
        var timelineType = new TimelineType(pluginContext.Spec, TimelineTypeName, () => translator.GetTranslation(NameKey));
        timelineTypeRegistry.RegisterTimeline(timelineType);
        // The factory captures the single timelineType, so every timeline it creates shares that
        // instance and takes its default display name from the type's translated name.
        timelineTypeRegistry.RegisterTimelineFactory(TimelineTypeName, () => new GoogleCalendarTimeline(
            timelineType,
            TimelineTypeName,
            NameKey,
            a => a.TimelineType.GetDefaultDisplayName.Invoke()));
        // Each calendar is a group of its own, so entities are plain activities.
        timelineTypeRegistry.RegisterTimelineEntityFactory(TimelineTypeName, () => new Activity());

        sourceTypeRegistry.RegisterDayViewLoader(SourceTypeName, loader);
        sourceTypeRegistry.RegisterActivityFetcher(SourceTypeName, googleCalendarActivityFetcher);
        sourceTypeRegistry.RegisterSourceType(new SourceType(SourceTypeName, () => translator.GetTranslation(NameKey), 200).WithHelpTopic(WebTopics.HelpAddGoogleTimeline));
        sourceTypeRegistry.RegisterAddTimelineViewModelFactory(SourceTypeName, createAddGoogleCalendarTimelineViewModel);
    }
}
