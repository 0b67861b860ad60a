namespace ClientPlugins.Timelines.ExchangeCalendar {

    /// <summary>
    /// Holds time zone setting.
    /// </summary>
    /// <param name="TimeZone">Time zone setting.</param>
    public record Office365TimeZoneSetting(string TimeZone);

    /// <summary>
    /// Holds time zone setting entity from Office365 API
    /// </summary>
    /// <param name="value">Time zone setting.</param>
    public record Office365TimeZoneSettingDto(string value);
}
