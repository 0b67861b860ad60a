/*
 * The constructor registers an Outlook calendar timeline type with the host, along with factories
 * for its timelines and entities. It then registers a day view loader, an activity fetcher, a
 * source type and a wizard view model factory, all under one shared key string.
 */
using System;
using ClientPlugins.Timelines.OutlookCalendar.Wizard;
using Finkit.ManicTime.Client.ActivityTimelines;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.Plugins;
using Finkit.ManicTime.Shared.Plugins.ServiceProviders.Manager;

namespace ClientPlugins.Timelines.OutlookCalendar;

/// <summary>
/// Plugin class carries the identifiers; the source type and timeline type share one string value.
/// </summary>
[Plugin]
public class OutlookCalendarPlugin
{
    /// <summary>
    /// Used as a translation key, not as display text; both display-name lambdas look it up.
    /// </summary>
    private const string PluginName = "ManicTime.Plugin.OutlookCalendar.Name";
    public const string SourceTypeName = "ManicTime/OutlookCalendar";
    public const string TimelineTypeName = "ManicTime/OutlookCalendar";

    public OutlookCalendarPlugin(
        ITranslator translator,
        ITimelineTypeRegistry timelineTypeRegistry,
        ISourceTypeRegistry sourceTypeRegistry,
        PluginContext pluginContext,
        OutlookCalendarDayViewLoader loader,
        Func<AddOutlookCalendarSourceTimelineViewModel> createAddOutlookCalendarSourceTimelineViewModel,
        OutlookCalendarActivityFetcher outlookCalendarActivityFetcher)
    {
        // The display name is a lambda, so the translator is consulted each time it is invoked
        // rather than once here.
        var timelineType = new TimelineType(pluginContext.Spec, TimelineTypeName, () => translator.GetTranslation(PluginName));
        timelineTypeRegistry.RegisterTimeline(timelineType);
        // Each call builds a new timeline that reuses the single captured timelineType. The last
        // argument derives the display name from that type's default name.
        timelineTypeRegistry.RegisterTimelineFactory(TimelineTypeName, () => new OutlookCalendarTimeline(
            timelineType,
            TimelineTypeName,
            PluginName,
            a => a.TimelineType.GetDefaultDisplayName.Invoke()));
        // Activities are grouped by category or subject, so entities are plain activities.
        timelineTypeRegistry.RegisterTimelineEntityFactory(TimelineTypeName, () => new Activity());

        // Loader and fetcher are keyed by SourceTypeName, which equals TimelineTypeName.
        sourceTypeRegistry.RegisterDayViewLoader(SourceTypeName, loader);
        sourceTypeRegistry.RegisterActivityFetcher(SourceTypeName, outlookCalendarActivityFetcher);
        sourceTypeRegistry.RegisterSourceType(new SourceType(SourceTypeName, () => translator.GetTranslation(PluginName), 200).WithHelpTopic(WebTopics.HelpAddOutlookTimeline));
        sourceTypeRegistry.RegisterAddTimelineViewModelFactory(SourceTypeName, createAddOutlookCalendarSourceTimelineViewModel);
    }
}
