using System.Globalization;
using Microsoft.Identity.Client;

namespace ClientPlugins.Timelines.ExchangeCalendar;

/// <summary>
/// The Office 365 credentials in use: from the last sign-in, or loaded from a saved timeline.
/// </summary>
public class Office365Credentials
{
    public string AccessToken { get; private set; }

    public DateTimeOffset ValidUntilUtc { get; private set; }

    public byte[] SerializedTokenCache { get; private set; }

    /// <summary>
    /// The same cache as SerializedTokenCache, under the name the authentication reads.
    /// </summary>
    public byte[] TokenCache => SerializedTokenCache;

    public string SerializedTokenCacheFormat { get; private set; }

    public void SetGlobalCredentials(AuthenticationResult result, byte[] tokenCache, string tokenCacheFormat)
    {
        AccessToken = result.AccessToken;
        ValidUntilUtc = result.ExpiresOn;
        SerializedTokenCache = tokenCache;
        SerializedTokenCacheFormat = tokenCacheFormat;
    }

    /// <summary>
    /// A timeline without a stored expiry counts as expired.
    /// </summary>
    public void SetGlobalCredentialsFromTimelineOptions(ExchangeCalendarTimeline timeline)
    {
        AccessToken = timeline.AccessToken;
        ValidUntilUtc = string.IsNullOrEmpty(timeline.ValidUntilUtc)
            ? DateTimeOffset.MinValue
            : DateTimeOffset.Parse(timeline.ValidUntilUtc, CultureInfo.InvariantCulture);
        SerializedTokenCache = timeline.SerializedTokenCache?.Select(a => (byte)a).ToArray();
        SerializedTokenCacheFormat = timeline.SerializedTokenCacheFormat;
    }
}
