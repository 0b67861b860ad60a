/*
 * A timeline type whose settings all live in the base class's Properties dictionary: each property
 * writes under its own name and reads back through GetPropertyValueOrDefault with that same name.
 * It carries the chosen calendar id, a display color, the access token with its expiry, and a
 * serialized token cache with a format label.
 */
using Finkit.ManicTime.Plugins.Timelines;

namespace ClientPlugins.Timelines.ExchangeCalendar;

public class ExchangeCalendarTimeline : Timeline
{
    public int Color
    {
        get => GetPropertyValueOrDefault<int>(nameof(Color));
        set => Properties[nameof(Color)] = value;
    }
    public string AccessToken
    {
        get => GetPropertyValueOrDefault<string>(nameof(AccessToken));
        set => Properties[nameof(AccessToken)] = value;
    }

    /// <summary>
    /// Cache bytes are held as an int array rather than byte[], so code moving them to or from the
    /// MSAL cache must convert between the two.
    /// </summary>
    public int[] SerializedTokenCache
    {
        get => GetPropertyValueOrDefault<int[]>(nameof(SerializedTokenCache));
        set => Properties[nameof(SerializedTokenCache)] = value;
    }
    /// <summary>
    /// The expiry is kept as text, not as a DateTime, so any comparison requires parsing it first.
    /// </summary>
    public string ValidUntilUtc
    {
        get => GetPropertyValueOrDefault<string>(nameof(ValidUntilUtc));
        set => Properties[nameof(ValidUntilUtc)] = value;
    }

    public string SerializedTokenCacheFormat
    {
        get => GetPropertyValueOrDefault<string>(nameof(SerializedTokenCacheFormat));
        set => Properties[nameof(SerializedTokenCacheFormat)] = value;
    }

    public string ExchangeCalendarId 
    { 
        get => GetPropertyValueOrDefault<string>(nameof(ExchangeCalendarId));
        set => Properties[nameof(ExchangeCalendarId)] = value; 
    }
    public ExchangeCalendarTimeline(TimelineType timelineType, string typeName, string genericTypeName, Func<Timeline, string> getDefaultDisplayName) : 
        base(timelineType, typeName, genericTypeName, getDefaultDisplayName)
    {
    }
}
