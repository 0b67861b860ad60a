using System;
using Finkit.ManicTime.Plugins.Timelines;

namespace ClientPlugins.Timelines.GoogleCalendar;

/// <summary>
/// Settings live in the base Properties bag, keyed by each property's name.
/// </summary>
public class GoogleCalendarTimeline : Timeline
{
    /// <summary>
    /// The key the account's stored credentials are kept under.
    /// </summary>
    public string TimelineKey
    {
        get => GetPropertyValueOrDefault<string>(nameof(TimelineKey));
        set => Properties[nameof(TimelineKey)] = value;
    }

    /// <summary>
    /// Ids of the calendars the timeline shows.
    /// </summary>
    public string[] CalendarsToShow
    {
        get => GetPropertyValueOrDefault<string[]>(nameof(CalendarsToShow));
        set => Properties[nameof(CalendarsToShow)] = value;
    }

    public GoogleCalendarTimeline(TimelineType timelineType, string typeName, string genericTypeName, Func<Timeline, string> getDefaultDisplayName) :
        base(timelineType, typeName, genericTypeName, getDefaultDisplayName)
    {
    }
}
