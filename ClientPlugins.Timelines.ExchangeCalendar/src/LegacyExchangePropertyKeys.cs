namespace ClientPlugins.Timelines.ExchangeCalendar
{
    /// <summary>
    /// Keys of the legacy Exchange settings in a timeline's properties, which are keyed by name.
    /// </summary>
    public static class LegacyExchangePropertyKeys
    {
        public const string ManicTimeAccessToken = nameof(ManicTimeAccessToken);
        public const string ManicTimeEmailOfUser = nameof(ManicTimeEmailOfUser);
    }
}
