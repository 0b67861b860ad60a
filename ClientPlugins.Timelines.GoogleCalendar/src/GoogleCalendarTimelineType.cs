namespace ClientPlugins.Timelines.GoogleCalendar;

/// <summary>
/// The names the wizard creates a Google calendar timeline with.
/// </summary>
public static class GoogleCalendarTimelineType
{
    public const string TypeName = GoogleCalendarPlugin.TimelineTypeName;
    public const string GoogleCalendarSourceName = GoogleCalendarPlugin.SourceTypeName;
}
