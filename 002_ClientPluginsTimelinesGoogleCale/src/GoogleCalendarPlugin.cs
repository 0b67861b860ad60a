using Finkit.ManicTime.Shared.Plugins;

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
}
